// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects: the restrictions that tables
// evaluate against every property of a row, not only its columns. A missing property matches
// nothing; strings compare without regard to case, except where Content asks for it.
using System;
using MAPI33.MapiTypes;

namespace MAPI33.MapiRestrictions
{
    public abstract class Restriction
    {
        internal abstract bool Matches(Node row);
    }

    public class And : Restriction
    {
        internal readonly Restriction[] Restrictions;
        public And(Restriction[] restrictions) { Restrictions = restrictions; }
        internal override bool Matches(Node row) => Array.TrueForAll(Restrictions, r => r.Matches(row));
    }

    public class Or : Restriction
    {
        internal readonly Restriction[] Restrictions;
        public Or(Restriction[] restrictions) { Restrictions = restrictions; }
        internal override bool Matches(Node row) => Array.Exists(Restrictions, r => r.Matches(row));
    }

    public class Content : Restriction
    {
        /// <summary>Without SubString the whole text must match.</summary>
        [Flags]
        public enum TYPES { SubString = 0x00000001, SUBSTRING = 0x00000001, IgnoreCase = 0x00010000 }

        internal readonly TYPES Fuzzy;
        internal readonly Tags Tag;
        internal readonly Value Value;

        public Content(TYPES fuzzy, Tags tag, Value value) { Fuzzy = fuzzy; Tag = tag; Value = value; }

        internal override bool Matches(Node row)
        {
            string text = row.Raw(Tag) as string, sought = Value.Raw as string;
            if (text == null || sought == null)
                return false;
            StringComparison how = (Fuzzy & TYPES.IgnoreCase) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return (Fuzzy & TYPES.SubString) != 0 ? text.IndexOf(sought, how) >= 0 : string.Equals(text, sought, how);
        }
    }

    public class Compare : Restriction
    {
        public enum TYPES { LE, GT, EQ }

        internal readonly Tags Tag;
        internal readonly TYPES Relation;
        internal readonly Value Value;

        public Compare(Tags tag, TYPES relation, Value value) { Tag = tag; Relation = relation; Value = value; }

        internal override bool Matches(Node row)
        {
            object own = row.Raw(Tag), other = Value.Raw;
            if (own == null || other == null || own.GetType() != other.GetType())
                return false;
            int order = Node.Order(own, other);
            return Relation == TYPES.LE ? order <= 0 : Relation == TYPES.GT ? order > 0 : order == 0;
        }
    }
}
