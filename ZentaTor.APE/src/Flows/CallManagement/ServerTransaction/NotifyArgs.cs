/*
 * Carries two read-only strings, SubscriptionState and SipFrag, which the constructor sets once,
 * as callback-capsule arguments.
 */
using ZentaTor.APE.Misc;


namespace ZentaTor.APE.Flows.CallManagement.ServerTransaction
{
	public class NotifyArgs : ICallbackCapsuleArgs
	{
		public readonly string SubscriptionState;
		public readonly string SipFrag;

		public NotifyArgs(string subscription_state, string sip_frag)
		{
			SubscriptionState = subscription_state;
			SipFrag           = sip_frag;
		}
	}
}
