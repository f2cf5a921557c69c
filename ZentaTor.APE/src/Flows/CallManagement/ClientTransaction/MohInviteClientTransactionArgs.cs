using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
    /// <summary>
    /// The music-on-hold extension to call and the dialog of that leg.
    /// </summary>
    public class MohInviteClientTransactionArgs : ICallbackCapsuleArgs
    {
        public readonly string MohExtension;
        public readonly SipDialog Dialog;

        public MohInviteClientTransactionArgs(string mohExtension, SipDialog dialog)
        {
            MohExtension = mohExtension;
            Dialog = dialog;
        }
    }
}
