/*
 * Callback arguments that pair an Expires value with a SipDialog; both are read-only once
 * constructed.
 */
using ZentaTor.APE.Misc;


namespace ZentaTor.APE.Flows
{
	public class SubscribeCallbackArgs : ICallbackCapsuleArgs
	{
		public readonly int       Expires;
		public readonly SipDialog Dialog;

		public SubscribeCallbackArgs(int expires, SipDialog dialog)
		{
			Expires = expires;
			Dialog  = dialog;
		}
	}
}
