// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in 006_ZentaTorMessagingSystemCollabora: the restrictions that tables
// evaluate against every property of a row.
using System;
using MAPI33.MapiTypes;

namespace MAPI33.MapiRestrictions
{
    public abstract class Restriction
    {
    }

    public class And : Restriction
    {
        internal readonly Restriction[] Restrictions;

        public And(Restriction[] restrictions)
        {
            Restrictions = restrictions;
        }
    }

    public class Or : Restriction
    {
        internal readonly Restriction[] Restrictions;

        public Or(Restriction[] restrictions)
        {
            Restrictions = restrictions;
        }
    }

    public class Content : Restriction
    {
        [Flags]
        public enum TYPES
        {
            SubString = 0x00000001,
            SUBSTRING = 0x00000001,
            IgnoreCase = 0x00010000
        }

        internal readonly TYPES Fuzzy;
        internal readonly Tags Tag;
        internal readonly Value Value;

        public Content(TYPES fuzzy, Tags tag, Value value)
        {
            Fuzzy = fuzzy;
            Tag = tag;
            Value = value;
        }
    }

    public class Compare : Restriction
    {
        public enum TYPES
        {
            LE,
            GT,
            EQ
        }

        internal readonly Tags Tag;
        internal readonly TYPES Relation;
        internal readonly Value Value;

        public Compare(Tags tag, TYPES relation, Value value)
        {
            Tag = tag;
            Relation = relation;
            Value = value;
        }
    }
}
