// Stand-in for the Independentsoft.Sip library (not served by any registry): SIP message model,
// RFC 3261 parse/serialize. Written from ZentaTorAPE's calls.
//
// Parser entry point:  public static Message Message.Parse(string text)
//   text is one received datagram decoded as UTF-8. Returns a Request or a Response (test with
//   "as Request"/"as Response"); throws FormatException when the text is not a SIP message (a
//   CRLF keep-alive included). Leading CRLFs are skipped, header lines may be folded, compact
//   names are expanded, and the body is cut at Content-Length (counted in UTF-8 bytes; without a
//   Content-Length the rest of the text is the body). Repeated headers stay separate entries:
//   Header.GetValues("Via") gives every Via value in order, Header["Via"] the joined raw value.
//
// Every typed property (To, From, Contact, CallID, CSeq, Via, ContentType, and Expires, Event,
// ... on the method classes) reads and writes the Header collection; a null or empty string
// removes the header. ToString() gives the wire text with a Content-Length computed from the
// UTF-8 bytes of Body (any Content-Length entry in Header is ignored when writing).
using System;
using System.Globalization;
using System.Text;
using Independentsoft.Sip.Sdp;

namespace Independentsoft.Sip
{
    public abstract class Message
    {
        private readonly HeaderCollection _Header = new HeaderCollection();
        private string _Body;

        public HeaderCollection Header
        {
            get { return _Header; }
        }

        public ContactInfo To
        {
            get { return GetNameAddr(HeaderNames.To); }
            set { SetHeader(HeaderNames.To, value == null ? null : value.ToString()); }
        }

        public ContactInfo From
        {
            get { return GetNameAddr(HeaderNames.From); }
            set { SetHeader(HeaderNames.From, value == null ? null : value.ToString()); }
        }

        /// <summary>The first Contact entry; null when there is none.</summary>
        public Contact Contact
        {
            get
            {
                string value = _Header.Get(HeaderNames.Contact);
                return value == null ? null : new Contact(value);
            }
            set { SetHeader(HeaderNames.Contact, value == null ? null : value.ToString()); }
        }

        public string CallID
        {
            get { return _Header.Get(HeaderNames.CallId); }
            set { SetHeader(HeaderNames.CallId, value); }
        }

        /// <summary>The raw CSeq value, for example "314 INVITE".</summary>
        public string CSeq
        {
            get { return _Header.Get(HeaderNames.CSeq); }
            set { SetHeader(HeaderNames.CSeq, value); }
        }

        /// <summary>All Via values joined with ", " (top first); setting writes one Via entry.</summary>
        public string Via
        {
            get { return _Header.Get(HeaderNames.Via); }
            set { SetHeader(HeaderNames.Via, value); }
        }

        public string ContentType
        {
            get { return _Header.Get(HeaderNames.ContentType); }
            set { SetHeader(HeaderNames.ContentType, value); }
        }

        public string Body
        {
            get { return _Body; }
            set { _Body = value; }
        }

        /// <summary>Length of Body in UTF-8 bytes.</summary>
        public int ContentLength
        {
            get { return string.IsNullOrEmpty(_Body) ? 0 : Encoding.UTF8.GetByteCount(_Body); }
        }

        /// <summary>
        /// The body parsed as SDP when Content-Type is application/sdp, else null. Setting writes
        /// the SDP text as Body and Content-Type application/sdp; setting null removes both.
        /// </summary>
        public SessionDescription SessionDescription
        {
            get
            {
                if (string.IsNullOrEmpty(_Body) || !IsSdp(ContentType))
                {
                    return null;
                }
                return SessionDescription.Parse(_Body);
            }
            set
            {
                if (value == null)
                {
                    _Body = null;
                    ContentType = null;
                }
                else
                {
                    _Body = value.ToString();
                    ContentType = "application/sdp";
                }
            }
        }

        public static Message Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            int start = 0;
            while (start < text.Length && (text[start] == '\r' || text[start] == '\n'))
            {
                start++;
            }
            if (start == text.Length)
            {
                throw new FormatException("Empty SIP message.");
            }

            int headEnd;
            int bodyStart;
            FindHeadEnd(text, start, out headEnd, out bodyStart);
            string[] lines = text.Substring(start, headEnd - start).Replace("\r\n", "\n").Split('\n');

            Message message = ParseStartLine(lines[0].TrimEnd('\r'));
            string name = null;
            string value = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] == ' ' || line[0] == '\t')
                {
                    if (name == null)
                    {
                        throw new FormatException("Continuation line before the first header.");
                    }
                    value = value + " " + line.Trim();
                    continue;
                }
                if (name != null)
                {
                    message._Header.Add(name, value);
                }
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException("Malformed header line: " + line);
                }
                name = line.Substring(0, colon).Trim();
                value = line.Substring(colon + 1).Trim();
            }
            if (name != null)
            {
                message._Header.Add(name, value);
            }

            string rest = bodyStart < text.Length ? text.Substring(bodyStart) : string.Empty;
            string lengthText = message._Header.Get(HeaderNames.ContentLength);
            if (lengthText == null)
            {
                message._Body = rest.Length > 0 ? rest : null;
            }
            else
            {
                int length;
                if (!int.TryParse(lengthText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length))
                {
                    throw new FormatException("Bad Content-Length: " + lengthText);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(rest);
                if (length > bytes.Length)
                {
                    throw new FormatException("Body shorter than Content-Length.");
                }
                message._Body = length > 0 ? Encoding.UTF8.GetString(bytes, 0, length) : null;
            }
            return message;
        }

        /// <summary>The request line or status line, as ToString() writes it first.</summary>
        public abstract string StartLine();

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(StartLine()).Append("\r\n");
            _Header.WriteTo(sb);
            sb.Append("Content-Length: ").Append(ContentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("\r\n");
            if (!string.IsNullOrEmpty(_Body))
            {
                sb.Append(_Body);
            }
            return sb.ToString();
        }

        internal string GetHeader(string name)
        {
            return _Header.Get(name);
        }

        internal void SetHeader(string name, string value)
        {
            _Header.Set(name, string.IsNullOrEmpty(value) ? null : value);
        }

        internal int GetIntHeader(string name)
        {
            int result;
            string value = _Header.Get(name);
            if (value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return -1;
        }

        internal void SetIntHeader(string name, int value)
        {
            _Header.Set(name, value.ToString(CultureInfo.InvariantCulture));
        }

        private ContactInfo GetNameAddr(string name)
        {
            string value = _Header.Get(name);
            return value == null ? null : new ContactInfo(value);
        }

        private static bool IsSdp(string contentType)
        {
            if (contentType == null)
            {
                return false;
            }
            int semi = contentType.IndexOf(';');
            string type = (semi >= 0 ? contentType.Substring(0, semi) : contentType).Trim();
            return string.Equals(type, "application/sdp", StringComparison.OrdinalIgnoreCase);
        }

        private static void FindHeadEnd(string text, int start, out int headEnd, out int bodyStart)
        {
            int crlf = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
            int lf = text.IndexOf("\n\n", start, StringComparison.Ordinal);
            if (crlf >= 0 && (lf < 0 || crlf < lf))
            {
                headEnd = crlf;
                bodyStart = crlf + 4;
            }
            else if (lf >= 0)
            {
                headEnd = lf;
                bodyStart = lf + 2;
            }
            else
            {
                headEnd = text.Length;
                bodyStart = text.Length;
            }
        }

        private static Message ParseStartLine(string line)
        {
            if (line.StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = line.Split(new char[] { ' ' }, 3, StringSplitOptions.None);
                int code;
                if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out code)
                    || code < 100 || code > 699)
                {
                    throw new FormatException("Malformed status line: " + line);
                }
                Response response = new Response();
                response.StatusCode = code;
                response.Description = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                return response;
            }
            string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 3 || !tokens[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("Malformed request line: " + line);
            }
            Request request = new Request();
            request.SetMethodToken(tokens[0]);
            request.Uri = tokens[1];
            return request;
        }
    }

    public class Request : Message
    {
        private SipMethod _Method;
        private string _MethodToken;

        public SipMethod Method
        {
            get { return _Method; }
            set
            {
                _Method = value;
                _MethodToken = null;
            }
        }

        /// <summary>The Request-URI.</summary>
        public string Uri { get; set; }

        internal void SetMethodToken(string token)
        {
            _Method = SipMethod.Unknown;
            foreach (SipMethod method in new SipMethod[] { SipMethod.Invite, SipMethod.Ack, SipMethod.Bye, SipMethod.Cancel,
                SipMethod.Options, SipMethod.Register, SipMethod.Subscribe, SipMethod.Notify, SipMethod.Refer,
                SipMethod.Update, SipMethod.Publish })
            {
                if (MethodName(method) == token)
                {
                    _Method = method;
                }
            }
            _MethodToken = _Method == SipMethod.Unknown ? token : null;
        }

        internal static string MethodName(SipMethod method)
        {
            switch (method)
            {
                case SipMethod.Invite: return "INVITE";
                case SipMethod.Ack: return "ACK";
                case SipMethod.Bye: return "BYE";
                case SipMethod.Cancel: return "CANCEL";
                case SipMethod.Options: return "OPTIONS";
                case SipMethod.Register: return "REGISTER";
                case SipMethod.Subscribe: return "SUBSCRIBE";
                case SipMethod.Notify: return "NOTIFY";
                case SipMethod.Refer: return "REFER";
                case SipMethod.Update: return "UPDATE";
                case SipMethod.Publish: return "PUBLISH";
                default: return "UNKNOWN";
            }
        }

        public override string StartLine()
        {
            return (_MethodToken ?? MethodName(_Method)) + " " + Uri + " SIP/2.0";
        }
    }

    public class Response : Message
    {
        public Response()
        {
        }

        internal Response(int statusCode, string description)
        {
            StatusCode = statusCode;
            Description = description;
        }

        public int StatusCode { get; set; }

        /// <summary>The reason phrase.</summary>
        public string Description { get; set; }

        public override string StartLine()
        {
            return "SIP/2.0 " + StatusCode.ToString(CultureInfo.InvariantCulture) + " " + Description;
        }
    }
}
