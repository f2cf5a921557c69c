// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in 006_ZentaTorMessagingSystemCollabora: tags, property types, error
// codes, entry ids and the small records the calls take. Tag, type and error numbers are the
// standard MAPI ones, because the callers also write tags as numbers (OOMContactData, OOMCalendar).
using System;
using System.Text;
using MAPI33.MapiTypes;

namespace MAPI33
{
    public enum Tags : uint
    {
        PR_NULL = 0x00000001,
        PT_UNICODE = 0x0000001F,
        PR_ACCESS = 0x0FF40003,
        PR_STORE_ENTRYID = 0x0FFB0102,
        PR_ENTRYID = 0x0FFF0102,
        PR_DISPLAY_NAME = 0x3001001E,
        PR_CONTAINER_CLASS = 0x3613001E,
        PR_SMTP_ADDRESS = 0x39FE001E,
        PR_SMTP_ADDRESS_W = 0x39FE001F,
        PR_GIVEN_NAME = 0x3A06001E,
        PR_BUSINESS_TELEPHONE_NUMBER = 0x3A08001E,
        PR_SURNAME = 0x3A11001E,
        PR_COMPANY_NAME = 0x3A16001E,
        PR_MOBILE_TELEPHONE_NUMBER = 0x3A1C001E
    }

    public enum TagTypes
    {
        PT_LONG = 0x0003,
        PT_BOOLEAN = 0x000B,
        PT_UNICODE = 0x001F,
        Unicode = 0x001F,
        PT_SYSTIME = 0x0040,
        PT_BINARY = 0x0102,
        PT_MV_UNICODE = 0x101F
    }

    public enum Error
    {
        SUCCESS = 0,
        NOERROR = 0,
        NoError = 0,
        ErrorsReturned = 0x00040380
    }

    /// <summary>
    /// An entry id is its bytes; ToString gives them as hex, the key of the world's registry.
    /// </summary>
    public class ENTRYID
    {
        private readonly byte[] _Bytes;

        private ENTRYID(byte[] bytes)
        {
            _Bytes = bytes;
        }

        public static ENTRYID Create(byte[] bytes)
        {
            return new ENTRYID(bytes);
        }

        public static ENTRYID Create(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return new ENTRYID(bytes);
        }

        /// <summary>
        /// value is a MapiBinary.
        /// </summary>
        public static ENTRYID Create(Value value)
        {
            return new ENTRYID(((MapiBinary)value).Value);
        }

        public override string ToString()
        {
            return ToHex(_Bytes);
        }

        internal static string ToHex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("X2"));
            return hex.ToString();
        }
    }

    public class ADRENTRY
    {
        public Value[] PropVals;

        public ADRENTRY(int prop_count)
        {
            PropVals = new Value[prop_count];
        }
    }

    public abstract class MAPINAMEID
    {
        internal readonly Guid PropSet;

        protected MAPINAMEID(Guid prop_set)
        {
            PropSet = prop_set;
        }
    }

    public class MAPINAMEIDInt : MAPINAMEID
    {
        internal readonly int ID;

        public MAPINAMEIDInt(Guid prop_set, int id)
            : base(prop_set)
        {
            ID = id;
        }

        public MAPINAMEIDInt(Guid prop_set, int id, TagTypes type)
            : this(prop_set, id)
        {
        }
    }

    public class MAPINAMEIDString : MAPINAMEID
    {
        internal readonly string Name;

        public MAPINAMEIDString(Guid prop_set, string name)
            : base(prop_set)
        {
            Name = name;
        }
    }

    public class SortOrder
    {
        public enum TYPE
        {
            Ascending,
            Descending
        }

        public Tags Tag;
        public TYPE Order;
    }

    public class SortOrderSet
    {
        public int Expanded;
        public int Categories;
        public SortOrder[] Segments;

        public SortOrderSet(int segment_count)
        {
            Segments = new SortOrder[segment_count];
        }
    }

    public static class WellKnownValues
    {
        public enum PR_ACCESS
        {
            PR_ACCESS_READ = 0x00000002
        }

        public static class PSGUID
        {
            // PSETID_Address, as the callers also write it (OutlookDispatcher).
            public static readonly Guid PSGUID_ADDRESS = new Guid("00062004-0000-0000-C000-000000000046");
        }
    }
}
