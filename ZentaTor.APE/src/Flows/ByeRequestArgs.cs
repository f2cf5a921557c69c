using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows
{
	/// <summary>
	/// Parameters for the BYE Request. Target refresh is needed to update the request
	/// URI on BYE in the case when the remote end point has moved to another URI
	/// during a call (HOLD/UNHOLD).
	/// </summary>
	public class ByeRequestArgs : ICallbackCapsuleArgs
    {
        public readonly SipDialog Dialog;
        public readonly string To;
        public readonly string Uri;
        public readonly SipCallDirection CallDirection;
        public readonly ReasonHeader Reason;

        public ByeRequestArgs(SipDialog dialog, string to, string uri,
            SipCallDirection call_direction, ReasonHeader reason)
        {
            Dialog = dialog;
            To = to;
            // A null or empty uri falls back to the To address, so Uri is never empty when to is
            // not.
            if (string.IsNullOrEmpty(uri))
                Uri = to;
            else
                Uri = uri;
            CallDirection = call_direction;
            Reason = reason;
        }
    }
}
