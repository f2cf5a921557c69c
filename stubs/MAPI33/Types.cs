// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects: tags, property types, error
// codes, entry ids and the small records the calls take. Tag, type and error numbers are the
// standard MAPI ones, because the callers also write tags as numbers (OOMContactData, OOMCalendar).
// The tag names also name the properties in the data file (see World.cs).
using System;
using MAPI33.MapiTypes;

namespace MAPI33
{
    public enum Tags : uint
    {
        PR_NULL = 0x00000001, PT_UNICODE = 0x0000001F,
        PR_MESSAGE_CLASS = 0x001A001E, PR_SUBJECT = 0x0037001E, PR_BODY = 0x1000001E,
        PR_HASATTACH = 0x0E1B000B, PR_ACCESS = 0x0FF40003, PR_STORE_ENTRYID = 0x0FFB0102,
        PR_OBJECT_TYPE = 0x0FFE0003, PR_ENTRYID = 0x0FFF0102,
        PR_DISPLAY_NAME = 0x3001001E, PR_EMAIL_ADDRESS = 0x3003001E, PR_MDB_PROVIDER = 0x34140102,
        PR_IPM_SUBTREE_ENTRYID = 0x35E00102, PR_CONTAINER_CLASS = 0x3613001E, PR_IPM_APPOINTMENT_ENTRYID = 0x36D00102,
        PR_DISPLAY_TYPE = 0x39000003, PR_SMTP_ADDRESS = 0x39FE001E, PR_SMTP_ADDRESS_W = 0x39FE001F,
        PR_ACCOUNT = 0x3A00001E, PR_GIVEN_NAME = 0x3A06001E, PR_BUSINESS_TELEPHONE_NUMBER = 0x3A08001E,
        PR_HOME_TELEPHONE_NUMBER = 0x3A09001E, PR_SURNAME = 0x3A11001E, PR_COMPANY_NAME = 0x3A16001E,
        PR_PRIMARY_TELEPHONE_NUMBER = 0x3A1A001E, PR_BUSINESS2_TELEPHONE_NUMBER = 0x3A1B001E,
        PR_MOBILE_TELEPHONE_NUMBER = 0x3A1C001E, PR_OTHER_TELEPHONE_NUMBER = 0x3A1F001E,
        PR_HOME2_TELEPHONE_NUMBER = 0x3A2F001E, PR_NICKNAME = 0x3A4F001E,
        PR_FREE_BUSY_FOR_LOCAL_SITE_ENTRYID = 0x66220102, PR_LONGTERM_ENTRYID_FROM_TABLE = 0x66700102,
        PR_FREEBUSY_EMAIL_ADDRESS = 0x6849001E, PR_FREEBUSY_TENTATIVE_MONTHS = 0x68511003,
        PR_FREEBUSY_TENTATIVE_EVENTS = 0x68521102, PR_FREEBUSY_BUSY_MONTHS = 0x68531003,
        PR_FREEBUSY_BUSY_EVENTS = 0x68541102, PR_FREEBUSY_OOF_MONTHS = 0x68551003, PR_FREEBUSY_OOF_EVENTS = 0x68561102,
        PR_EXCEPTION_STARTTIME = 0x7FFB0040, PR_EXCEPTION_ENDTIME = 0x7FFC0040,
        PR_EMS_AB_HOME_MDB = 0x8006001E
    }

    public enum TagTypes
    {
        PT_I2 = 0x0002, PT_LONG = 0x0003, PT_ERROR = 0x000A, PT_BOOLEAN = 0x000B, PT_STRING8 = 0x001E,
        PT_UNICODE = 0x001F, Unicode = 0x001F, PT_SYSTIME = 0x0040, PT_BINARY = 0x0102, PT_MV_I2 = 0x1002,
        PT_MV_LONG = 0x1003, PT_MV_STRING8 = 0x101E, PT_MV_UNICODE = 0x101F, PT_MV_BINARY = 0x1102
    }

    public enum Error
    {
        SUCCESS = 0, NOERROR = 0, NoError = 0, ErrorsReturned = 0x00040380, NOT_FOUND = unchecked((int)0x8004010F),
        AMBIGUOUS_RECIP = unchecked((int)0x80040700), LOGON_FAILED = unchecked((int)0x80040111)
    }

    /// <summary>
    /// An entry id is its bytes; ToString gives them as hex, the key of the world's registry.
    /// </summary>
    public class ENTRYID
    {
        internal readonly byte[] Bytes;
        private ENTRYID(byte[] bytes) { Bytes = bytes; }
        public static ENTRYID Create(byte[] bytes) => new ENTRYID(bytes);
        public static ENTRYID Create(string hex) => new ENTRYID(FromHex(hex));

        /// <summary>value is a MapiBinary.</summary>
        public static ENTRYID Create(Value value) => new ENTRYID(((MapiBinary)value).Value);
        public override string ToString() => ToHex(Bytes);
        internal static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        internal static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }
    }

    public class ADRENTRY
    {
        public Value[] PropVals;
        public ADRENTRY(int prop_count) { PropVals = new Value[prop_count]; }
    }

    public abstract class MAPINAMEID
    {
        internal readonly Guid PropSet;
        protected MAPINAMEID(Guid prop_set) { PropSet = prop_set; }

        /// <summary>The name's key in the world's name map: set and number or string.</summary>
        internal abstract string Key { get; }
    }

    public class MAPINAMEIDInt : MAPINAMEID
    {
        internal readonly int ID;
        public MAPINAMEIDInt(Guid prop_set, int id) : base(prop_set) { ID = id; }
        public MAPINAMEIDInt(Guid prop_set, int id, TagTypes type) : this(prop_set, id) { }
        internal override string Key => PropSet.ToString("D").ToUpperInvariant() + "/" + ID;
    }

    public class MAPINAMEIDString : MAPINAMEID
    {
        internal readonly string Name;
        public MAPINAMEIDString(Guid prop_set, string name) : base(prop_set) { Name = name; }
        internal override string Key => PropSet.ToString("D").ToUpperInvariant() + "/" + Name;
    }

    public class SortOrder
    {
        public enum TYPE { Ascending, Descending }
        public Tags Tag;
        public TYPE Order;
    }

    public class SortOrderSet
    {
        public int Expanded;
        public int Categories;
        public SortOrder[] Segments;
        public SortOrderSet(int segment_count) { Segments = new SortOrder[segment_count]; }
    }

    public static class WellKnownValues
    {
        public enum PR_ACCESS { PR_ACCESS_READ = 0x00000002 }

        public static class PSGUID
        {
            // PSETID_Address, as the callers also write it (OutlookDispatcher).
            public static readonly Guid PSGUID_ADDRESS = new Guid("00062004-0000-0000-C000-000000000046");
        }
    }
}
