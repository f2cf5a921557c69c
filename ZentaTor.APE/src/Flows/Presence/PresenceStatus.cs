/*
 * Enumerates basic presence values and the COM-visible subscription states of a presence line, and
 * declares a parameterless callback for presence changes.
 */
using System.Runtime.InteropServices;

namespace ZentaTor.APE.Flows.Presence
{
    public enum PresenceBasicStatus
    {
        open,
        closed,
        none
    }

    public delegate void PresenceChangedEventHandler();

    [ComVisible( true )]
    public enum PresenceSipLineState
    {
        Subscribed,
        FailedSubscribe,
        Unsubscribed,
        SubscriptionInterrupted
    }
}
