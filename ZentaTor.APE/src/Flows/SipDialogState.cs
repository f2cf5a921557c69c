/*
 * Enumerates the early, confirmed and terminated states of a SIP dialog.
 */
namespace ZentaTor.APE.Flows
{
    public enum SipDialogState
    {
        Early,
        Confirmed,
        Terminated
    }
}
