// Stand-in for the Independentsoft.Sip library (not served by any registry): enums and the
// timeout exception. Written from ZentaTorAPE's calls.
using System;

namespace Independentsoft.Sip
{
    /// <summary>
    /// Header names used as keys of <see cref="HeaderCollection"/>. Each maps to its canonical
    /// wire name (AcceptEncoding = "Accept-Encoding", Alert_Info = "Alert-Info", ...).
    /// </summary>
    public enum StandardHeader
    {
        Accept,
        AcceptEncoding,
        Alert_Info,
        Allow,
        CallId,
        Call_Info,
        Contact,
        ContentType,
        Event,
        Expires,
        RecordRoute,
        ReferTo,
        ReferredBy,
        Replaces,
        RetryAfter,
        SubscriptionState,
        Supported
    }

    /// <summary>
    /// Request methods. The upper-case names are aliases of the same values. A received request
    /// with any other method parses as Unknown (its method token is kept for ToString()).
    /// </summary>
    public enum SipMethod
    {
        Unknown,
        Invite,
        Ack,
        Bye,
        Cancel,
        Options,
        Register,
        Subscribe,
        Notify,
        Refer,
        Update,
        Publish,
        INVITE = Invite,
        ACK = Ack,
        BYE = Bye,
        CANCEL = Cancel
    }

    public enum DialogState
    {
        None,
        Initial,
        Early,
        Confirmed
    }

    public class TimeoutException : Exception
    {
        public TimeoutException()
            : base("The SIP operation timed out.")
        {
        }
    }
}
