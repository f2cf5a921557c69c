/*
 * Carries the time windows available to a client transaction scheduler as the argument of its
 * callback capsule, through the ICallbackCapsuleArgs contract.
 */
using ZentaTor.APE.Flows;
using ZentaTor.APE.MessageTransportModel;
using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.LogUtils;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.SubscriptionManagement;
using ZentaTor.APE.Flows.SubscriptionManagement.Server;
using Independentsoft.Sip;
using Independentsoft.Sip.Methods;
using Independentsoft.Sip.Responses;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
	/// <summary>
	/// Argument to the event handler setting client transaction scheduling time windows.
	/// </summary>
	public class ClientTransactionSchedulerBaseArgs : ICallbackCapsuleArgs
	{
		/// <summary>
		/// Set once by the constructor and read-only afterwards; a null value is stored as given.
		/// </summary>
		public readonly TimeWindows AvailableWindows;

		public ClientTransactionSchedulerBaseArgs(TimeWindows availableWindows)
		{
			AvailableWindows = availableWindows;
		}
	}
}
