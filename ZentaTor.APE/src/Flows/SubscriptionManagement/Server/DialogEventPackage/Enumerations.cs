/*
 * Enumerates dialog-info completeness, a dialog's direction, and whether an identity element is
 * local or remote.
 */
namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
    public enum DialogInfoStateType
    {
        Partial,
        Full
    }

    public enum DialogDirectionType
    {
        Recipient,
        Initiator
    }

    public enum DialogIdentityElementType
    {
        Local,
        Remote
    }
}
