// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects: property values, each with the
// tag it was read for. A property that a row or GetProps lacks comes back as a MapiError, whose
// text is "NOTFOUND" (OOMContactData reads it so). Every read makes new values, so a caller that
// changes one (OutlookDispatcher sets MapiSysTime.Value) does not change the data.
using System;

namespace MAPI33.MapiTypes
{
    public abstract class Value
    {
        public Tags PropTag { get; }
        protected Value() { }
        protected Value(Tags tag) { PropTag = tag; }

        /// <summary>The plain value (string, int, bool, DateTime, byte[] or an array) or null.</summary>
        internal abstract object Raw { get; }

        public override string ToString() => Convert.ToString(Raw);
    }

    public class MapiString : Value
    {
        public string Value { get; }
        public MapiString(Tags tag, string value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiUnicode : Value
    {
        public string Value { get; }
        public MapiUnicode(string value) { Value = value; }
        internal MapiUnicode(Tags tag, string value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiBinary : Value
    {
        public byte[] Value { get; }
        public MapiBinary(Tags tag, byte[] value) : base(tag) { Value = value; }
        internal override object Raw => Value;

        /// <summary>The bytes as hex, as an entry id's ToString gives them.</summary>
        public override string ToString() => ENTRYID.ToHex(Value);
    }

    public class MapiInt32 : Value
    {
        public int Value { get; }
        public MapiInt32(Tags tag, int value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiBoolean : Value
    {
        public bool Value { get; }
        public MapiBoolean(Tags tag, bool value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiSysTime : Value
    {
        public DateTime Value { get; set; }
        public MapiSysTime(Tags tag, DateTime value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiUnicodeArray : Value
    {
        public string[] Value { get; }
        public MapiUnicodeArray(Tags tag, string[] value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiInt32Array : Value
    {
        public int[] Value { get; }
        public MapiInt32Array(Tags tag, int[] value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiInt16Array : Value
    {
        public short[] Value { get; }
        public MapiInt16Array(Tags tag, short[] value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiBinaryArray : Value
    {
        public byte[][] Value { get; }
        public MapiBinaryArray(Tags tag, byte[][] value) : base(tag) { Value = value; }
        internal override object Raw => Value;
    }

    public class MapiError : Value
    {
        public MapiError(Tags tag) : base((Tags)(((uint)tag & 0xFFFF0000) | (uint)TagTypes.PT_ERROR)) { }
        internal override object Raw => null;
        public override string ToString() => "NOTFOUND";
    }
}
