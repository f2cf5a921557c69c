/*
 * Keeps a list of generated view names in an XML file in the user's application data folder. The
 * list is loaded on first use, either from that file or from the template when the file does not
 * exist. Each add or remove saves the whole document back to the file. Count and GetViewName read
 * the names by position under the root element. Every public member is synchronized on the type,
 * so calls from different threads run one at a time.
 */
using System;
using System.Xml;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LOMViewTracker
    {
        private static XmlDocument _XmlDoc;

        private static string _FileName
        {
            get
            {
                // Application.UserAppDataPath is a per-user folder that Windows Forms builds from
                // the application's company, product and version.
                return Application.UserAppDataPath + @"\" + Constants.ViewTrackerFileName;
            }
        }

        private static void _InitIfNeeded()
        {
            if (_XmlDoc == null)
            {
                _XmlDoc = new XmlDocument();
                // With no resolver, loading does not fetch external resources that the file refers
                // to.
                _XmlDoc.XmlResolver = null;

                if (File.Exists(_FileName))
                {
                    _XmlDoc.Load(_FileName);
                }
                else
                {
                    _XmlDoc.LoadXml(Constants.ViewTrackerXmlTemplate);
                }
            }
            
        }

        // Synchronized: the worker thread and the host thread (LOMSort.SetSort) both build views.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddViewName(string view_name)
        {
            _InitIfNeeded();
            
            XmlElement view_el = _XmlDoc.CreateElement("View");
            XmlAttribute name = _XmlDoc.CreateAttribute("Name");
            name.Value = view_name;

            // view_element <View Name="attribute_name"/>
            _XmlDoc.FirstChild.AppendChild(view_el);
            // The new element goes under the root, FirstChild, which is the ViewTracker element
            // from the template.
            view_el.Attributes.Append(name);
            
            _XmlDoc.Save(_FileName);

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RemoveViewName(string view_name)
        {
            _InitIfNeeded();

            XmlNodeList views = _XmlDoc.GetElementsByTagName("View");
            for (Int32 i = views.Count - 1; i >= 0; i--)
            {
                // Every element with a matching name is removed, so duplicates go as well.
                XmlElement view = (XmlElement)views[i];
                // Removing a node changes the live list, so the list is walked from the end to
                // keep the remaining indices valid.
                if (view.Attributes["Name"].Value == view_name)
                {
                    _XmlDoc.FirstChild.RemoveChild(view);
                }
            }

            _XmlDoc.Save(_FileName);
        }

        /// <summary>
        /// Counts every child node of the root.
        /// </summary>
        public static int Count
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                _InitIfNeeded();
                return _XmlDoc.FirstChild.ChildNodes.Count; 
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string GetViewName(int i)
        {
            _InitIfNeeded();
            string view_name = String.Empty;
            // Count takes the same type lock, which the current thread already holds, so the call
            // does not block. An index outside the range gives an empty string; for example, with
            // 2 names GetViewName(2) returns "".
            if (i >= 0 && i < Count)
            {
                    view_name = _XmlDoc.FirstChild.ChildNodes[i].Attributes["Name"].Value;
            }
            
            return view_name;
            
        }
    }
}
