/*
 * Wraps a Domino NotesSession and caches the databases that lookups and calendar queries run
 * against. Initialize must run first: it opens the session with the stored password and looks up
 * the signed-in user's Person document in names.nsf. Reading AddressBooks rebuilds both caches
 * from the server directory and deletes views listed in LOMViewTracker from every database it
 * opens. QueryCalendar reads the mail database map filled by that rebuild, keyed by e-mail
 * address. Folder refresh and item removal catch COM failures and mark the connection as dropped.
 */
using System;
using System.Collections.Generic;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using Domino;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LotusAccessor : IDisposable
    {
        #region Members

       


        public enum AccessorState
        {
            Initialized,
            InitializationFailed,
            Uninitialized,
            ConnectionDropped
        }
        /// <summary>
        /// Starts as Uninitialized. RefreshFolder and RemoveItem set it to ConnectionDropped on a
        /// COM error, and Dispose sets it back to Uninitialized.
        /// </summary>
        private AccessorState          _State           = AccessorState.Uninitialized;
        private NotesSession           _NotesSession    = null;
        private string                 _Password        = string.Empty;
        private string                 _ServerName      = string.Empty;
        private string                 _UserName        = string.Empty;
        private DispatcherBase         _Dispatcher;
        private IItemData              _CurrentUser;

        /// <summary>
        /// Refilled on every read of the AddressBooks property; it is the same list instance each
        /// time, so a caller's reference sees it cleared and refilled.
        /// </summary>
        private List<NotesDatabase> _AddressBooks = new List<NotesDatabase>();
        /// <summary>
        /// Maps an e-mail address to mail databases; a list, because several Person documents with
        /// the same address each add their own mail file.
        /// </summary>
        private Dictionary<string,List<NotesDatabase>> _MailDatabase = new Dictionary<string,List<NotesDatabase>>();
        #endregion


        #region Constructor

        /// <summary>
        /// Creates new instance of LotusAccessor class. This class is responsible for encapsulating Domino COM object.
        /// </summary>
        /// <param name="server_name">Name of the machine where Domino runs.</param>
        /// <param name="password">User password.</param>
        /// <param name="user_name">User name.</param>
        public LotusAccessor(string server_name, string password, string user_name, DispatcherBase dispatcher)
        {
            _Password    = password;
            _ServerName  = server_name;
            _UserName    = user_name;
            _Dispatcher  = dispatcher;
            // The session is only constructed here; the password is applied later in Initialize.
            _NotesSession = new NotesSession();
        }
        #endregion

        #region Destructor
        /// <summary>
        /// The finalizer calls Dispose, which changes only the state field.
        /// </summary>
        ~LotusAccessor()
        {
            Dispose();
        }
        #endregion

        #region Properties
        public IItemData CurrentUser
        {
            get { return _CurrentUser; }
        }

        public AccessorState State
        {
            get { return _State; }
        }

        public string Server
        {
            get
            {
                // Only the value shown to callers becomes "Local"; the Domino calls still get the
                // stored, possibly empty, server name.
                if (!string.IsNullOrEmpty(_ServerName))
                {
                    return _ServerName;
                }
                else
                {
                    return @"Local";
                }
            }
        }
        public List<NotesDatabase> AddressBooks
        {
            // Every read rescans names.nsf and reopens all databases before returning.
            get { _GetDBs(); return _AddressBooks;}
        }
        #endregion


        #region Method
        /// <summary>
        /// For each tracked view name that exists in db, deletes that view from the database and
        /// drops the name from the tracker.
        /// </summary>
        private void _CleanUpDatabase(NotesDatabase db)
        {
            for (int i = 0; i < LOMViewTracker.Count; i++)
            {
                string view_name = LOMViewTracker.GetViewName(i);
                NotesView view = db.GetView(view_name);
                if (view != null)
                {
                    view.Remove();
                    LOMViewTracker.RemoveViewName(view_name);
                }

            }
        }
        private void _GetDBs()
        {
            try
            {
                // Both caches are emptied first, so a COM failure partway through leaves them only
                // partly filled.
                _AddressBooks.Clear();
                _MailDatabase.Clear();
                NotesDbDirectory dbDirectory = _NotesSession.GetDbDirectory(_ServerName);
                NotesDatabase nameDB = dbDirectory.OpenDatabase("names.nsf", true);

                // A cutoff of null with a maximum of 0 returns every Person document.
                NotesDocumentCollection addBookCol = nameDB.Search(@"Form='Person'", null, 0);
                NotesDocument doc = addBookCol.GetFirstDocument();
                while (doc != null)
                {
                    if (doc.HasItem("MailFile"))
                    {
                        string fileName = doc.GetFirstItem("MailFile").Text;

                        // The address comes from wrapping the Person document as a contact; people
                        // without one are skipped, since the map is keyed by address.
                        string email = (new LOMItem(doc, ItemType.Contact, null, _Dispatcher).ItemData as IContactData).Email;
                        
                        if (!string.IsNullOrEmpty(email))
                        {
                            // A COM error opening one mail file skips only that person and the
                            // scan goes on.
                            try
                            {
                                NotesDatabase mailDB = dbDirectory.OpenDatabase(fileName, true);
                                _CleanUpDatabase(mailDB);
                                List<NotesDatabase> mailDatabase = null;
                                if (_MailDatabase.ContainsKey(email))
                                {
                                    mailDatabase = _MailDatabase[email];
                                }
                                else
                                {
                                    mailDatabase = new List<NotesDatabase>();
                                    _MailDatabase.Add(email, mailDatabase);
                                }
                                mailDatabase.Add(mailDB);
                            }
                            catch (System.Runtime.InteropServices.COMException)
                            {
                            }


                           
                        }
                    }
                    doc = addBookCol.GetNextDocument(doc);
                }

                // The session returns its address books as an object array; each is opened on its
                // own, and one that fails to open is left out.
                object[] addressBooks = (object[])_NotesSession.AddressBooks;
                foreach (NotesDatabase addressBook in addressBooks)
                {
                    try
                    {
                        addressBook.Open();
                        
                        _CleanUpDatabase(addressBook);
                        
                        _AddressBooks.Add(addressBook);
                    }
                    catch(System.Runtime.InteropServices.COMException )
                    {

                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Failures here are shown to the user instead of being thrown, so callers just see
                // empty or partial caches.
                ExceptionTools.ShowMessage("Failed opening Names.nsf. Please make sure your Domino server is running.", 
                    "Lotus database is inaccessible!");
            }

        }

        /// <summary>
        /// Returns true or throws LotusException. If no Person document matches, _CurrentUser stays
        /// null and true is still returned.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                _NotesSession.Initialize(_Password);
                string currentUser = _NotesSession.UserNameObject.Canonical;

                NotesDatabase nameDB = _NotesSession.GetDatabase(_ServerName, "names.nsf", false);

                if (nameDB != null)
                {
                    // Limited to one document: a Person whose FullName contains the user's
                    // canonical name.
                    NotesDocumentCollection documentCollection = nameDB.Search("SELECT @Contains(Type; \"Person\") & @Contains(FullName;\"" + currentUser + "\")", null, 1);

                    if (documentCollection.Count > 0)
                    {

                        NotesDocument doc = documentCollection.GetFirstDocument();
                        _CurrentUser = new LOMItem(doc, ItemType.Contact, null, _Dispatcher).ItemData;
                    }
                }
                else
                {
                    // A missing names.nsf is reported with the same exception as a COM failure.
                    throw new LotusException("Domino inaccessible!");
                }
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                throw new LotusException("Domino inaccessible!");
            }
        }

        /// <summary>
        /// Strips backslashes, single quotes and double quotes, so the value cannot close the
        /// quoted literal it is placed in. For example, 555'12 becomes 55512; null or empty input
        /// gives an empty string.
        /// </summary>
        private static string _CleanFormulaValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Replace("\\", string.Empty).Replace("'", string.Empty).Replace("\"", string.Empty);
        }

        /// <summary>
        /// Searches only the first loaded address book whose Title equals db_name, and returns null
        /// on no match. It reads _AddressBooks directly, so it finds nothing unless AddressBooks
        /// has been read before.
        /// </summary>
        public LOMItem FindContactItemByPhoneNumber(string phone_number, string db_name)
        {
            foreach(NotesDatabase db in _AddressBooks)
            {
                if (db.Title == db_name)
                {
                    string safe_number = _CleanFormulaValue(phone_number);
                    // @Ends matches any of the three phone fields ending with the cleaned number,
                    // so 1234 also matches a stored number with a longer prefix ending in 1234.
                    string query = "SELECT @Contains( Type; 'Person' ) & ( @Ends( OfficePhoneNumber; '" + safe_number +
                    "' ) | @Ends( CellPhoneNumber; '" + safe_number +
                    "' ) | @Ends( PhoneNumber; '" + safe_number + "' ) )";
                    NotesDocumentCollection documentCollection = db.Search(query, null, 1);
                    if (documentCollection.Count > 0)
                    {
                        return new LOMItem(documentCollection.GetFirstDocument(), ItemType.Contact, null, _Dispatcher);
                    }
                    return null;
                }
            }
            return null;
        }

        private string _GetFormula(ref DateTime calendar_date_time)
        {
            string dateFormula ="@Date(" +calendar_date_time.Year+ ";" +calendar_date_time.Month   +";"+ calendar_date_time.Day   + ")";
            string timeFormula = "@Time("+calendar_date_time.Hour+ ";"  +calendar_date_time.Minute+ ";"+ calendar_date_time.Second+ ")";
            string compareDate = "(StartDate<="+dateFormula  + ") & (EndDate>="+dateFormula+")";
            string compareTime = "(StartTime<="+timeFormula  + ") & (EndTime>="+timeFormula+")";

            return "SELECT @Contains(Form;'Appointment') & "+compareDate+" & "+compareTime;
        }
        /// <summary>
        /// The parameters are expected in this order: handler, owner addresses, date and time, then
        /// a user id. Owners must match the e-mail keys of _MailDatabase. An owner with no entry
        /// still gets an empty calendar, so the collection holds one calendar per owner. The
        /// handler is called synchronously on the calling thread.
        /// </summary>
        public void QueryCalendar(params object[] parameters)
        {
            CalendarUpdatedEventHandler eventHandler = (CalendarUpdatedEventHandler)parameters[0];
            string[]           ownerList     =          (string[])parameters[1];
            DateTime           calendarDate  =         (DateTime)parameters[2];
            string             userId        =           (string)parameters[3];
           
            CalendarCollection calendarCol = new CalendarCollection();
            string formula = _GetFormula(ref calendarDate);

            foreach (string owner in ownerList)
            {
                LOMCalendar lomCalendar = new LOMCalendar(owner);

                if (_MailDatabase.ContainsKey(owner))
                {
                    List<NotesDatabase> mailDatabase = _MailDatabase[owner];
                    foreach (NotesDatabase dataSource in mailDatabase)
                    {
                        NotesDocumentCollection documentCol = dataSource.Search(formula, null, 0);
                        NotesDocument doc = documentCol.GetFirstDocument();
                        while (doc != null)
                        {
                            // Each matching appointment is wrapped with its owner, and its data is
                            // added to that owner's calendar.
                            LOMItem calendarItem = new LOMItem(doc, null, _Dispatcher, owner);
                            lomCalendar.AddEntry(calendarItem.ItemData as LOMCalendarEntry);
                            doc = documentCol.GetNextDocument(doc);
                        }
                    }
                }
                calendarCol.Add(lomCalendar);
            }
            if (eventHandler != null)
            {
                eventHandler(calendarCol);
            }
        }



        public void RefreshFolder(IFolder folder, int page_no)
        {
            try
            {
                // Only COM errors are caught, so an IFolder that is not a LOMFolder still throws
                // an InvalidCastException to the caller.
                LOMFolder f = (LOMFolder)folder;

                f.Update(page_no);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                ExceptionTools.HandleException(e);
                _State = AccessorState.ConnectionDropped;
            }
        }


        public void RemoveItem(object parameters)
        {
            try
            {
                // Expects an object array holding the folder first and the item second; the item
                // must be a LOMItem.
                IFolder folder = (IFolder)((object[])parameters)[0];
                IItem item = (IItem)((object[])parameters)[1];
                LOMItem lom_item = (LOMItem)item;
                NotesDocument doc = lom_item.Document;
                object[] forms = (object[])doc.ParentDatabase.Forms;
                // Passing true deletes the document even if someone else has changed it since it
                // was opened; the folder is then reloaded from its first page.
                doc.Remove(true);
                RefreshFolder(folder, 0);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                ExceptionTools.HandleException(e);
                _State = AccessorState.ConnectionDropped;
            }
        }

     
        #region Dispose
        /// <summary>
        /// Releases nothing. The session and cached databases stay referenced, and a second call
        /// from the finalizer only sets the same state again.
        /// </summary>
        public void Dispose()
        {
            _State = AccessorState.Uninitialized;
        }
        #endregion
        #endregion

    }
}
