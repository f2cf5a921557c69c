/*
 * Stores a distribution list's name and its source item, both set once at construction and exposed
 * read-only; ToString puts the name in quotes after a label.
 */
using System.Collections.Generic;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using System.Runtime.InteropServices;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    /// <summary>
    /// This class encapsulates the information for an Outlook distribution list, the Name.
    /// </summary>
    [ComVisibleAttribute(true), GuidAttribute("39CCD507-70F8-4d75-833B-A55465360BF2")]
    public class OOMDistributionListData : IOOMDistributionListData
    {
        private string _Name;
        private IItem _Item;

        public IItem Item { get { return _Item; } }
        public string Name { get { return _Name; } }
        public override string ToString()
        {
            return "Distribution List: \"" + _Name + "\"";
        }

        /// <summary>
        /// Neither argument is checked, so a null name appears as empty quotes in ToString.
        /// </summary>
        public OOMDistributionListData(string name, IItem item)
        {
            _Item = item;
            _Name = name;
        }
    }
}
