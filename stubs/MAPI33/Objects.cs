// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects: the session, stores, folders,
// messages, address book and tables, as views over the in-memory world of World.cs.
//
// The callers cast between these names, so they form one class chain: Unknown <- IUnknown <-
// MAPIProp <- IMAPIProp <- { MAPIContainer <- IMAPIContainer <- { IMAPIFolder, IABContainer },
// Message <- IMessage, MsgStore <- IMsgStore }; each X holds its FLAGS and IX the calls made
// through it. Dispose is a no-op: the callers use objects after disposing the IUnknown they came
// from. Tables take their rows when they are made; bookmark 0 is the beginning, 1 the current row.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MAPI33.MapiRestrictions;
using MAPI33.MapiTypes;

[assembly: InternalsVisibleTo("Microsoft.Office.Interop.Outlook")]

namespace __MAPI33__INTERNALS__
{
    public class Unknown : IDisposable
    {
        public void Dispose() { }
    }
}

namespace MAPI33
{
    public class IUnknown : __MAPI33__INTERNALS__.Unknown
    {
        internal World W;
        internal Node N;

        /// <summary>Success, once the out value is set: Ok(table = ...).</summary>
        internal static Error Ok(object out_value) => Error.SUCCESS;
    }

    public class MAPIProp : IUnknown
    {
        public enum FLAGS { None, CREATE }

        /// <summary>
        /// flags is 0, IMAPIProp.FLAGS or MAPIProp.FLAGS, as the callers pass them.
        /// </summary>
        public Error GetProps(Tags[] tags, object flags, out Value[] values)
        {
            lock (World.Sync)
                values = Array.ConvertAll(tags, t => N.Get(t));
            return Array.Exists(values, v => v is MapiError) ? Error.ErrorsReturned : Error.SUCCESS;
        }

        public Error GetIDsFromNames(MAPINAMEID[] names, FLAGS flags, ref Tags[] tags) => Ok(tags = IDs(names));

        /// <summary>The ids in the high word, as MAPI gives them; the callers add the type.</summary>
        internal Tags[] IDs(MAPINAMEID[] names)
        {
            lock (World.Sync)
                return Array.ConvertAll(names, n => (Tags)((uint)W.NameId(n.Key) << 16));
        }
    }

    public class IMAPIProp : MAPIProp
    {
        public new enum FLAGS { Unicode, PS_MAPI }

        public Error GetIDsFromNames(MAPINAMEID[] names, FLAGS flags, out Tags[] tags) => Ok(tags = IDs(names));
        public static IMAPIProp FromIUnknown(IUnknown unknown) => (IMAPIProp)unknown;

        /// <summary>From the IUnknown pointer of an Outlook MAPIOBJECT.</summary>
        public static explicit operator IMAPIProp(IntPtr unknown) => (IMAPIProp)Marshal.GetObjectForIUnknown(unknown);
    }

    public class MAPIContainer : IMAPIProp
    {
        public new enum FLAGS { None, UNICODE, MODIFY }
    }

    public class IMAPIContainer : MAPIContainer
    {
        public Error GetContentsTable(MAPIContainer.FLAGS flags, out IMAPITable table) => Ok(table = IMAPITable.Over(W, N.Contents));
        public Error GetHierarchyTable(MAPIContainer.FLAGS flags, out IMAPITable table) => Ok(table = IMAPITable.Over(W, N.Folders));
        public Error OpenEntry(ENTRYID entry_id, Guid iid, MAPIContainer.FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown) => W.Open(entry_id, ref unknown);
    }

    public class IMAPIFolder : IMAPIContainer
    {
        // The IIDs are the standard MAPI interface ids.
        public static readonly Guid IID = new Guid("0002030C-0000-0000-C000-000000000046");

        /// <summary>Deletes a subfolder of this folder with all it holds.</summary>
        public Error DeleteFolder(ENTRYID entry_id, IntPtr ui_param, object progress, int flags) => Delete(new[] { entry_id }, N.Folders) == 0 ? Error.SUCCESS : Error.NOT_FOUND;
        public Error DeleteMessages(ENTRYID[] entry_ids, IntPtr ui_param, object progress, int flags) => Delete(entry_ids, N.Contents) == 0 ? Error.SUCCESS : Error.ErrorsReturned;

        /// <summary>Takes the entries out of the list and the world; gives how many were not there.</summary>
        private int Delete(ENTRYID[] entry_ids, List<Node> from)
        {
            lock (World.Sync)
            {
                int missing = 0;
                foreach (ENTRYID id in entry_ids)
                {
                    Node n = from.Find(m => World.Same(m.Id, id.ToString()));
                    if (n != null && from.Remove(n))
                        W.Forget(n);
                    else
                        missing++;
                }
                return missing;
            }
        }

        public static new IMAPIFolder FromIUnknown(IUnknown unknown) => (IMAPIFolder)unknown;

        /// <summary>From the IUnknown pointer of an Outlook MAPIFolder's MAPIOBJECT.</summary>
        public static explicit operator IMAPIFolder(IntPtr unknown) => (IMAPIFolder)Marshal.GetObjectForIUnknown(unknown);
    }

    public class IABContainer : IMAPIContainer
    {
        public static new IABContainer FromIUnknown(IUnknown unknown) => (IABContainer)unknown;
    }

    public class Message : IMAPIProp
    {
        public new enum FLAGS { None }
    }

    public class IMessage : Message
    {
        public static readonly Guid IID = new Guid("00020307-0000-0000-C000-000000000046");
        public Error GetAttachmentTable(Message.FLAGS flags, ref IMAPITable table) => Ok(table = IMAPITable.Over(W, N.Attachments));
        public static new IMessage FromIUnknown(IUnknown unknown) => (IMessage)unknown;
    }

    public class MsgStore : IMAPIProp
    {
        public new enum FLAGS { None, MODIFY }

        public Error OpenEntry(ENTRYID entry_id, Guid iid, FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown) => W.Open(entry_id, ref unknown);

        /// <summary>
        /// "IPC" is received in the store's root folder, other classes (null: the default) in the
        /// IPM subtree.
        /// </summary>
        public Error GetReceiveFolder(string message_class, FLAGS flags, ref ENTRYID entry_id, ref string explicit_class)
        {
            lock (World.Sync)
            {
                Node root = N.Folders[0], folder = message_class == "IPC" ? root : root.Tree().FirstOrDefault(f => f.Role == "IPM");
                if (folder == null)
                    return Error.NOT_FOUND;
                entry_id = ENTRYID.Create(folder.Id);
                explicit_class = message_class ?? "";
                return Error.SUCCESS;
            }
        }
    }

    public class IMsgStore : MsgStore
    {
        public static readonly Guid IID = new Guid("00020306-0000-0000-C000-000000000046");
    }

    public class MAPITable : IUnknown
    {
        public enum FLAGS { None }
    }

    /// <summary>
    /// Bookmark 0 is the beginning of the table and 1 the current row. One sort key is used.
    /// </summary>
    public class IMAPITable : MAPITable
    {
        private List<Node> _All, _Rows;
        private Tags[] _Columns = { Tags.PR_ENTRYID, Tags.PR_DISPLAY_NAME };
        private Restriction _Restriction;
        private SortOrder _Sort;
        private int _Cursor;

        internal static IMAPITable Over(World world, IEnumerable<Node> rows)
        {
            lock (World.Sync)
            {
                List<Node> all = rows.ToList();
                return new IMAPITable { W = world, _All = all, _Rows = all };
            }
        }

        public Error SetColumns(Tags[] columns, FLAGS flags) => Ok(_Columns = columns);

        public Error QueryRows(int row_count, FLAGS flags, out Value[,] rows)
        {
            lock (World.Sync)
            {
                int count = Math.Max(0, Math.Min(row_count, _Rows.Count - _Cursor));
                rows = new Value[count, _Columns.Length];
                for (int r = 0; r < count; r++)
                    for (int c = 0; c < _Columns.Length; c++)
                        rows[r, c] = _Rows[_Cursor + r].Get(_Columns[c]);
                _Cursor += count;
            }
            return Error.SUCCESS;
        }

        /// <summary>null takes the restriction away.</summary>
        public Error Restrict(Restriction restriction, FLAGS flags)
        {
            _Restriction = restriction;
            return Arrange();
        }

        public Error SortTable(SortOrderSet sort, FLAGS flags)
        {
            _Sort = sort.Segments.FirstOrDefault();
            return Arrange();
        }

        private Error Arrange()
        {
            lock (World.Sync)
            {
                IEnumerable<Node> rows = _All.Where(n => _Restriction == null || _Restriction.Matches(n));
                if (_Sort != null)
                {
                    Tags tag = _Sort.Tag;
                    IComparer<object> order = Comparer<object>.Create(Node.Order);
                    rows = _Sort.Order == SortOrder.TYPE.Descending ? rows.OrderByDescending(n => n.Raw(tag), order) : rows.OrderBy(n => n.Raw(tag), order);
                }
                _Rows = rows.ToList();
                _Cursor = 0;
            }
            return Error.SUCCESS;
        }

        public Error GetRowCount(ref int row_count) => Ok(row_count = _Rows.Count);

        public Error SeekRow(uint bookmark, int row_count, ref int rows_sought)
        {
            int from = Mark(bookmark), to = Math.Max(0, Math.Min(_Rows.Count, from + row_count));
            rows_sought = to - from;
            return Ok(_Cursor = to);
        }

        /// <summary>Moves to the first row from the bookmark on that matches.</summary>
        public Error FindRow(Restriction restriction, uint bookmark, FLAGS flags)
        {
            lock (World.Sync)
                for (int i = Mark(bookmark); i < _Rows.Count; i++)
                    if (restriction.Matches(_Rows[i]))
                        return Ok(_Cursor = i);
            return Error.NOT_FOUND;
        }

        private int Mark(uint bookmark) => bookmark == 0 ? 0 : bookmark == 1 ? _Cursor : _Rows.Count;
    }

    public class MAPISession : IUnknown
    {
        [Flags]
        public enum FLAGS { NONE = 0, MODIFY = 1, TEMPORARY = 2, NO_MAIL = 4, ONLINE = 8 }
    }

    public class IMAPISession : MAPISession
    {
        public Error OpenAddressBook(IntPtr ui_param, Guid iid, FLAGS flags, out IAddrBook address_book) => Ok(address_book = new IAddrBook { W = W });
        public Error OpenEntry(ENTRYID entry_id, Guid iid, FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown) => W.Open(entry_id, ref unknown);

        /// <summary>The profile's stores: its user's mailbox and the stores no one owns.</summary>
        public Error GetMsgStoresTable(FLAGS flags, out IMAPITable table) => Ok(table = IMAPITable.Over(W, W.ProfileStores));

        public Error OpenMsgStore(IntPtr ui_param, ENTRYID entry_id, Guid iid, FLAGS flags, out IMsgStore store)
        {
            lock (World.Sync)
            {
                Node n = W.Find(entry_id);
                store = n != null && n.Kind == Kind.Store ? (IMsgStore)World.Wrap(n) : null;
            }
            return store != null ? Error.SUCCESS : Error.NOT_FOUND;
        }
    }

    public class AddrBook : IUnknown
    {
        public enum FLAGS { None, MODIFY }
    }

    public class IAddrBook : AddrBook
    {
        /// <summary>The global address list.</summary>
        public Error GetDefaultDir(out ENTRYID entry_id) => Ok(entry_id = ENTRYID.Create(W.AddressBook.Id));
        public Error OpenEntry(ENTRYID entry_id, Guid iid, FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown) => W.Open(entry_id, ref unknown);

        /// <summary>
        /// Resolves the display name in each entry's PropVals and puts the entry's properties
        /// (among them PR_ENTRYID) in their place.
        /// </summary>
        public Error ResolveName(IntPtr ui_param, FLAGS flags, string title, ref ADRENTRY[] entries)
        {
            lock (World.Sync)
                foreach (ADRENTRY entry in entries)
                {
                    Value name = Array.Find(entry.PropVals, v => v != null && ((uint)v.PropTag >> 16) == 0x3001);
                    Error error;
                    Node found = W.Resolve(name == null ? null : name.Raw as string, out error);
                    if (found == null)
                        return error;
                    entry.PropVals = found.All();
                }
            return Error.SUCCESS;
        }
    }

    public class ExchangeManageStore : IUnknown
    {
        public enum FLAGS { UID_NOT_GUID }
    }

    public class IExchangeManageStore : ExchangeManageStore
    {
        public static IExchangeManageStore FromIMsgStore(IMsgStore store) => new IExchangeManageStore { W = store.W };

        /// <summary>
        /// The entry id of the mailbox of the address-book user with the given distinguished names
        /// (PR_EMAIL_ADDRESS and PR_EMS_AB_HOME_MDB).
        /// </summary>
        public Error CreateStoreEntryID(string store_dn, string mailbox_dn, FLAGS flags, ref ENTRYID entry_id)
        {
            lock (World.Sync)
            {
                Node user = W.AddressBook.Contents.Find(u => World.Same(u.Text(Tags.PR_EMAIL_ADDRESS), mailbox_dn) && World.Same(u.Text(Tags.PR_EMS_AB_HOME_MDB), store_dn));
                Node store = user == null ? null : W.StoreOf(user);
                return store == null ? Error.NOT_FOUND : Ok(entry_id = ENTRYID.Create(store.Id));
            }
        }
    }

    public class MAPIINIT
    {
        public enum FLAGS { NONE }

        public FLAGS Flag;
    }

    public static class MAPI
    {
        public enum TYPE { }

        [Flags]
        public enum FLAGS { MAPI_EXTENDED = 1, LOGON_UI = 2 }

        public static Error Initialize(MAPIINIT init) => Error.SUCCESS;

        /// <summary>
        /// Loads the data file named by ZENTATOR_MAPI_DATA into a new world, which the Outlook
        /// stand-in then shows too.
        /// </summary>
        public static Error LogonEx(IntPtr ui_param, string profile, string password, FLAGS flags, ref IMAPISession session)
        {
            string path = Environment.GetEnvironmentVariable("ZENTATOR_MAPI_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Error.LOGON_FAILED;
            World world = World.Load(path);
            lock (World.Sync)
                World.Current = world;
            return IUnknown.Ok(session = new IMAPISession { W = world });
        }

        /// <summary>The world stays readable after the last session.</summary>
        public static void Uninitialize() { }
    }
}
