// Plain stand-in for the Outlook object model (a host program; not served), written from the
// callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects: the namespace, folders, items, recipients
// and address entries, as views over the MAPI33 stand-in's current world (see ApplicationClass).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MAPI33;

namespace Microsoft.Office.Interop.Outlook
{
    internal class Session : NameSpace
    {
        private const int NotFound = (int)Error.NOT_FOUND;
        private readonly ApplicationClass _App;

        internal Session(ApplicationClass app) { _App = app; }

        internal static World Current
        {
            get
            {
                if (World.Current == null)
                    throw new COMException("Outlook: no MAPI profile is logged on", (int)Error.LOGON_FAILED);
                return World.Current;
            }
        }

        public Recipient CurrentUser => new RecipientView(Current.User);

        public MAPIFolder GetFolderFromID(string entry_id, string store_id)
        {
            lock (World.Sync)
                return new FolderView(_App, Entry(entry_id, Kind.Folder));
        }

        /// <summary>A null store id looks in every store.</summary>
        public object GetItemFromID(string entry_id, string store_id)
        {
            // The store id is ignored here, unlike Outlook, which opens the store it names; every
            // store is searched.
            lock (World.Sync)
                return OutlookItem.Of(_App, Entry(entry_id, Kind.Message));
        }

        public Recipient CreateRecipient(string name) => new RecipientView(name);

        /// <summary>The calendar (first IPF.Appointment folder) of the recipient's mailbox.</summary>
        public MAPIFolder GetSharedDefaultFolder(Recipient recipient, OlDefaultFolders folder_type)
        {
            lock (World.Sync)
            {
                Node user = ((RecipientView)recipient).Entry(), store = user == null ? null : Current.StoreOf(user);
                // The folder_type argument is ignored, so the calendar is always returned; Outlook
                // returns the default folder of the requested type.
                Node calendar = store == null ? null : store.Folders[0].Tree().FirstOrDefault(f => f.Text(Tags.PR_CONTAINER_CLASS) == "IPF.Appointment");
                if (calendar == null)
                    throw new COMException("The operation failed: no calendar for " + recipient.Name, NotFound);
                return new FolderView(_App, calendar);
            }
        }

        private static Node Entry(string entry_id, Kind kind)
        {
            Node n = entry_id == null || !Regex.IsMatch(entry_id, "^([0-9A-Fa-f]{2})+$") ? null : Current.Find(ENTRYID.Create(entry_id));
            if (n == null || n.Kind != kind)
                throw new COMException("The operation failed. An object could not be found.", NotFound);
            return n;
        }

        /// <summary>A folder by its path, "\\Store\Folder\Sub", from the IPM subtree of a store of the profile.</summary>
        internal Node FolderByPath(string path)
        {
            string[] parts = path.TrimStart('\\').Split('\\');
            Node store = Current.ProfileStores.FirstOrDefault(s => World.Same(s.Text(Tags.PR_DISPLAY_NAME), parts[0]));
            Node folder = store == null ? null : store.Folders[0].Tree().FirstOrDefault(f => f.Role == "IPM");
            foreach (string part in parts.Skip(1))
                folder = folder == null ? null : folder.Folders.FirstOrDefault(f => World.Same(f.Text(Tags.PR_DISPLAY_NAME), part));
            if (folder == null)
                throw new COMException("The folder " + path + " could not be found", NotFound);
            return folder;
        }
    }

    internal class RecipientView : Recipient
    {
        internal RecipientView(string name) { Name = name; }

        public string Name { get; }

        internal Node Entry()
        {
            Error error;
            lock (World.Sync)
                return Session.Current.Resolve(Name, out error);
        }

        /// <summary>True for a name of the address book, or an SMTP address.</summary>
        public bool Resolve() => Entry() != null || Regex.IsMatch(Name ?? "", @"^[^@\s]+@[^@\s]+$");

        public AddressEntry AddressEntry
        {
            get
            {
                Node entry = Entry();
                return entry == null ? null : new AddressEntryView(entry);
            }
        }
    }

    internal class AddressEntryView : AddressEntry
    {
        private readonly Node _Entry;

        internal AddressEntryView(Node entry) { _Entry = entry; }

        public OlObjectClass Class => OlObjectClass.olAddressEntry;
        public string ID => _Entry.Id;
        public object MAPIOBJECT => World.Wrap(_Entry);
    }

    internal class FolderView : MAPIFolder, Items
    {
        private readonly ApplicationClass _App;
        private readonly Node _Folder;

        internal FolderView(ApplicationClass app, Node folder) { _App = app; _Folder = folder; }

        public object MAPIOBJECT => World.Wrap(_Folder);
        public Items Items => this;
        public int Count { get { lock (World.Sync) return _Folder.Contents.Count; } }

        public object this[object index]
        {
            get { lock (World.Sync) return OutlookItem.Of(_App, _Folder.Contents[Convert.ToInt32(index) - 1]); }
        }

        /// <summary>A new contact of this folder; it joins the folder when closed with olSave.</summary>
        public object Add(OlItemType item_type)
        {
            // Only contacts can be added here; Outlook creates an item of any OlItemType.
            if (item_type != OlItemType.olContactItem)
                throw new COMException("Items.Add: not a contact", unchecked((int)0x80004001));
            return new Contact(_App, null, _Folder);
        }

        public IEnumerator GetEnumerator()
        {
            lock (World.Sync)
                return _Folder.Contents.Select(m => OutlookItem.Of(_App, m)).ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// An item as Outlook shows it: a view over a MAPI message. Changes wait in the item until the
    /// user closes it with olSave; a new item then joins its folder.
    /// </summary>
    public abstract class OutlookItem : ItemEvents_10_Event, _Inspector
    {
        internal readonly ApplicationClass App;
        internal readonly Node Message, Folder;
        private readonly Dictionary<Tags, string> _Changes = new Dictionary<Tags, string>();
        private ItemEvents_10_CloseEventHandler _Close;

        internal OutlookItem(ApplicationClass app, Node message, Node folder, string message_class)
        {
            App = app;
            Folder = folder;
            Message = message;
            if (message == null)
                lock (World.Sync)
                {
                    Message = Session.Current.New(Kind.Message, folder, folder == null ? null : folder.Store, false);
                    Set(Tags.PR_MESSAGE_CLASS, message_class);
                }
        }

        internal static OutlookItem Of(ApplicationClass app, Node message)
        {
            string kind = message.Text(Tags.PR_MESSAGE_CLASS) ?? "";
            return kind.StartsWith("IPM.Contact") ? new Contact(app, message, null) : kind.StartsWith("IPM.DistList") ? new DistList(app, message)
                : kind.StartsWith("IPM.Appointment") ? (OutlookItem)new Appointment(app, message) : new Mail(app, message);
        }

        event ItemEvents_10_CloseEventHandler ItemEvents_10_Event.Close
        {
            add { _Close += value; }
            remove { _Close -= value; }
        }

        /// <summary>Null until a new item is saved.</summary>
        public string EntryID => Message.Id;
        public object MAPIOBJECT => World.Wrap(Message);
        public _Inspector GetInspector => this;
        /// <summary>
        /// Activate does nothing in this stub, whereas Outlook brings the inspector window to the
        /// front.
        /// </summary>
        public void Activate() { }

        /// <summary>
        /// The modal argument is ignored and the call never blocks; the item is only recorded in
        /// App.Shown.
        /// </summary>
        public void Display(bool modal)
        {
            lock (App.Shown)
                App.Shown.Add(this);
        }

        /// <summary>The user closes the item's window; olSave keeps the changes first.</summary>
        public void Close(OlInspectorClose save_mode)
        {
            if (save_mode == OlInspectorClose.olSave)
                Save();
            lock (App.Shown)
                App.Shown.Remove(this);
            bool cancel = false;
            // The Cancel value set by a handler is ignored, and the changes have already been
            // saved; in Outlook, Cancel keeps the item open.
            _Close?.Invoke(ref cancel);
        }

        internal void Save()
        {
            lock (World.Sync)
            {
                foreach (KeyValuePair<Tags, string> change in _Changes)
                    Message.Props[(int)((uint)change.Key >> 16)] = new Node.Prop { Type = (int)((uint)change.Key & 0xFFFF), Data = change.Value };
                _Changes.Clear();
                if (Message.Id == null && Folder != null)
                {
                    Message.World.Register(Message);
                    Folder.Contents.Add(Message);
                }
            }
        }

        protected string Get(Tags tag)
        {
            lock (World.Sync)
                return _Changes.TryGetValue(tag, out string value) ? value : Message.Text(tag);
        }

        protected void Set(Tags tag, string value)
        {
            lock (World.Sync)
                _Changes[tag] = value;
        }
    }

    internal class Contact : OutlookItem, ContactItem
    {
        internal Contact(ApplicationClass app, Node message, Node folder) : base(app, message, folder, "IPM.Contact") { }

        public OlObjectClass Class => OlObjectClass.olContact;

        public string FirstName { get => Get(Tags.PR_GIVEN_NAME); set => Set(Tags.PR_GIVEN_NAME, value); }

        public string LastName { get => Get(Tags.PR_SURNAME); set => Set(Tags.PR_SURNAME, value); }
    }

    internal class DistList : OutlookItem, DistListItem
    {
        internal DistList(ApplicationClass app, Node message) : base(app, message, null, "IPM.DistList") { }

        public OlObjectClass Class => OlObjectClass.olDistributionList;
        public string DLName => Get(Tags.PR_DISPLAY_NAME);
    }

    /// <summary>
    /// Only Subject and the common members are read by live code; the others belong to the
    /// object-model calendar path that nothing calls.
    /// </summary>
    internal class Appointment : OutlookItem, AppointmentItem
    {
        internal Appointment(ApplicationClass app, Node message) : base(app, message, null, "IPM.Appointment") { }

        public string Subject => Get(Tags.PR_SUBJECT);
        /// <summary>
        /// These members throw here, while Outlook returns values for them.
        /// </summary>
        public OlBusyStatus BusyStatus { get { throw new NotSupportedException(); } }
        public string Categories { get { throw new NotSupportedException(); } }
        public DateTime Start { get { throw new NotSupportedException(); } }
        public DateTime End { get { throw new NotSupportedException(); } }
        public bool IsRecurring { get { throw new NotSupportedException(); } }
        public OlRecurrenceState RecurrenceState { get { throw new NotSupportedException(); } }
        public RecurrencePattern GetRecurrencePattern() { throw new NotSupportedException(); }
    }

    internal class Mail : OutlookItem, MailItem, Recipients
    {
        private readonly List<RecipientView> _Recipients = new List<RecipientView>();

        internal Mail(ApplicationClass app, Node message) : base(app, message, null, "IPM.Note") { }

        public OlBodyFormat BodyFormat { get; set; }

        public string Body { get => Get(Tags.PR_BODY); set => Set(Tags.PR_BODY, value); }

        public string Subject { get => Get(Tags.PR_SUBJECT); set => Set(Tags.PR_SUBJECT, value); }

        public string To => string.Join("; ", _Recipients.Select(r => r.Name));
        public Recipients Recipients => this;

        public Recipient Add(string name)
        {
            RecipientView recipient = new RecipientView(name);
            _Recipients.Add(recipient);
            return recipient;
        }

        /// <summary>Fails like Outlook when a recipient does not resolve; else goes to the outbox.</summary>
        public void Send()
        {
            if (_Recipients.Count == 0 || !_Recipients.All(r => r.Resolve()))
                throw new COMException("Outlook does not recognize one or more names.", unchecked((int)0x80004005));
            Save();
            lock (App.Outbox)
                App.Outbox.Add(this);
        }
    }
}
