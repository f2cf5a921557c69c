using Independentsoft.Sip;

namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// Carries the request that a queued callback answers.
    /// </summary>
    public class RequestArgs : ICallbackCapsuleArgs
    {
        private readonly Request _Request;

        public Request Request
        {
            get { return _Request; }
        }

        public RequestArgs(Request request)
        {
            _Request = request;
        }
    }
}
