/*
 * Declares a hold callback that may hand back an SDP for the ACK.
 */
using Independentsoft.Sip.Sdp;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
    public delegate bool MohHoldEventHandler( ZentaTor.APE.Misc.UASSdpHandler uas_sdp_handler, out SessionDescription ack_sdp );
}
