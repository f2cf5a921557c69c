/*
 * Runs Lotus server work on two worker threads. Start builds one LotusAccessor per configured
 * server, queues a full folder refresh, and starts one worker for the update queue and one for the
 * calendar queue. Each request pairs a method with its arguments, so the workers only invoke it.
 * Stop signals shutdown, joins both workers, empties the queues and disposes the accessors.
 * Phone-number lookup skips the queues and searches each location on its own thread.
 */
using System;
using System.Collections.Generic;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;
using ZentaTor.ThreadingClassLibrary;
using System.Threading;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LotusDispatcher : DispatcherBase
    {
        #region AdvancedSearch classes

        /// <summary>
        /// Inputs and result slot for one phone search thread; the thread writes SearchResult, and
        /// the caller reads it only after Join, which orders the write before the read.
        /// </summary>
        private class AdvancedSearchState
        {
            public readonly string DatabaseName;
            public readonly string ServerName;
            public readonly string PhoneNumber;
            public IItem SearchResult = null;

            public AdvancedSearchState(string db_name, string s_name, string p_number)
            {
                DatabaseName = db_name;
                ServerName = s_name;
                PhoneNumber = p_number;
            }
        }

        #endregion

        #region - fields -

        /// <summary>
        /// Read in triples of server name, password and user name, so six entries give two servers;
        /// a length not divisible by three makes _InitializeAccsessors index past the end.
        /// </summary>
        private string[] _ServerParams;

        private SyncQueue<LOMRequest> _UpdateRequestQueue;
        private SyncQueue<LOMRequest> _CalendarRequestQueue;

        private Thread _CalendarThread = null;

        /// <summary>
        /// Keyed by each accessor's own Server value, not the configured name; filled in Start
        /// before the workers exist and cleared in Stop after they are joined.
        /// </summary>
        private Dictionary<string, LotusAccessor> _LotusServers =
            new Dictionary<string, LotusAccessor>();

        private IItemData _CurrentUser = null;   

        #endregion

        #region + ctor +

        public LotusDispatcher( FolderUpdatedEventHandler folder_updated_handler, PageUpdatedEventHandler page_updated_handler,string[] server_params, ManualResetEvent terminationNotifier) : base( folder_updated_handler, page_updated_handler)
        {
            _ServerParams = server_params;

            _UpdateRequestQueue = new SyncQueue<LOMRequest>(_Terminate);
            _CalendarRequestQueue = new SyncQueue<LOMRequest>(_Terminate);
        }

        #endregion

        #region IDispatcher Members

        public override IItemData CurrentUser
        {
            get { return _CurrentUser; }
        }

       /// <summary>
       /// Null or empty emails do nothing. parameters[0] must be the server name string; the
       /// accessor is looked up here, so an unknown server throws KeyNotFoundException to the
       /// caller rather than on the worker.
       /// </summary>
       public override void MineCalendar(CalendarUpdatedEventHandler updated, string[] emails, DateTime calendar_time, params object[] parameters)
        {
            if (emails != null && emails.Length > 0)
            {
                string servername = (string)parameters[0];
                LotusAccessor la = _LotusServers[servername];
                LOMRequest request = new LOMRequest(new LOMRequestDelegate(la.QueryCalendar), updated, emails, calendar_time, servername);
                _CalendarRequestQueue.PushBack(request);
            }
        }

       public override void AbortCalendarMining()
       {
       }

        public override void Start()
        {
            if (_UpdateThread == null)
            {
                _ShutDownThread = false;
                _Terminate.Reset();
                // Accessors are filled on the calling thread before either worker exists, so a
                // server that throws leaves the dispatcher stopped. The full refresh is queued
                // ahead of anything pushed after Start.
                _InitializeAccsessors();
                _UpdateThread = new Thread(new ThreadStart(_UpdateThreadProc));
                _CalendarThread = new Thread(new ThreadStart(_CalendarThreadProc));

                // Its argument is null, which takes DoRefreshFolder's branch that builds a root
                // folder for every server.
                LOMRequest request = new LOMRequest(new LOMRequestDelegate(DoRefreshFolder), null);

                _UpdateRequestQueue.PushBack(request);

                _UpdateThread.Start();
                _CalendarThread.Start();

            }
        }

        /// <summary>
        /// A failing request is reported and the loop goes on, so one bad calendar query does not
        /// end the thread; the loop ends when _ShutDownThread is set.
        /// </summary>
        private void _CalendarThreadProc()
        {
            while (!_ShutDownThread)
            {
                LOMRequest request = _CalendarRequestQueue.PopFront();

                if (request != null)
                {
                    try
                    {
                        request.Invoke();
                    }
                    catch (Exception exc)
                    {
                       ExceptionTools.HandleException(exc);
                    }
                }

            }
        }

        private void _UpdateThreadProc()
        {
            while (!_ShutDownThread)
            {
                LOMRequest request = _UpdateRequestQueue.PopFront();
                // Stays 0 when Params lacks an int second entry, as in RemoveItem requests whose
                // second argument is the item; a null request also lands in the empty catch.
                int page_no = 0;
                try
                {
                    if (request.Params != null && request.Params.Length >= 2)
                        page_no = (int)request.Params[1];
                }
                catch { }

                // Page requests are dropped while two or more requests wait behind them: with
                // pages 1 to 4 queued, page 1 (3 behind) and page 2 (2 behind) are skipped, and
                // pages 3 and 4 run. Page 0 requests always run.
                if (_UpdateRequestQueue.Count < 2 || page_no == 0)
                {
                    if (request != null && _UpdateThread != null) /*WorkThread not killed*/
                    {
                        try
                        {
                            request.Invoke();
                        }
                        catch (Exception exc)
                        {
                            ExceptionTools.HandleException(exc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A server name with no accessor leaves SearchResult null, so that location yields
        /// nothing.
        /// </summary>
        private void _AdvancedSearchThreadProc(Object state)
        {
            // Entries given as LOCAL arrive here with the ServerName "Local".
            AdvancedSearchState mystate = (AdvancedSearchState)state;
            LotusAccessor la;
            if (_LotusServers.TryGetValue(mystate.ServerName, out la))
                mystate.SearchResult = la.FindContactItemByPhoneNumber(mystate.PhoneNumber, mystate.DatabaseName);
         }

        /// <summary>
        /// The flag and event go first so both loops can leave; queues are cleared after each join,
        /// and accessors are disposed only once both workers stop, since queued delegates call into
        /// them. Clearing the map lets the next Start add the same servers again.
        /// </summary>
        public override void Stop()
        {
            if (_UpdateThread != null)
            {
                _ShutDownThread = true;
                _Terminate.Set();
                _UpdateThread.Join();
                _UpdateThread = null;
                _UpdateRequestQueue.Clear();
                _CalendarThread.Join();
                _CalendarThread = null;
                _CalendarRequestQueue.Clear();

                foreach (LotusAccessor acc in _LotusServers.Values)
                {
                    acc.Dispose();
                }
                _LotusServers.Clear();
            }
        }

        //****************_FolderRefresh_**************
        public override void RefreshFolder(IFolder folder, int page_no)
        {
            // A folder that is not an LOMFolder is queued as null, which DoRefreshFolder treats as
            // a refresh of every server's root.
            _UpdateRequestQueue.PushBack(new LOMRequest(new LOMRequestDelegate(DoRefreshFolder), folder as LOMFolder, page_no));
        }  

        public override void AddNewItem(IFolder folder, ItemType item_type)
        {
        }      

        public override void RemoveItem(IItem item)
        {
            // The casts and the lookup run on the caller's thread, so a non-LOMFolder folder or an
            // unknown server throws here, before anything is queued.
            LOMFolder lotus_folder = (LOMFolder)item.Folder;
            LotusAccessor la = _LotusServers[lotus_folder.ServerName];
            LOMRequest request = new LOMRequest(new LOMRequestDelegate(la.RemoveItem), lotus_folder, item);
            _UpdateRequestQueue.PushBack(request);
        }

        public override void AddNewFolder(IFolder folder)
        {
        }

       

        public override void RemoveFolder(IFolder folder)
        {
        } 

        #endregion

        #region real operartions implementations

        /// <summary>
        /// folder is the request's argument array, [LOMFolder, page number]; a null array or a null
        /// first element rebuilds every server's root instead. Only COMException is handled here;
        /// other exceptions reach the worker's handler.
        /// </summary>
        public void DoRefreshFolder(Object folder)
        {
            LOMFolder requested_folder = null;
            int page_no = 0;
            if (folder != null)
            {
                requested_folder = (LOMFolder)((Object[])folder)[0];
                page_no = (int)((Object[])folder)[1];
            }

            if (requested_folder != null)
            {
                LotusAccessor la = _LotusServers[requested_folder.ServerName];

                try
                {
                    la.RefreshFolder(requested_folder, page_no);
                    requested_folder.FireUpdatedEvent(FolderUpdateInfo.NoModification);
                }                
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // A COM failure refreshes the parent's first page instead, recursing upward
                    // until a refresh succeeds or the root is reached; the parent then reports
                    // InternalError.
                    if (requested_folder.ParentFolder != null)
                    {
                        DoRefreshFolder(new Object[] { requested_folder.ParentFolder, 0 });
                        ((LOMFolder)requested_folder.ParentFolder).FireUpdatedEvent(FolderUpdateInfo.InternalError);
                    }
                    else
                        requested_folder.FireUpdatedEvent(FolderUpdateInfo.InternalError);
                }
                
            }
            else
            {
                foreach (LotusAccessor la in _LotusServers.Values)
                {
                    LOMFolder root_folder = new LOMFolder(la.Server, la.AddressBooks, this, _FolderUpdatedInnerHandler, _PageUpdatedInnerHandler);
                    root_folder.Update(0);
                }
            }
        }

        #endregion

        #region AddressBookSearch

        public override IItemCollection GetContactsByKeyword(string keyword, string[] search_locations)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Each location is "server\database"; entries lacking a database are skipped and any-case
        /// LOCAL becomes Local. For ["A\db1", "local\db2", "B"], two searches run: A/db1 and
        /// Local/db2.
        /// </summary>
        public override IItemData GetContactDataByPhoneNumber(string phone_number, string[] search_locations)
        {
            List<Thread> searchers = new List<Thread>();
            List<AdvancedSearchState> states = new List<AdvancedSearchState>();

            foreach (string item in search_locations)
            {
                string[] split_item = item.Split('\\');
                if (split_item.Length > 1 && !string.IsNullOrEmpty(split_item[1]))
                {
                    // "LOCAL" is reserved as a special name for local server, whose accessor is keyed "Local"
                    if (split_item[0].ToUpper() == "LOCAL")
                        split_item[0] = "Local";

                    searchers.Add(new Thread(new ParameterizedThreadStart(_AdvancedSearchThreadProc)));

                    states.Add(new AdvancedSearchState(split_item[1], split_item[0], phone_number));
                }
            }

            for (int i = 0; i < searchers.Count; i++)
            {
                searchers[i].Start(states[i]);
            }

            // Results are checked in location order, so the first listed hit wins even if a later
            // search finished sooner; threads after it are left unjoined.
            for (int i = 0; i < searchers.Count; i++)
            {
                searchers[i].Join();
                if (states[i].SearchResult != null)
                    return states[i].SearchResult.ItemData;
            }
            return null;
        }

        #endregion

        #region impl

        /// <summary>
        /// A server whose Initialize fails throws LotusException, which fails the whole Start. The
        /// first one to initialise supplies CurrentUser.
        /// </summary>
        private void AddServer(string server_name, string password, string user_name)
        {
            LotusAccessor la = new LotusAccessor(server_name, password, user_name, this);
            if (la.Initialize())
            {
                if (_CurrentUser == null)
                    _CurrentUser = la.CurrentUser;
                // Dictionary.Add throws ArgumentException if two accessors report the same Server;
                // an Initialize that returns false skips the server silently.
                _LotusServers.Add(la.Server, la);
            }
        }

        private void _InitializeAccsessors()
        {
            for (int i = 0; i < _ServerParams.Length; i+=3)
            {
                AddServer(_ServerParams[i], _ServerParams[i + 1], _ServerParams[i + 2]);
            }
        }

        #endregion
    }
} /*end of namespace LotusObjects*/
