// Plain stand-in for MAPI33, Outlook's .NET MAPI wrapper (a host program; not served), written
// from the callers in 006_ZentaTorMessagingSystemCollabora: property values, each with the
// tag it was read for. A property that a row or GetProps lacks comes back as a MapiError.
using System;

namespace MAPI33.MapiTypes
{
    public abstract class Value
    {
        public Tags PropTag { get; }

        protected Value()
        {
        }

        protected Value(Tags tag)
        {
            PropTag = tag;
        }
    }

    public class MapiString : Value
    {
        public string Value { get; }

        public MapiString(Tags tag, string value)
            : base(tag)
        {
            Value = value;
        }
    }

    public class MapiUnicode : Value
    {
        public string Value { get; }

        public MapiUnicode(string value)
        {
            Value = value;
        }
    }

    public class MapiBinary : Value
    {
        public byte[] Value { get; }

        public MapiBinary(Tags tag, byte[] value)
            : base(tag)
        {
            Value = value;
        }

        /// <summary>
        /// The bytes as hex, as an entry id's ToString gives them.
        /// </summary>
        public override string ToString()
        {
            return ENTRYID.ToHex(Value);
        }
    }

    public class MapiInt32 : Value
    {
        public int Value { get; }
    }

    public class MapiBoolean : Value
    {
        public bool Value { get; }

        public MapiBoolean(Tags tag, bool value)
            : base(tag)
        {
            Value = value;
        }
    }

    public class MapiSysTime : Value
    {
        public DateTime Value { get; set; }

        public MapiSysTime(Tags tag, DateTime value)
            : base(tag)
        {
            Value = value;
        }
    }

    public class MapiUnicodeArray : Value
    {
        public string[] Value { get; }
    }

    public class MapiInt32Array : Value
    {
        public int[] Value { get; }
    }

    public class MapiInt16Array : Value
    {
        public short[] Value { get; }
    }

    public class MapiBinaryArray : Value
    {
        public byte[][] Value { get; }
    }

    public class MapiError : Value
    {
    }
}
