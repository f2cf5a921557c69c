// Stand-in for the Independentsoft.Sip library (not served by any registry): RFC 4566 session
// descriptions, parsed from and written to text (v=, o=, s=, c=, t=, m=, a=). Written from
// ZentaTorAPE's calls.
//
// SessionDescription.Parse(string) is lenient: it accepts CRLF or LF, skips malformed lines and
// keeps the lines it has no property for (i=, b=, r=, session-level a=, ...) so that ToString()
// writes them back in RFC 4566 order. A c= line after an m= line goes to that Media.Connection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Independentsoft.Sip.Sdp
{
    public class SessionDescription
    {
        private readonly List<Time> _Time = new List<Time>();
        private readonly List<Media> _Media = new List<Media>();
        private readonly List<string> _Extra = new List<string>();

        public int Version { get; set; }

        public Owner Owner { get; set; }

        public string Name { get; set; }

        /// <summary>The session-level c= line; null when absent.</summary>
        public Connection Connection { get; set; }

        public List<Time> Time
        {
            get { return _Time; }
        }

        public List<Media> Media
        {
            get { return _Media; }
        }

        public static SessionDescription Parse(string text)
        {
            SessionDescription sd = new SessionDescription();
            Media media = null;
            foreach (string raw in (text ?? string.Empty).Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length < 2 || line[1] != '=')
                {
                    continue;
                }
                char type = line[0];
                string value = line.Substring(2).Trim();
                if (type == 'm')
                {
                    media = Sdp.Media.Parse(value);
                    if (media != null)
                    {
                        sd._Media.Add(media);
                    }
                    continue;
                }
                if (media != null)
                {
                    if (type == 'c')
                    {
                        media.Connection = Connection.Parse(value);
                    }
                    else if (type == 'a')
                    {
                        media.Attributes.AddLine(value);
                    }
                    else
                    {
                        media.Extra.Add(line);
                    }
                    continue;
                }
                switch (type)
                {
                    case 'v':
                        int version;
                        sd.Version = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out version) ? version : 0;
                        break;
                    case 'o':
                        sd.Owner = Owner.Parse(value);
                        break;
                    case 's':
                        sd.Name = value;
                        break;
                    case 'c':
                        sd.Connection = Connection.Parse(value);
                        break;
                    case 't':
                        Time time = Sdp.Time.Parse(value);
                        if (time != null)
                        {
                            sd._Time.Add(time);
                        }
                        break;
                    default:
                        sd._Extra.Add(line);
                        break;
                }
            }
            return sd;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("v=").Append(Version.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            if (Owner != null)
            {
                sb.Append("o=").Append(Owner.ToString()).Append("\r\n");
            }
            sb.Append("s=").Append(string.IsNullOrEmpty(Name) ? "-" : Name).Append("\r\n");
            AppendExtra(sb, _Extra, "iuep");
            if (Connection != null)
            {
                sb.Append("c=").Append(Connection.ToString()).Append("\r\n");
            }
            AppendExtra(sb, _Extra, "b");
            if (_Time.Count == 0)
            {
                sb.Append("t=0 0\r\n");
            }
            foreach (Time time in _Time)
            {
                sb.Append("t=").Append(time.ToString()).Append("\r\n");
            }
            AppendExtra(sb, _Extra, null);
            foreach (Media media in _Media)
            {
                media.WriteTo(sb);
            }
            return sb.ToString();
        }

        /// <summary>Appends the kept lines whose type is in types; null means every other type.</summary>
        internal static void AppendExtra(StringBuilder sb, List<string> extra, string types)
        {
            foreach (string line in extra)
            {
                bool listed = "iuepb".IndexOf(line[0]) >= 0;
                if (types == null ? !listed : types.IndexOf(line[0]) >= 0)
                {
                    sb.Append(line).Append("\r\n");
                }
            }
        }

        internal static string AddressType(string parsed, string address)
        {
            if (!string.IsNullOrEmpty(parsed))
            {
                return parsed;
            }
            return address != null && address.IndexOf(':') >= 0 ? "IP6" : "IP4";
        }
    }

    public class Owner
    {
        internal string NetworkType = "IN";
        internal string AddrType;

        public string Username { get; set; }

        public long SessionID { get; set; }

        public long Version { get; set; }

        public string Address { get; set; }

        internal static Owner Parse(string value)
        {
            string[] parts = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Owner owner = new Owner();
            if (parts.Length < 6)
            {
                owner.Username = parts.Length > 0 ? parts[0] : null;
                return owner;
            }
            long number;
            owner.Username = parts[0];
            owner.SessionID = long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
            owner.Version = long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
            owner.NetworkType = parts[3];
            owner.AddrType = parts[4];
            owner.Address = parts[5];
            return owner;
        }

        public override string ToString()
        {
            return (string.IsNullOrEmpty(Username) ? "-" : Username) + " "
                + SessionID.ToString(CultureInfo.InvariantCulture) + " "
                + Version.ToString(CultureInfo.InvariantCulture) + " "
                + NetworkType + " " + SessionDescription.AddressType(AddrType, Address) + " " + Address;
        }
    }

    public class Connection
    {
        internal string NetworkType = "IN";
        internal string AddrType;

        /// <summary>The connection address (a multicast "/ttl" suffix is kept).</summary>
        public string Address { get; set; }

        internal static Connection Parse(string value)
        {
            string[] parts = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Connection connection = new Connection();
            if (parts.Length >= 3)
            {
                connection.NetworkType = parts[0];
                connection.AddrType = parts[1];
                connection.Address = parts[2];
            }
            else if (parts.Length > 0)
            {
                connection.Address = parts[parts.Length - 1];
            }
            return connection;
        }

        public override string ToString()
        {
            return NetworkType + " " + SessionDescription.AddressType(AddrType, Address) + " " + Address;
        }
    }

    public class Time
    {
        private readonly long _Start;
        private readonly long _Stop;

        public Time(long start, long stop)
        {
            _Start = start;
            _Stop = stop;
        }

        internal static Time Parse(string value)
        {
            string[] parts = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            long start;
            long stop;
            if (parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out start)
                && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out stop))
            {
                return new Time(start, stop);
            }
            return null;
        }

        public override string ToString()
        {
            return _Start.ToString(CultureInfo.InvariantCulture) + " " + _Stop.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Media
    {
        private readonly List<string> _MediaFormats = new List<string>();
        private readonly AttributeCollection _Attributes = new AttributeCollection();
        internal readonly List<string> Extra = new List<string>();
        internal int PortCount;

        /// <summary>Media type, for example "audio".</summary>
        public string Type { get; set; }

        public int Port { get; set; }

        /// <summary>For example "RTP/AVP".</summary>
        public string TransportProtocol { get; set; }

        /// <summary>The format list of the m= line (RTP payload type numbers).</summary>
        public List<string> MediaFormats
        {
            get { return _MediaFormats; }
        }

        public AttributeCollection Attributes
        {
            get { return _Attributes; }
        }

        /// <summary>The media-level c= line; null when absent.</summary>
        public Connection Connection { get; set; }

        internal static Media Parse(string value)
        {
            string[] parts = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                return null;
            }
            Media media = new Media();
            media.Type = parts[0];
            string port = parts[1];
            int slash = port.IndexOf('/');
            int number;
            if (slash >= 0)
            {
                media.PortCount = int.TryParse(port.Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
                port = port.Substring(0, slash);
            }
            media.Port = int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
            media.TransportProtocol = parts[2];
            for (int i = 3; i < parts.Length; i++)
            {
                media._MediaFormats.Add(parts[i]);
            }
            return media;
        }

        internal void WriteTo(StringBuilder sb)
        {
            sb.Append("m=").Append(Type).Append(' ').Append(Port.ToString(CultureInfo.InvariantCulture));
            if (PortCount > 0)
            {
                sb.Append('/').Append(PortCount.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(' ').Append(TransportProtocol);
            foreach (string format in _MediaFormats)
            {
                sb.Append(' ').Append(format);
            }
            sb.Append("\r\n");
            SessionDescription.AppendExtra(sb, Extra, "i");
            if (Connection != null)
            {
                sb.Append("c=").Append(Connection.ToString()).Append("\r\n");
            }
            SessionDescription.AppendExtra(sb, Extra, "uepb");
            SessionDescription.AppendExtra(sb, Extra, null);
            foreach (Attribute attribute in _Attributes)
            {
                sb.Append("a=").Append(attribute.Name);
                if (attribute.Value != null)
                {
                    sb.Append(':').Append(attribute.Value);
                }
                sb.Append("\r\n");
            }
        }
    }

    public class AttributeCollection : IEnumerable<Attribute>
    {
        private readonly List<Attribute> _List = new List<Attribute>();

        /// <summary>A property attribute such as "sendonly".</summary>
        public void Add(string name)
        {
            _List.Add(new Attribute(name, null));
        }

        /// <summary>A value attribute such as "rtpmap", "0 pcmu/8000".</summary>
        public void Add(string name, string value)
        {
            _List.Add(new Attribute(name, value));
        }

        internal void AddLine(string text)
        {
            int colon = text.IndexOf(':');
            _List.Add(colon < 0 ? new Attribute(text, null) : new Attribute(text.Substring(0, colon), text.Substring(colon + 1)));
        }

        public IEnumerator<Attribute> GetEnumerator()
        {
            return _List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _List.GetEnumerator();
        }
    }

    public class Attribute
    {
        internal string Value;

        internal Attribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
    }
}
