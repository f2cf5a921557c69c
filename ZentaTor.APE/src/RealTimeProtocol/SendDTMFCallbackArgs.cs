/*
 * Wraps one DTMF value, set once by the constructor, as callback capsule arguments.
 */
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.CallManagement;

namespace ZentaTor.APE.RealTimeProtocol
{
    public class SendDTMFCallbackArgs : ICallbackCapsuleArgs
    {
        public readonly DTMF DTMF;

        public SendDTMFCallbackArgs(DTMF dtmf)
        {
            DTMF = dtmf;
        }
    }
}
