// Stand-in for the Independentsoft.Sip library (not served by any registry): name-addr values
// of To/From/Refer-To (ContactInfo) and Contact. Written from ZentaTorAPE's calls.
//
// Accepted forms: "Name" <sip:x@y;uriparam>;tag=abc, Name <sip:x@y>;tag=abc, <sip:x@y>;tag=abc
// and the bare addr-spec sip:x@y;tag=abc (there, as in RFC 3261 20.10, every ;param belongs to
// the header, not to the URI). Of a comma-separated list only the first entry is read. Address is
// the URI without the angle brackets (null when there is none); ToString() always writes the
// name-addr form, which parses back to the same values.
using System;
using System.Collections.Generic;
using System.Text;

namespace Independentsoft.Sip
{
    public class ContactInfo
    {
        private readonly NameAddr _Value;

        public ContactInfo()
        {
            _Value = new NameAddr();
        }

        public ContactInfo(string nameAddr)
        {
            _Value = NameAddr.Parse(nameAddr);
        }

        public string Address
        {
            get { return _Value.Address; }
            set { _Value.Address = value; }
        }

        /// <summary>The tag parameter; null when absent. Null or empty removes it.</summary>
        public string Tag
        {
            get { return _Value.GetParam("tag"); }
            set { _Value.SetParam("tag", value); }
        }

        /// <summary>The display name without quotes; empty when absent.</summary>
        public string Name
        {
            get { return _Value.Name ?? string.Empty; }
        }

        public override string ToString()
        {
            return _Value.ToString();
        }
    }

    public class Contact
    {
        private readonly NameAddr _Value;

        public Contact()
        {
            _Value = new NameAddr();
        }

        public Contact(string contact)
        {
            _Value = NameAddr.Parse(contact);
        }

        public string Address
        {
            get { return _Value.Address; }
            set { _Value.Address = value; }
        }

        /// <summary>The expires parameter; null when absent. Null or empty removes it.</summary>
        public string Expires
        {
            get { return _Value.GetParam("expires"); }
            set { _Value.SetParam("expires", value); }
        }

        public override string ToString()
        {
            return _Value.ToString();
        }
    }

    internal sealed class NameAddr
    {
        internal string Name;
        internal string Address;
        private readonly List<KeyValuePair<string, string>> _Params = new List<KeyValuePair<string, string>>();

        internal static NameAddr Parse(string text)
        {
            NameAddr result = new NameAddr();
            if (text == null)
            {
                return result;
            }
            string s = text.Substring(0, SipText.NextTopLevel(text, 0, ',')).Trim();
            if (s.Length == 0)
            {
                return result;
            }

            string rest;
            int pos = 0;
            if (s[0] == '"')
            {
                StringBuilder name = new StringBuilder();
                pos = 1;
                while (pos < s.Length && s[pos] != '"')
                {
                    if (s[pos] == '\\' && pos + 1 < s.Length)
                    {
                        pos++;
                    }
                    name.Append(s[pos]);
                    pos++;
                }
                result.Name = name.ToString();
                pos = Math.Min(pos + 1, s.Length);
            }

            int lt = s.IndexOf('<', pos);
            if (lt >= 0)
            {
                if (result.Name == null)
                {
                    string token = s.Substring(pos, lt - pos).Trim();
                    result.Name = token.Length > 0 ? token : null;
                }
                int gt = s.IndexOf('>', lt + 1);
                if (gt < 0)
                {
                    gt = s.Length;
                }
                result.Address = s.Substring(lt + 1, gt - lt - 1).Trim();
                rest = gt < s.Length ? s.Substring(gt + 1) : string.Empty;
            }
            else
            {
                string spec = s.Substring(pos).Trim();
                int semi = SipText.NextTopLevel(spec, 0, ';');
                result.Address = spec.Substring(0, semi).Trim();
                rest = semi < spec.Length ? spec.Substring(semi) : string.Empty;
            }

            foreach (string param in SipText.SplitTopLevel(rest, ';'))
            {
                int eq = param.IndexOf('=');
                if (eq < 0)
                {
                    result._Params.Add(new KeyValuePair<string, string>(param, null));
                }
                else
                {
                    result._Params.Add(new KeyValuePair<string, string>(param.Substring(0, eq).Trim(), param.Substring(eq + 1).Trim()));
                }
            }
            return result;
        }

        internal string GetParam(string name)
        {
            foreach (KeyValuePair<string, string> p in _Params)
            {
                if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return p.Value ?? string.Empty;
                }
            }
            return null;
        }

        internal void SetParam(string name, string value)
        {
            int index = _Params.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(value))
            {
                if (index >= 0)
                {
                    _Params.RemoveAt(index);
                }
            }
            else if (index >= 0)
            {
                _Params[index] = new KeyValuePair<string, string>(_Params[index].Key, value);
            }
            else
            {
                _Params.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (Address == "*")
            {
                sb.Append('*');
            }
            else
            {
                if (!string.IsNullOrEmpty(Name))
                {
                    sb.Append('"').Append(Name.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\" ");
                }
                sb.Append('<').Append(Address).Append('>');
            }
            foreach (KeyValuePair<string, string> p in _Params)
            {
                sb.Append(';').Append(p.Key);
                if (p.Value != null)
                {
                    sb.Append('=').Append(p.Value);
                }
            }
            return sb.ToString();
        }
    }
}
