/*
 * Exposes a COM-visible front end over a mail and calendar backend, picked at Connect as a Lotus
 * or an Outlook dispatcher. Connect hands the dispatcher two callbacks, _FolderUpdated and
 * _PageUpdated. Each forwards to the outer handler only while the dispatcher is running, and a
 * parentless folder is also added to RootFolders. Calendar mining runs on a thread-pool timer
 * whose ticks ask the dispatcher to mine and report through _CalendarUpdated to CalendarEvent.
 * Most calls need Connect first, and Disconnect tears down in a set order. Shared fields are
 * guarded by lock(this), which the synchronized event accessors also take.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;
using ZentaTor.MessagingSystemCollaboration.LotusObjects;
using ZentaTor.MessagingSystemCollaboration.OutlookObjects;

namespace ZentaTor.MessagingSystemCollaboration
{
    /// <summary>
    /// The fixed Guid gives COM clients the same class identifier on every build.
    /// </summary>
    [Guid("7159E226-5FC6-46de-ADC8-0CF1F2731302")]
    [ComVisible(true)]
    public class ContentManager : IContentManager
    {

        /// <summary>
        /// Starts unsignaled and is reset on each Connect before it is handed to the new
        /// dispatcher; nothing in this class waits on it.
        /// </summary>
        private ManualResetEvent _dispatcher_death_event = new ManualResetEvent(false);
        #region Private Fields

        private DispatcherBase _Dispatcher;
        private IFolderCollection _Folders;
        /// <summary>
        /// Page size kept while no dispatcher exists and pushed into each new dispatcher by
        /// Connect.
        /// </summary>
        private int _ItemsPerPage = 100;

        /// <summary>
        /// Non-null only while mining runs; MineCalendar also uses it to refuse a second timer.
        /// </summary>
        private System.Threading.Timer _CalendarMiningTimer;
        /// <summary>
        /// The listener this instance added to Trace.Listeners, so it can be removed again on
        /// reconnect or Disconnect.
        /// </summary>
        private TraceListener _Listener;

        /// <summary>
        /// Event dispatch table.
        /// </summary>
        private CommonInterfaces.FolderUpdatedEventHandler _RootFolderUpdated;

        /// <summary>
        /// COM callback objects set through FolderUpdated and PageUpdated; they are read and
        /// replaced only under lock(this).
        /// </summary>
        private IUpdatedEvent _FolderUpdatedOuterHandler;
        private IUpdatedEvent _PageUpdatedOuterHandler;

        private ICalendarEvent _CalendarEvent = null;

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs inside _FolderUpdated's lock. The cast means _Folders must be the concrete
        /// FolderCollection that the dispatcher returned.
        /// </summary>
        private void _AddRootFolder(IFolder folder, FolderUpdateInfo update_info)
        {
            ((FolderCollection)_Folders).AddFolder(folder);

            if (_RootFolderUpdated != null 
                && IsRunning())
                _RootFolderUpdated(folder, update_info);
        }

        /// <summary>
        /// Called by the dispatcher. The lock keeps a setter of FolderUpdated from swapping the
        /// handler while a notification is in progress.
        /// </summary>
        private void _FolderUpdated(IFolder folder, FolderUpdateInfo update_info)
        {
            lock (this)
            {
                // A parentless folder is a root, kept in RootFolders once.
                if (folder.ParentFolder == null && _Folders != null && _Folders[folder.Name] == null)
                    _AddRootFolder(folder, update_info);

                if (_FolderUpdatedOuterHandler != null 
                    && IsRunning())
                {
                    // A folder-level change is passed on with 0 in the page argument.
                    _FolderUpdatedOuterHandler.Updated(folder, 0);
                }
            }
        }

        /// <summary>
        /// Called by the dispatcher with the page number that changed, which is passed through
        /// unchanged.
        /// </summary>
        private void _PageUpdated(IFolder folder, int updated_page)
        {
            lock (this)
            {
                if (_PageUpdatedOuterHandler != null 
                    && IsRunning())
                {
                    _PageUpdatedOuterHandler.Updated(folder, updated_page);
                }
            }
        }

        /// <summary>
        /// Reached through the handler built in each timer tick. Unlike the folder callbacks it
        /// takes no lock.
        /// </summary>
        private void _CalendarUpdated(ICalendarCollection calendars)
        {
            if (_CalendarEvent != null 
                && IsRunning())
            {
                _CalendarEvent.Updated(calendars);
            }
        }

        /// <summary>
        /// Removes any listener left from an earlier Connect first, so messages are not written
        /// twice. A failure is only shown to the user, and Connect goes on without logging.
        /// </summary>
        private void _InitializeLog()
        {
            try
            {
                if (_Listener != null)
                {
                    Trace.Listeners.Remove(_Listener);
                    _Listener = null;
                }

                _Listener = new ApplicationLogTraceListener();
                _Listener.TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.ThreadId | TraceOptions.Callstack;

                Trace.Listeners.Add(_Listener);
                Trace.AutoFlush = true;
            }
            catch (Exception x)
            {
                ExceptionTools.ShowMessage(
                    "Messaging system engine could not initialize log file. Reason: \"" + x.Message + "\". " +
                    "Please make sure that IPConsole.exe is not in the list of currently active processes.", 
                    "Error!"
                    );
            }
        }

        #endregion

        #region IContentManager Members

        /// <summary>
        /// A second Connect while a dispatcher exists returns at once and ignores its arguments.
        /// Only the Lotus dispatcher receives parameters.
        /// </summary>
        public void Connect(ContentDataSource data_source, params string[] parameters)
        {
            if (_Dispatcher != null) return;

            _InitializeLog();
            _dispatcher_death_event.Reset();

            switch (data_source)
            {
                case ContentDataSource.enLotus:
                    _Dispatcher = new LotusDispatcher(new FolderUpdatedEventHandler(_FolderUpdated), new PageUpdatedEventHandler(_PageUpdated), parameters, _dispatcher_death_event);
                    // Root folders are taken before Start, so the callbacks can add newly found
                    // roots to this same collection.
                    _Folders = _Dispatcher.GetRootFolders();
                    break;
                case ContentDataSource.enOutlook:
                    _Dispatcher = new OutlookDispatcher(new FolderUpdatedEventHandler(_FolderUpdated), new PageUpdatedEventHandler(_PageUpdated), _dispatcher_death_event);
                    _Folders = _Dispatcher.GetRootFolders();
                    break;
            }

            // Applied before Start, so the first pages already use the stored size.
            _Dispatcher.ItemsPerPage = _ItemsPerPage;
            // A failed start (e.g. a wrong Lotus password) is undone, so a later Connect can run.
            try
            {
                _Dispatcher.Start();
            }
            catch
            {
                Disconnect();
                // A bare throw rethrows the original exception with its stack trace after the
                // cleanup.
                throw;
            }
        }

        /// <summary>
        /// Does nothing when not connected. Mining is stopped first because StopMining calls into
        /// _Dispatcher, which must still be set. The dispatcher is stopped last.
        /// </summary>
        public void Disconnect()
        {
            if (_Dispatcher != null)
            {
                StopMining();

                if (_Listener != null)
                {
                    Trace.Listeners.Remove(_Listener);
                    _Listener = null;
                }

                // Takes the root folders off the list; Remove would ask the dispatcher to delete them.
                if (_Folders != null)
                    ((FolderCollection)_Folders).Clear();
                
                _Folders = null;

                _Dispatcher.Stop();
                _Dispatcher = null;

                // make sure all underlying COM resources are released properly
                GC.Collect();
                // Blocks until the finalizer queue has drained, so Disconnect can take noticeable
                // time.
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// While connected, the getter reports the dispatcher's value rather than the stored one.
        /// The setter ignores negatives: setting -5 changes nothing, while 0 or 50 is stored and
        /// forwarded.
        /// </summary>
        public int ItemsPerPage
        {
            get
            {
                if (_Dispatcher != null)
                    return _Dispatcher.ItemsPerPage;
                else
                    return _ItemsPerPage;
            }
            set
            {
                if (value >= 0)
                {
                    _ItemsPerPage = value;
                    if (_Dispatcher != null)
                        _Dispatcher.ItemsPerPage = value;
                }
            }
        }

        /// <summary>
        /// Synchronized accessors on an instance lock on this, the same lock as the lock(this)
        /// blocks here.
        /// </summary>
        public event FolderUpdatedEventHandler RootFolderUpdated
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this._RootFolderUpdated += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this._RootFolderUpdated -= value;
            }
        }

        /// <summary>
        /// Null before Connect and after Disconnect.
        /// </summary>
        public IFolderCollection RootFolders
        {
            get
            {
                return _Folders;
            }
        }

        public IFolderFilter CreateNewAdvancedFilter()
        {
            return null;
        }

        /// <summary>
        /// Any dispatcher that is not a LotusDispatcher, including none at all, yields the Outlook
        /// filter.
        /// </summary>
        public IFolderFilter CreateNewSimpleFilter()
        {
            return (this._Dispatcher is LotusDispatcher) ? (IFolderFilter)(new LOMSimpleFilter()) : (IFolderFilter)(new OOMSimpleFilter());
        }

        public bool IsRunning()
        {
            return this._Dispatcher != null && this._Dispatcher.IsRunning;
        }

        /// <summary>
        /// The getter reads without the lock, while the setter waits for any callback running under
        /// the lock.
        /// </summary>
        public IUpdatedEvent FolderUpdated
        {
            get
            {
                return _FolderUpdatedOuterHandler;
            }
            set
            {
                lock (this)
                {
                    _FolderUpdatedOuterHandler = value;
                }
            }
        }

        public IUpdatedEvent PageUpdated
        {
            get
            {
                return _PageUpdatedOuterHandler;
            }
            set
            {
                lock (this)
                {
                    _PageUpdatedOuterHandler = value;
                }
            }
        }

        public ICalendarEvent CalendarEvent
        {
            get { return _CalendarEvent; }
            set { _CalendarEvent = value; }
        }

        /// <summary>
        /// Precondition: Connect has run, since _Dispatcher is used without a check.
        /// </summary>
        public IItemData CurrentUser
        {
            get { return _Dispatcher.CurrentUser; }
        }

        /// <summary>
        /// Shared by every tick through the timer state. The first tick mines up to now, and later
        /// ticks up to now plus the look-ahead span. For example, with 3600 seconds the first tick
        /// uses now and the second uses now + 1 hour.
        /// </summary>
        private void _CalendarMiningTimerCallback(object state)
        {
            // Evaluate delta (between last and current lookahead times)
            CalendarMiningData d = (CalendarMiningData)state;

            // bind to delegate event in the mining class
            CalendarUpdatedEventHandler handler = new CalendarUpdatedEventHandler(this._CalendarUpdated);

            // lookahead calendar update
            DateTime new_look_ahead_time = DateTime.Now;
            // RunCount only ever moves from 0 to 1; it just marks the first tick.
            if (d.RunCount == 0)
            {
                d.RunCount++;
            }
            else
            {
                new_look_ahead_time += d.LookAheadSpan;
            }

            // A tick that runs after Disconnect has cleared the dispatcher does nothing.
            if(_Dispatcher != null)
            {
                try
                {
                    _Dispatcher.MineCalendar(handler, d.Emails, new_look_ahead_time, d.Parameters);
                }
                catch (Exception x)
                {
                    String msg = "A Problem was encountered while mining calendars: " + x.Message;
                    Trace.WriteLine(msg);
                    Trace.WriteLine(x.StackTrace);
                    // An error is traced and shown, but the timer keeps firing on later periods.
                    ExceptionTools.ShowMessage(msg, "Warning.");
                }
            }
        }

        /// <summary>
        /// Duplicates are removed by exact string comparison, so ["a@x", "a@x", "b@x"] becomes two
        /// addresses. The call is ignored silently if no address is left, mining already runs or
        /// there is no dispatcher.
        /// </summary>
        public void MineCalendar(string[] emails, int poll_time_seconds, int look_ahead_time_seconds, params object[] parameters)
        {
            lock (this)
            {
                // avoid duplicate emails
                List<string> addys = new List<string>();
                foreach (string email in emails)
                {
                    if (!addys.Contains(email))
                        addys.Add(email);
                }

                if (addys.Count > 0 && _CalendarMiningTimer == null && _Dispatcher != null)
                {
                    CalendarMiningData d = new CalendarMiningData(addys.ToArray(), new TimeSpan(0, 0, look_ahead_time_seconds), parameters);

                    // A due time of 0 fires the first tick at once. A poll time of 0 gives a
                    // period of 0, so the timer fires only once.
                    this._CalendarMiningTimer = new System.Threading.Timer(new TimerCallback(this._CalendarMiningTimerCallback), d, 0, poll_time_seconds * 1000);
                }
            }
        }

        /// <summary>
        /// Aborting the dispatcher's mining first lets a tick in progress finish.
        /// Dispose(WaitHandle) signals once all callbacks are done. The wait of up to 10 seconds
        /// holds the lock.
        /// </summary>
        public void StopMining()
        {
            lock (this)
            {
                if (_CalendarMiningTimer != null)
                {
                    AutoResetEvent stopped_arc = new AutoResetEvent(false);
                    _Dispatcher.AbortCalendarMining();
                    _CalendarMiningTimer.Dispose(stopped_arc);

                    // Cleared before the wait, so even after a timeout a later MineCalendar can
                    // start a new timer.
                    _CalendarMiningTimer = null;

                    if(!stopped_arc.WaitOne(10000, false))
                        throw new System.TimeoutException("Timed out stopping Calendar Mining");
                }
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the dispatcher is missing or stopped.
        /// </summary>
        public IItemCollection GetContactsByKeyword(string keyword, string[] search_locations)
        {
            if (_Dispatcher != null && _Dispatcher.IsRunning)
                return this._Dispatcher.GetContactsByKeyword(keyword, search_locations);
            else
                return null;
        }

        public IItemData GetContactDataByPhoneNumber(string phone_number, string[] search_locations)
        {
            if (_Dispatcher != null && _Dispatcher.IsRunning)
            {
                return _Dispatcher.GetContactDataByPhoneNumber(phone_number, search_locations);
            }
            else
                return null;
        }

        public bool SendEmail(string recipient, string subject, string body)
        {
            // Short-circuits to false without calling the dispatcher when not connected or not
            // running.
            return _Dispatcher != null && _Dispatcher.IsRunning && _Dispatcher.SendEmail(recipient, subject, body);
        }

        public bool TryShowCalendarEntry(ICalendarEntry entry)
        {
            return entry != null && _Dispatcher != null && _Dispatcher.IsRunning && _Dispatcher.TryShowCalendarEntry(entry);
        }

        #endregion
        /// <summary>
        /// One instance is made per MineCalendar and reused for every tick, so RunCount persists
        /// between ticks.
        /// </summary>
        private class CalendarMiningData
        {
            public int RunCount;
            public readonly string[] Emails;
            public readonly TimeSpan LookAheadSpan;
            public readonly object[] Parameters;

            public CalendarMiningData(string[] emails, TimeSpan look_ahead_span, object[] parameters)
            {
                Emails = emails;
                LookAheadSpan = look_ahead_span;
                Parameters = parameters;
            }
        }
    }
}
