// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects: the in-memory world behind it.
//
// MAPI.LogonEx loads the XML data file named by the environment variable ZENTATOR_MAPI_DATA
// (MapiData.xml beside this file is a sample) into a new world, which becomes the current one
// that the Outlook stand-in also shows. The file holds:
//   <Mapi User="account">            the profile's user (an address-book entry's PR_ACCOUNT)
//     <Names><Name Alias="A" Set="guid" Id="0x8205" (or Name="Keywords") Type="PT_LONG"/></Names>
//     <AddressBook> <MailUser .../> <DistList .../> </AddressBook>      the global address list
//     <Store Owner="account" ...> <Folder Role="IPM|FreeBusy" ...> <Folder/> <Message ...>
//       <Attachment .../> </Message> </Folder> </Store>
// Every other attribute is a property: a Tags name or a Names alias, its text by type (numbers in
// decimal or 0x hex, booleans true/false, times ISO 8601 where Z marks UTC, binaries in hex;
// multi-valued: strings split by ';', numbers and binaries by spaces).
// A store with an Owner is that user's mailbox, which the profile lists only for its own user;
// the others are reached through CreateStoreEntryID. Each store has a root folder (receive folder
// of "IPC") holding the top folders. Entry ids, store ids, PR_HASATTACH, PR_ACCESS (default all
// rights) and the stores' and root's folder pointers (IPM subtree, free/busy folder by Role,
// calendar by container class IPF.Appointment) are worked out, not written. Named properties get
// ids from 0x8000 up in the order they are first met; any name asked for gets one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MAPI33.MapiTypes;

namespace MAPI33
{
    internal enum Kind { Store, Folder, Message, Attachment, AddressBook, Recipient }

    internal class Node
    {
        internal struct Prop { public int Type; public object Data; }

        internal readonly World World;
        internal readonly Kind Kind;
        internal readonly Node Store;
        internal Node Parent;
        internal string Id, Role, Owner;
        internal readonly Dictionary<int, Prop> Props = new Dictionary<int, Prop>();
        internal readonly List<Node> Folders = new List<Node>(), Contents = new List<Node>(), Attachments = new List<Node>();
        internal Node(World world, Kind kind, Node parent, Node store) { World = world; Kind = kind; Parent = parent; Store = store; }

        /// <summary>This folder and all below it.</summary>
        internal IEnumerable<Node> Tree() => new[] { this }.Concat(Folders.SelectMany(f => f.Tree()));
        internal string Text(Tags tag) => Raw(tag) as string;
        internal object Raw(Tags tag) => Find((int)((uint)tag >> 16), out Prop p) ? p.Data : null;

        /// <summary>
        /// The property as a new value of its own type; strings come in the kind asked for.
        /// </summary>
        internal Value Get(Tags tag)
        {
            if (!Find((int)((uint)tag >> 16), out Prop p))
                return new MapiError(tag);
            int asked = (int)((uint)tag & 0xFFFF);
            bool text = (p.Type == (int)TagTypes.PT_STRING8 || p.Type == (int)TagTypes.PT_UNICODE) && (asked == (int)TagTypes.PT_STRING8 || asked == (int)TagTypes.PT_UNICODE);
            Tags t = (Tags)(((uint)tag & 0xFFFF0000) | (uint)(text ? asked : p.Type));
            switch (text ? asked : p.Type)
            {
                case (int)TagTypes.PT_STRING8: return new MapiString(t, (string)p.Data);
                case (int)TagTypes.PT_UNICODE: return new MapiUnicode(t, (string)p.Data);
                case (int)TagTypes.PT_LONG: return new MapiInt32(t, (int)p.Data);
                case (int)TagTypes.PT_BOOLEAN: return new MapiBoolean(t, (bool)p.Data);
                case (int)TagTypes.PT_SYSTIME: return new MapiSysTime(t, (DateTime)p.Data);
                case (int)TagTypes.PT_BINARY: return new MapiBinary(t, (byte[])p.Data);
                case (int)TagTypes.PT_MV_I2: return new MapiInt16Array(t, (short[])p.Data);
                case (int)TagTypes.PT_MV_LONG: return new MapiInt32Array(t, (int[])p.Data);
                case (int)TagTypes.PT_MV_BINARY: return new MapiBinaryArray(t, (byte[][])p.Data);
                default: return new MapiUnicodeArray(t, (string[])p.Data);
            }
        }

        /// <summary>Every property, the entry id among them.</summary>
        internal Value[] All() => Props.Select(p => Get((Tags)((uint)p.Key << 16 | (uint)p.Value.Type))).Concat(new[] { Get(Tags.PR_ENTRYID) }).ToArray();

        private bool Find(int id, out Prop p)
        {
            if (Props.TryGetValue(id, out p))
                return true;
            Node root = Kind == Kind.Store ? Folders[0] : null;
            switch (id)
            {
                case 0x0FFF: p = Binary(this); break;
                case 0x0FFB: p = Binary(Kind == Kind.Folder || Kind == Kind.Message ? Store : null); break;
                case 0x0E1B: p = Kind == Kind.Message ? new Prop { Type = (int)TagTypes.PT_BOOLEAN, Data = Attachments.Count > 0 } : p; break;
                case 0x0FF4: p = Kind == Kind.Folder ? new Prop { Type = (int)TagTypes.PT_LONG, Data = 0x3F } : p; break;
                case 0x35E0: p = Binary(root == null ? null : root.Tree().FirstOrDefault(f => f.Role == "IPM")); break;
                case 0x6622: p = Binary(root == null ? null : root.Tree().FirstOrDefault(f => f.Role == "FreeBusy")); break;
                case 0x36D0:
                    p = Binary(Role != "Root" ? null : Tree().FirstOrDefault(f => f.Text(Tags.PR_CONTAINER_CLASS) == "IPF.Appointment"));
                    break;
            }
            return p.Data != null;
        }

        private static Prop Binary(Node n) => new Prop { Type = (int)TagTypes.PT_BINARY, Data = n == null || n.Id == null ? null : ENTRYID.FromHex(n.Id) };

        /// <summary>Sort and compare order: strings without regard to case, binaries byte by byte; missing first.</summary>
        internal static int Order(object a, object b)
        {
            if (a == null || b == null)
                return a == null ? (b == null ? 0 : -1) : 1;
            if (a is string)
                return string.Compare((string)a, b as string, StringComparison.OrdinalIgnoreCase);
            byte[] x = a as byte[], y = b as byte[];
            if (x != null && y != null)
            {
                for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                    if (x[i] != y[i])
                        return x[i] - y[i];
                return x.Length - y.Length;
            }
            return a is IComparable && a.GetType() == b.GetType() ? ((IComparable)a).CompareTo(b) : 0;
        }
    }

    internal class World
    {
        internal static readonly object Sync = new object();
        internal static World Current;

        internal readonly Dictionary<string, Node> Entries = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<Node> Stores = new List<Node>();
        internal Node AddressBook;
        internal string User;
        private readonly Dictionary<string, int> _NameIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Node.Prop> _Aliases = new Dictionary<string, Node.Prop>();
        private int _Count;

        internal int NameId(string key)
        {
            if (!_NameIds.TryGetValue(key, out int id))
                _NameIds[key] = id = 0x8000 + _NameIds.Count;
            return id;
        }

        /// <summary>A new node; all but attachments get an entry id unless it is kept for later.</summary>
        internal Node New(Kind kind, Node parent, Node store, bool register = true)
        {
            Node n = new Node(this, kind, parent, store);
            if (register && kind != Kind.Attachment)
                Register(n);
            return n;
        }

        internal void Register(Node n)
        {
            int c = ++_Count;
            n.Id = ENTRYID.ToHex(new byte[] { 0, 0, 0, 0, (byte)n.Kind, (byte)(c >> 16), (byte)(c >> 8), (byte)c });
            Entries[n.Id] = n;
        }

        internal void Forget(Node n)
        {
            Entries.Remove(n.Id);
            foreach (Node child in n.Folders.Concat(n.Contents))
                Forget(child);
        }

        internal Node Find(ENTRYID id) => id != null && Entries.TryGetValue(id.ToString(), out Node n) ? n : null;

        internal Error Open(ENTRYID id, ref IUnknown unknown)
        {
            lock (Sync)
            {
                Node n = Find(id);
                if (n == null)
                    return Error.NOT_FOUND;
                unknown = Wrap(n);
                return Error.SUCCESS;
            }
        }

        internal static IUnknown Wrap(Node n)
        {
            IUnknown u = n.Kind == Kind.Store ? new IMsgStore() : n.Kind == Kind.Folder ? new IMAPIFolder()
                : n.Kind == Kind.Message ? new IMessage() : n.Kind == Kind.AddressBook ? new IABContainer() : new IMAPIProp();
            u.N = n;
            u.W = n.World;
            return u;
        }

        internal IEnumerable<Node> ProfileStores => Stores.Where(s => s.Owner == null || Same(s.Owner, User));

        /// <summary>The mailbox of an address-book user, or null.</summary>
        internal Node StoreOf(Node user) => Stores.FirstOrDefault(s => s.Owner != null && Same(s.Owner, user.Text(Tags.PR_ACCOUNT)));

        /// <summary>
        /// An address-book entry whose display name, account or SMTP address is the name; else
        /// the one entry where one of those or a first or last name begins with it.
        /// </summary>
        internal Node Resolve(string name, out Error error)
        {
            Tags[] keys = { Tags.PR_DISPLAY_NAME, Tags.PR_ACCOUNT, Tags.PR_SMTP_ADDRESS, Tags.PR_GIVEN_NAME, Tags.PR_SURNAME };
            List<Node> found = string.IsNullOrEmpty(name) ? new List<Node>()
                : AddressBook.Contents.Where(r => keys.Take(3).Any(k => Same(r.Text(k), name))).ToList();
            if (found.Count == 0 && !string.IsNullOrEmpty(name))
                found = AddressBook.Contents.Where(r => keys.Any(k => (r.Text(k) ?? "").StartsWith(name, StringComparison.OrdinalIgnoreCase))).ToList();
            error = found.Count == 1 ? Error.SUCCESS : found.Count == 0 ? Error.NOT_FOUND : Error.AMBIGUOUS_RECIP;
            return found.Count == 1 ? found[0] : null;
        }

        internal static bool Same(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static World Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            World w = new World { User = (string)root.Attribute("User") };
            foreach (XElement n in root.Elements("Names").Elements("Name"))
            {
                string key = Guid.Parse((string)n.Attribute("Set")).ToString("D").ToUpperInvariant() + "/"
                    + ((string)n.Attribute("Name") ?? Number((string)n.Attribute("Id")).ToString());
                w._Aliases[(string)n.Attribute("Alias")] = new Node.Prop { Type = (int)Enum.Parse(typeof(TagTypes), (string)n.Attribute("Type")), Data = w.NameId(key) };
            }
            XElement book = root.Element("AddressBook") ?? new XElement("AddressBook");
            w.AddressBook = w.Fill(w.New(Kind.AddressBook, null, null), book);
            foreach (XElement e in book.Elements())
                w.AddressBook.Contents.Add(w.Fill(w.New(Kind.Recipient, w.AddressBook, null), e));
            foreach (XElement e in root.Elements("Store"))
            {
                Node store = w.Fill(w.New(Kind.Store, null, null), e), top = w.New(Kind.Folder, store, store);
                store.Owner = (string)e.Attribute("Owner");
                top.Role = "Root";
                top.Props[0x3001] = new Node.Prop { Type = (int)TagTypes.PT_STRING8, Data = "" };
                store.Folders.Add(top);
                w.LoadFolders(e, top);
                w.Stores.Add(store);
            }
            return w;
        }

        private void LoadFolders(XElement e, Node parent)
        {
            foreach (XElement f in e.Elements("Folder"))
            {
                Node folder = Fill(New(Kind.Folder, parent, parent.Store), f);
                folder.Role = (string)f.Attribute("Role");
                parent.Folders.Add(folder);
                LoadFolders(f, folder);
                foreach (XElement m in f.Elements("Message"))
                {
                    Node message = Fill(New(Kind.Message, folder, folder.Store), m);
                    folder.Contents.Add(message);
                    foreach (XElement a in m.Elements("Attachment"))
                        message.Attachments.Add(Fill(New(Kind.Attachment, message, folder.Store), a));
                }
            }
        }

        private Node Fill(Node n, XElement e)
        {
            foreach (XAttribute a in e.Attributes().Where(a => a.Name != "Role" && a.Name != "Owner"))
            {
                Node.Prop tag = Property(a.Name.LocalName);
                n.Props[(int)tag.Data] = new Node.Prop { Type = tag.Type, Data = Parse(tag.Type, a.Value) };
            }
            return n;
        }

        /// <summary>A property name of the data file as its id (in Data) and type.</summary>
        internal Node.Prop Property(string name)
        {
            if (_Aliases.TryGetValue(name, out Node.Prop alias))
                return alias;
            if (!Enum.TryParse(name, out Tags tag))
                throw new InvalidDataException("Unknown property " + name + " in the MAPI data file");
            return new Node.Prop { Type = (int)((uint)tag & 0xFFFF), Data = (int)((uint)tag >> 16) };
        }

        internal static object Parse(int type, string s)
        {
            string[] items = s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            switch (type)
            {
                case (int)TagTypes.PT_LONG: return Number(s.Trim());
                case (int)TagTypes.PT_BOOLEAN: return s.Trim() == "1" || bool.Parse(s.Trim());
                case (int)TagTypes.PT_SYSTIME: return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case (int)TagTypes.PT_BINARY: return ENTRYID.FromHex(string.Concat(items));
                case (int)TagTypes.PT_MV_I2: return items.Select(i => (short)Number(i)).ToArray();
                case (int)TagTypes.PT_MV_LONG: return items.Select(Number).ToArray();
                case (int)TagTypes.PT_MV_BINARY: return items.Select(ENTRYID.FromHex).ToArray();
                case (int)TagTypes.PT_MV_STRING8:
                case (int)TagTypes.PT_MV_UNICODE: return s.Split(';').Select(i => i.Trim()).ToArray();
                default: return s;
            }
        }

        private static int Number(string s) => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s, CultureInfo.InvariantCulture);
    }
}
