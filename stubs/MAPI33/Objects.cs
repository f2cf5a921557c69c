// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in 006_ZentaTorMessagingSystemCollabora.
//
// Design: one in-memory world of property bags (stores, folders, messages, address-book users)
// kept in a registry keyed by hex entry id (ENTRYID.ToString()), with tables over them (columns,
// restrictions, one sort key, a cursor). The callers cast between these names, so they form one
// class chain: Unknown <- IUnknown <- MAPIProp <- IMAPIProp <- { MAPIContainer <- IMAPIContainer
// <- { IMAPIFolder, IABContainer }, Message <- IMessage, MsgStore <- IMsgStore }; each X holds
// its FLAGS and IX the calls made through it. Dispose is a no-op: the callers use objects after
// disposing the IUnknown they came from. Until the world is written, its calls throw
// NotImplementedException.
using System;
using System.Runtime.InteropServices;
using MAPI33.MapiRestrictions;
using MAPI33.MapiTypes;

namespace __MAPI33__INTERNALS__
{
    public class Unknown : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace MAPI33
{
    public class IUnknown : __MAPI33__INTERNALS__.Unknown
    {
    }

    public class MAPIProp : IUnknown
    {
        public enum FLAGS
        {
            None,
            CREATE
        }

        /// <summary>
        /// flags is 0, IMAPIProp.FLAGS or MAPIProp.FLAGS, as the callers pass them.
        /// </summary>
        public Error GetProps(Tags[] tags, object flags, out Value[] values)
        {
            throw new NotImplementedException();
        }

        public Error GetIDsFromNames(MAPINAMEID[] names, FLAGS flags, ref Tags[] tags)
        {
            throw new NotImplementedException();
        }
    }

    public class IMAPIProp : MAPIProp
    {
        public new enum FLAGS
        {
            Unicode,
            PS_MAPI
        }

        public Error GetIDsFromNames(MAPINAMEID[] names, FLAGS flags, out Tags[] tags)
        {
            throw new NotImplementedException();
        }

        public static IMAPIProp FromIUnknown(IUnknown unknown)
        {
            return (IMAPIProp)unknown;
        }

        /// <summary>
        /// From the IUnknown pointer of an Outlook MAPIOBJECT.
        /// </summary>
        public static explicit operator IMAPIProp(IntPtr unknown)
        {
            return (IMAPIProp)Marshal.GetObjectForIUnknown(unknown);
        }
    }

    public class MAPIContainer : IMAPIProp
    {
        public new enum FLAGS
        {
            None,
            UNICODE,
            MODIFY
        }
    }

    public class IMAPIContainer : MAPIContainer
    {
        public Error GetContentsTable(MAPIContainer.FLAGS flags, out IMAPITable table)
        {
            throw new NotImplementedException();
        }

        public Error GetHierarchyTable(MAPIContainer.FLAGS flags, out IMAPITable table)
        {
            throw new NotImplementedException();
        }

        public Error OpenEntry(ENTRYID entry_id, Guid iid, MAPIContainer.FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown)
        {
            throw new NotImplementedException();
        }
    }

    public class IMAPIFolder : IMAPIContainer
    {
        // The IIDs are the standard MAPI interface ids.
        public static readonly Guid IID = new Guid("0002030C-0000-0000-C000-000000000046");

        public Error DeleteFolder(ENTRYID entry_id, IntPtr ui_param, object progress, int flags)
        {
            throw new NotImplementedException();
        }

        public Error DeleteMessages(ENTRYID[] entry_ids, IntPtr ui_param, object progress, int flags)
        {
            throw new NotImplementedException();
        }

        public static new IMAPIFolder FromIUnknown(IUnknown unknown)
        {
            return (IMAPIFolder)unknown;
        }

        /// <summary>
        /// From the IUnknown pointer of an Outlook MAPIFolder's MAPIOBJECT.
        /// </summary>
        public static explicit operator IMAPIFolder(IntPtr unknown)
        {
            return (IMAPIFolder)Marshal.GetObjectForIUnknown(unknown);
        }
    }

    public class IABContainer : IMAPIContainer
    {
        public static new IABContainer FromIUnknown(IUnknown unknown)
        {
            return (IABContainer)unknown;
        }
    }

    public class Message : IMAPIProp
    {
        public new enum FLAGS
        {
            None
        }
    }

    public class IMessage : Message
    {
        public static readonly Guid IID = new Guid("00020307-0000-0000-C000-000000000046");

        public Error GetAttachmentTable(Message.FLAGS flags, ref IMAPITable table)
        {
            throw new NotImplementedException();
        }

        public static new IMessage FromIUnknown(IUnknown unknown)
        {
            return (IMessage)unknown;
        }
    }

    public class MsgStore : IMAPIProp
    {
        public new enum FLAGS
        {
            None,
            MODIFY
        }

        public Error OpenEntry(ENTRYID entry_id, Guid iid, FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// message_class null asks for the default receive folder.
        /// </summary>
        public Error GetReceiveFolder(string message_class, FLAGS flags, ref ENTRYID entry_id, ref string explicit_class)
        {
            throw new NotImplementedException();
        }
    }

    public class IMsgStore : MsgStore
    {
        public static readonly Guid IID = new Guid("00020306-0000-0000-C000-000000000046");
    }

    public class MAPITable : IUnknown
    {
        public enum FLAGS
        {
            None
        }
    }

    /// <summary>
    /// Bookmark 0 is the beginning of the table and 1 the current row.
    /// </summary>
    public class IMAPITable : MAPITable
    {
        public Error SetColumns(Tags[] columns, FLAGS flags)
        {
            throw new NotImplementedException();
        }

        public Error QueryRows(int row_count, FLAGS flags, out Value[,] rows)
        {
            throw new NotImplementedException();
        }

        public Error Restrict(Restriction restriction, FLAGS flags)
        {
            throw new NotImplementedException();
        }

        public Error SortTable(SortOrderSet sort, FLAGS flags)
        {
            throw new NotImplementedException();
        }

        public Error GetRowCount(ref int row_count)
        {
            throw new NotImplementedException();
        }

        public Error SeekRow(uint bookmark, int row_count, ref int rows_sought)
        {
            throw new NotImplementedException();
        }

        public Error FindRow(Restriction restriction, uint bookmark, FLAGS flags)
        {
            throw new NotImplementedException();
        }
    }

    public class MAPISession : IUnknown
    {
        [Flags]
        public enum FLAGS
        {
            NONE = 0,
            MODIFY = 1,
            TEMPORARY = 2,
            NO_MAIL = 4,
            ONLINE = 8
        }
    }

    public class IMAPISession : MAPISession
    {
        public Error OpenAddressBook(IntPtr ui_param, Guid iid, FLAGS flags, out IAddrBook address_book)
        {
            throw new NotImplementedException();
        }

        public Error OpenEntry(ENTRYID entry_id, Guid iid, FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown)
        {
            throw new NotImplementedException();
        }

        public Error GetMsgStoresTable(FLAGS flags, out IMAPITable table)
        {
            throw new NotImplementedException();
        }

        public Error OpenMsgStore(IntPtr ui_param, ENTRYID entry_id, Guid iid, FLAGS flags, out IMsgStore store)
        {
            throw new NotImplementedException();
        }
    }

    public class AddrBook : IUnknown
    {
        public enum FLAGS
        {
            None,
            MODIFY
        }
    }

    public class IAddrBook : AddrBook
    {
        public Error GetDefaultDir(out ENTRYID entry_id)
        {
            throw new NotImplementedException();
        }

        public Error OpenEntry(ENTRYID entry_id, Guid iid, FLAGS flags, ref MAPI.TYPE type, ref IUnknown unknown)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resolves the display name in entries[0].PropVals and puts the user's properties
        /// (among them PR_ENTRYID) in its place.
        /// </summary>
        public Error ResolveName(IntPtr ui_param, FLAGS flags, string title, ref ADRENTRY[] entries)
        {
            throw new NotImplementedException();
        }
    }

    public class ExchangeManageStore : IUnknown
    {
        public enum FLAGS
        {
            UID_NOT_GUID
        }
    }

    public class IExchangeManageStore : ExchangeManageStore
    {
        public static IExchangeManageStore FromIMsgStore(IMsgStore store)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The entry id of the store that holds the mailbox with the given distinguished names.
        /// </summary>
        public Error CreateStoreEntryID(string store_dn, string mailbox_dn, FLAGS flags, ref ENTRYID entry_id)
        {
            throw new NotImplementedException();
        }
    }

    public class MAPIINIT
    {
        public enum FLAGS
        {
            NONE
        }

        public FLAGS Flag;
    }

    public static class MAPI
    {
        public enum TYPE
        {
        }

        [Flags]
        public enum FLAGS
        {
            MAPI_EXTENDED = 1,
            LOGON_UI = 2
        }

        public static Error Initialize(MAPIINIT init)
        {
            throw new NotImplementedException();
        }

        public static Error LogonEx(IntPtr ui_param, string profile, string password, FLAGS flags, ref IMAPISession session)
        {
            throw new NotImplementedException();
        }

        public static void Uninitialize()
        {
            throw new NotImplementedException();
        }
    }
}
