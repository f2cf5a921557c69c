/*
 * Holds the values an INVITE transaction needs: remote line, dialog, Replaces value, hold flag,
 * SDP and request URI.
 */
using Independentsoft.Sip.Sdp;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
	public class InviteClientTransactionArgs : ICallbackCapsuleArgs
    {
        /// <summary>
        /// Unlike the other fields this one is not readonly, so it can be reassigned after
        /// construction.
        /// </summary>
        public string RemoteLineId;
        public readonly SipDialog Dialog;
        public readonly string Replaces;
        public readonly bool Hold;
        public readonly SessionDescription SdpToUse;
        public readonly string Uri;

        public InviteClientTransactionArgs(string remote_line_id, SipDialog dialog, string replaces, bool hold,
            SessionDescription sdp_to_use, string uri)
        {
            RemoteLineId = remote_line_id;
            Dialog = dialog;
            Replaces = replaces;
            Hold = hold;
            SdpToUse = sdp_to_use;
            Uri = uri;
        }
    }
}
