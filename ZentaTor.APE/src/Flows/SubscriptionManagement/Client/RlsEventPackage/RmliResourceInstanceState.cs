/*
 * Enumerates the active, pending and terminated states a resource instance can report.
 */
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.Presence;
using ZentaTor.APE.Flows.SubscriptionManagement.Client.RlsEventPackage;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Client.RlsEventPackage
{
    public enum RmliResourceInstanceState
    {
        Active,
        Pending,
        Terminated
    }
}
