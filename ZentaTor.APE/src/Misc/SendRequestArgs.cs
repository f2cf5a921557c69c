using Independentsoft.Sip;
using ZentaTor.APE.SipTransactionLayer;

namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// Carries a request to send and the route set of its dialog (null outside a dialog).
    /// </summary>
    public class SendRequestArgs : ICallbackCapsuleArgs
    {
        public readonly Request Request;
        public readonly RecordRoute RouteSet;

        public SendRequestArgs(Request request, RecordRoute routeSet)
        {
            Request = request;
            RouteSet = routeSet;
        }
    }
}
