// Stand-in for the Independentsoft.Sip library (not served by any registry): the request
// classes ZentaTorAPE builds. Each only sets its method; the extra typed properties read and
// write the Header collection (null or empty removes the header; an int Expires reads -1 when
// the header is absent). Written from ZentaTorAPE's calls.

namespace Independentsoft.Sip.Methods
{
    public class Register : Request
    {
        public Register()
        {
            Method = SipMethod.Register;
        }

        public int Expires
        {
            get { return GetIntHeader(HeaderNames.Expires); }
            set { SetIntHeader(HeaderNames.Expires, value); }
        }
    }

    public class Invite : Request
    {
        public Invite()
        {
            Method = SipMethod.Invite;
        }

        public string Allow
        {
            get { return GetHeader(HeaderNames.Allow); }
            set { SetHeader(HeaderNames.Allow, value); }
        }

        public string Accept
        {
            get { return GetHeader(HeaderNames.Accept); }
            set { SetHeader(HeaderNames.Accept, value); }
        }

        public string AllowEvents
        {
            get { return GetHeader(HeaderNames.AllowEvents); }
            set { SetHeader(HeaderNames.AllowEvents, value); }
        }

        public string Supported
        {
            get { return GetHeader(HeaderNames.Supported); }
            set { SetHeader(HeaderNames.Supported, value); }
        }

        public string Replaces
        {
            get { return GetHeader(HeaderNames.Replaces); }
            set { SetHeader(HeaderNames.Replaces, value); }
        }
    }

    public class Ack : Request
    {
        /// <summary>
        /// ACK for the given response to an INVITE: copies To, From and Call-ID, takes the CSeq
        /// number with method ACK, and sets Uri to the response's Contact address when it has one
        /// (the remote target of a 2xx). Via, Route and Contact are left to the caller.
        /// </summary>
        public Ack(Response response)
        {
            Method = SipMethod.Ack;
            SetHeader(HeaderNames.To, response.GetHeader(HeaderNames.To));
            SetHeader(HeaderNames.From, response.GetHeader(HeaderNames.From));
            CallID = response.CallID;
            string cseq = response.CSeq;
            if (!string.IsNullOrEmpty(cseq))
            {
                string number = cseq.Trim().Split(' ', '\t')[0];
                CSeq = number + " ACK";
            }
            Contact contact = response.Contact;
            if (contact != null && !string.IsNullOrEmpty(contact.Address))
            {
                Uri = contact.Address;
            }
        }
    }

    public class Bye : Request
    {
        public Bye()
        {
            Method = SipMethod.Bye;
        }
    }

    public class Refer : Request
    {
        public Refer()
        {
            Method = SipMethod.Refer;
        }

        public string ReferTo
        {
            get { return GetHeader(HeaderNames.ReferTo); }
            set { SetHeader(HeaderNames.ReferTo, value); }
        }

        public string ReferredBy
        {
            get { return GetHeader(HeaderNames.ReferredBy); }
            set { SetHeader(HeaderNames.ReferredBy, value); }
        }

        public string Supported
        {
            get { return GetHeader(HeaderNames.Supported); }
            set { SetHeader(HeaderNames.Supported, value); }
        }

        public string Allow
        {
            get { return GetHeader(HeaderNames.Allow); }
            set { SetHeader(HeaderNames.Allow, value); }
        }
    }

    public class Notify : Request
    {
        public Notify()
        {
            Method = SipMethod.Notify;
        }

        public string Event
        {
            get { return GetHeader(HeaderNames.Event); }
            set { SetHeader(HeaderNames.Event, value); }
        }

        public string SubscriptionState
        {
            get { return GetHeader(HeaderNames.SubscriptionState); }
            set { SetHeader(HeaderNames.SubscriptionState, value); }
        }
    }

    public class Subscribe : Request
    {
        public Subscribe()
        {
            Method = SipMethod.Subscribe;
        }

        public int Expires
        {
            get { return GetIntHeader(HeaderNames.Expires); }
            set { SetIntHeader(HeaderNames.Expires, value); }
        }

        public string Event
        {
            get { return GetHeader(HeaderNames.Event); }
            set { SetHeader(HeaderNames.Event, value); }
        }

        public string Accept
        {
            get { return GetHeader(HeaderNames.Accept); }
            set { SetHeader(HeaderNames.Accept, value); }
        }

        public string Supported
        {
            get { return GetHeader(HeaderNames.Supported); }
            set { SetHeader(HeaderNames.Supported, value); }
        }
    }

    /// <summary>The PUBLISH that ZentaTorAPE's Publisher sends (RFC 3903).</summary>
    public class Publish : Request
    {
        public Publish()
        {
            Method = SipMethod.Publish;
        }

        public int Expires
        {
            get { return GetIntHeader(HeaderNames.Expires); }
            set { SetIntHeader(HeaderNames.Expires, value); }
        }

        public string Event
        {
            get { return GetHeader(HeaderNames.Event); }
            set { SetHeader(HeaderNames.Event, value); }
        }
    }
}
