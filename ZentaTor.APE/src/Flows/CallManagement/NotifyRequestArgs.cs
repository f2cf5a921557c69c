/*
 * Packs a subscription-state string and a body string into callback capsule arguments; both fields
 * are readonly and set only by the constructor.
 */
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.CallManagement
{
    public class NotifyRequestArgs : ICallbackCapsuleArgs 
    {
        public readonly string SubscriptionState;
        public readonly string Body;

        public NotifyRequestArgs(string subscription_state, string body)
        {
            SubscriptionState = subscription_state;
            Body = body;
        }
    }
}
