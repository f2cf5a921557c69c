/*
 * Enumerates two SIP event packages, dialog and presence.
 */
using ZentaTor.LogUtils;
using Independentsoft.Sip;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.SubscriptionManagement
{
    public enum EventPackage
    {
        DIALOG,
        PRESENCE
    }
}
