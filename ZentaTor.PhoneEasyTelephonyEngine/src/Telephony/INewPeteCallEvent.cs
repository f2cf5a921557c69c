using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony
{
	/// <summary>
	/// Defines a member which is called whenever a new call is received.
	/// </summary>
	/// <remarks>
	/// Developer: to respond to this type of the event, implement this
	/// interface in your class and then call
	/// <see cref="Telephony`1.RegisterNewPeteCallEventHandler(INewPeteCallEvent)"/>
	/// </remarks>
	[Guid("AC5568AC-F89C-4519-83D8-C5B88783F0E7")]
	[ComVisible(true)]
	public interface INewPeteCallEvent
	{
		/// <summary>
		/// This method is called whenever a call is received.
		/// </summary>
		/// <param name="call">The newly received call.</param>
		void HandleNewPeteCall(IPeteCall call);
	}
}
