/*
 * Holds, as callback capsule arguments, the Refer-To and Replaces strings of a REFER together with
 * its SipDialog; all three are read-only fields set once by the constructor.
 */
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Misc;
using Independentsoft.Sip;
using Independentsoft.Sip.Methods;

namespace ZentaTor.APE.Flows.CallManagement
{
    public class ReferRequestArgs : ICallbackCapsuleArgs
    {
        public readonly string ReferTo;
        public readonly string Replaces;
        public readonly SipDialog Dialog;

        public ReferRequestArgs(string refer_to, string replaces, SipDialog dialog)
        {
            ReferTo = refer_to;
            Replaces = replaces;
            Dialog = dialog;
        }
    }
}
