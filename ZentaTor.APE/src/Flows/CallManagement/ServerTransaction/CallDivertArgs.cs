using Independentsoft.Sip;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.CallManagement.ServerTransaction
{
    /// <summary>
    /// Carries the INVITE to divert and the extension that the 302 points at.
    /// </summary>
    public class CallDivertArgs : ICallbackCapsuleArgs
    {
        public readonly Request Request;
        public readonly string DiverToExt;

        public CallDivertArgs(Request request, string diverToExt)
        {
            Request = request;
            DiverToExt = diverToExt;
        }
    }
}
