using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;
using ZentaTor.MessagingSystemCollaboration;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.Tests.Messaging
{
    /// <summary>
    /// Records what a ContentManager reports to its host; WaitFor takes reports until one matches.
    /// </summary>
    public class ReportSink : IUpdatedEvent, ICalendarEvent
    {
        const int WaitMs = 10000;
        readonly BlockingCollection<object> _Reports = new BlockingCollection<object>();
        public void Updated(IFolder folder, int page) { _Reports.Add(Tuple.Create(folder, page)); }
        public void Updated(ICalendarCollection calendars) { _Reports.Add(calendars); }

        public T WaitFor<T>(Func<T, bool> match) where T : class
        {
            object report;
            while (_Reports.TryTake(out report, WaitMs))
                if (report is T && match((T)report))
                    return (T)report;
            Assert.Fail("No matching " + typeof(T).Name + " reported in time");
            return null;
        }
    }

    /// <summary>
    /// The fixtures' ContentManager, made before each test as a host makes it, on the data file
    /// that the variable names, its reports recorded; disconnected after the test.
    /// </summary>
    public abstract class ContentManagerTests
    {
        readonly string _DataVariable;
        readonly int _ItemsPerPage;
        protected string _DataFile;
        protected ContentManager _Manager;
        protected ReportSink _Folders, _Pages, _Calendars;

        protected ContentManagerTests(string data_variable, int items_per_page)
        {
            _DataVariable = data_variable;
            _ItemsPerPage = items_per_page;
        }

        [SetUp]
        public void CreateTheManager()
        {
            Environment.SetEnvironmentVariable(_DataVariable, _DataFile);
            _Manager = new ContentManager();
            _Manager.ItemsPerPage = _ItemsPerPage;
            _Manager.FolderUpdated = _Folders = new ReportSink();
            _Manager.PageUpdated = _Pages = new ReportSink();
            _Manager.CalendarEvent = _Calendars = new ReportSink();
        }

        [TearDown]
        public void Disconnect()
        {
            _Manager.Disconnect();
        }

        /// <summary>Waits until the folder at path reports the page given, and returns the folder.</summary>
        protected IFolder WaitForPage(string path, int page)
        {
            return _Pages.WaitFor<Tuple<IFolder, int>>(r => r.Item1.FolderFullPath == path && r.Item2 == page).Item1;
        }

        /// <summary>
        /// Starts the process that stands for a running Outlook (outlook.sh); it lasts the seconds given.
        /// </summary>
        internal static Process StartOutlook(int seconds)
        {
            ProcessStartInfo script_start = new ProcessStartInfo("sh", "\"" + Path.Combine(TestContext.CurrentContext.TestDirectory, "outlook.sh") + "\" " + seconds)
                { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process script = Process.Start(script_start))
            {
                Process outlook = Process.GetProcessById(int.Parse(script.StandardOutput.ReadLine()));
                script.WaitForExit(10000);
                return outlook;
            }
        }
    }
}
