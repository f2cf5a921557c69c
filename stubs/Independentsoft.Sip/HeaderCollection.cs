// Stand-in for the Independentsoft.Sip library (not served by any registry): the header
// collection of a SIP message and the header-name rules of RFC 3261. Written from ZentaTorAPE's
// calls.
//
// Rules: names are matched case-insensitively, and compact forms (i, m, f, t, v, l, c, e, o, r,
// b, k, s, u) mean their long names. Entries keep their insertion order. A new entry is stored
// under the canonical name ("call-id" -> "Call-ID"); unknown names are kept as given. Reading a
// name that occurs several times gives the values joined with ", " (RFC 3261 7.3.1); null means
// absent. Setting a value replaces all entries of that name (in the place of the first one);
// setting null removes them.
using System;
using System.Collections.Generic;
using System.Text;

namespace Independentsoft.Sip
{
    public class HeaderCollection
    {
        private readonly List<KeyValuePair<string, string>> _Fields = new List<KeyValuePair<string, string>>();

        public string this[string name]
        {
            get { return Get(name); }
            set { Set(name, value); }
        }

        public string this[StandardHeader header]
        {
            get { return Get(HeaderNames.Of(header)); }
            set { Set(HeaderNames.Of(header), value); }
        }

        public bool Contains(string name)
        {
            return IndexOf(name) >= 0;
        }

        /// <summary>Replaces every entry of the name by one entry; a null value removes them.</summary>
        public void Set(string name, string value)
        {
            string canonical = HeaderNames.Canonical(name);
            int first = IndexOf(canonical);
            if (value == null)
            {
                Remove(canonical);
                return;
            }
            if (first < 0)
            {
                _Fields.Add(new KeyValuePair<string, string>(canonical, value));
                return;
            }
            _Fields[first] = new KeyValuePair<string, string>(_Fields[first].Key, value);
            for (int i = _Fields.Count - 1; i > first; i--)
            {
                if (HeaderNames.Same(_Fields[i].Key, canonical))
                {
                    _Fields.RemoveAt(i);
                }
            }
        }

        /// <summary>Appends one more entry (for example a second Via or Record-Route).</summary>
        public void Add(string name, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            _Fields.Add(new KeyValuePair<string, string>(HeaderNames.Canonical(name), value));
        }

        /// <summary>
        /// Every value of the name, in message order. Entries of Via, Route, Record-Route and
        /// Contact are also split at their top-level commas, so "Via: a, b" and two Via lines
        /// both give { a, b }. Other headers give one value per entry. Empty when absent.
        /// </summary>
        public string[] GetValues(string name)
        {
            string canonical = HeaderNames.Canonical(name);
            bool split = HeaderNames.IsList(canonical);
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, string> field in _Fields)
            {
                if (!HeaderNames.Same(field.Key, canonical))
                {
                    continue;
                }
                if (split)
                {
                    values.AddRange(SipText.SplitTopLevel(field.Value, ','));
                }
                else
                {
                    values.Add(field.Value);
                }
            }
            return values.ToArray();
        }

        internal string Get(string name)
        {
            string canonical = HeaderNames.Canonical(name);
            string result = null;
            foreach (KeyValuePair<string, string> field in _Fields)
            {
                if (HeaderNames.Same(field.Key, canonical))
                {
                    result = result == null ? field.Value : result + ", " + field.Value;
                }
            }
            return result;
        }

        internal void Remove(string name)
        {
            string canonical = HeaderNames.Canonical(name);
            _Fields.RemoveAll(f => HeaderNames.Same(f.Key, canonical));
        }

        /// <summary>Writes "Name: value" CRLF lines; Content-Length is left to the caller.</summary>
        internal void WriteTo(StringBuilder sb)
        {
            foreach (KeyValuePair<string, string> field in _Fields)
            {
                if (HeaderNames.Same(field.Key, HeaderNames.ContentLength))
                {
                    continue;
                }
                sb.Append(field.Key).Append(": ").Append(field.Value).Append("\r\n");
            }
        }

        private int IndexOf(string name)
        {
            string canonical = HeaderNames.Canonical(name);
            for (int i = 0; i < _Fields.Count; i++)
            {
                if (HeaderNames.Same(_Fields[i].Key, canonical))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    internal static class HeaderNames
    {
        internal const string To = "To";
        internal const string From = "From";
        internal const string Contact = "Contact";
        internal const string CallId = "Call-ID";
        internal const string CSeq = "CSeq";
        internal const string Via = "Via";
        internal const string ContentType = "Content-Type";
        internal const string ContentLength = "Content-Length";
        internal const string Expires = "Expires";
        internal const string Event = "Event";
        internal const string Accept = "Accept";
        internal const string Allow = "Allow";
        internal const string AllowEvents = "Allow-Events";
        internal const string Supported = "Supported";
        internal const string Replaces = "Replaces";
        internal const string ReferTo = "Refer-To";
        internal const string ReferredBy = "Referred-By";
        internal const string SubscriptionState = "Subscription-State";

        private static readonly Dictionary<string, string> _Canonical = Build();

        private static Dictionary<string, string> Build()
        {
            string[] names =
            {
                "Accept", "Accept-Contact", "Accept-Encoding", "Accept-Language", "Alert-Info", "Allow",
                "Allow-Events", "Authentication-Info", "Authorization", "Call-ID", "Call-Info", "Contact",
                "Content-Disposition", "Content-Encoding", "Content-Language", "Content-Length",
                "Content-Type", "CSeq", "Date", "Error-Info", "Event", "Expires", "From", "In-Reply-To",
                "Max-Forwards", "Min-Expires", "Min-SE", "MIME-Version", "Organization",
                "P-Asserted-Identity", "P-Preferred-Identity", "Path", "Priority", "Privacy",
                "Proxy-Authenticate", "Proxy-Authorization", "Proxy-Require", "RAck", "Reason",
                "Record-Route", "Refer-To", "Referred-By", "Remote-Party-ID", "Replaces", "Reply-To",
                "Require", "Retry-After", "Route", "RSeq", "Server", "Session-Expires", "SIP-ETag",
                "SIP-If-Match", "Subject", "Subscription-State", "Supported", "Timestamp", "To",
                "Unsupported", "User-Agent", "Via", "Warning", "WWW-Authenticate"
            };
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                map[name] = name;
            }
            map["i"] = "Call-ID";
            map["m"] = "Contact";
            map["f"] = "From";
            map["t"] = "To";
            map["v"] = "Via";
            map["l"] = "Content-Length";
            map["c"] = "Content-Type";
            map["e"] = "Content-Encoding";
            map["o"] = "Event";
            map["r"] = "Refer-To";
            map["b"] = "Referred-By";
            map["k"] = "Supported";
            map["s"] = "Subject";
            map["u"] = "Allow-Events";
            return map;
        }

        internal static string Canonical(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            name = name.Trim();
            string canonical;
            return _Canonical.TryGetValue(name, out canonical) ? canonical : name;
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsList(string canonical)
        {
            return Same(canonical, "Via") || Same(canonical, "Route") || Same(canonical, "Record-Route")
                || Same(canonical, "Contact");
        }

        internal static string Of(StandardHeader header)
        {
            switch (header)
            {
                case StandardHeader.Accept: return "Accept";
                case StandardHeader.AcceptEncoding: return "Accept-Encoding";
                case StandardHeader.Alert_Info: return "Alert-Info";
                case StandardHeader.Allow: return "Allow";
                case StandardHeader.CallId: return "Call-ID";
                case StandardHeader.Call_Info: return "Call-Info";
                case StandardHeader.Contact: return "Contact";
                case StandardHeader.ContentType: return "Content-Type";
                case StandardHeader.Event: return "Event";
                case StandardHeader.Expires: return "Expires";
                case StandardHeader.RecordRoute: return "Record-Route";
                case StandardHeader.ReferTo: return "Refer-To";
                case StandardHeader.ReferredBy: return "Referred-By";
                case StandardHeader.Replaces: return "Replaces";
                case StandardHeader.RetryAfter: return "Retry-After";
                case StandardHeader.SubscriptionState: return "Subscription-State";
                case StandardHeader.Supported: return "Supported";
                default: throw new ArgumentOutOfRangeException("header");
            }
        }
    }

    /// <summary>Splitting helpers that respect quoted strings and &lt;...&gt;.</summary>
    internal static class SipText
    {
        internal static List<string> SplitTopLevel(string text, char separator)
        {
            List<string> parts = new List<string>();
            if (text == null)
            {
                return parts;
            }
            int start = 0;
            while (true)
            {
                int next = NextTopLevel(text, start, separator);
                string part = text.Substring(start, next - start).Trim();
                if (part.Length > 0)
                {
                    parts.Add(part);
                }
                if (next >= text.Length)
                {
                    break;
                }
                start = next + 1;
            }
            return parts;
        }

        /// <summary>Index of the first separator at or after start outside quotes and &lt;&gt;; Length if none.</summary>
        internal static int NextTopLevel(string text, int start, char separator)
        {
            bool quoted = false;
            int angle = 0;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == '<')
                {
                    angle++;
                }
                else if (c == '>' && angle > 0)
                {
                    angle--;
                }
                else if (c == separator && angle == 0)
                {
                    return i;
                }
            }
            return text.Length;
        }
    }
}
