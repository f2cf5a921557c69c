using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony
{
	/// <summary>
	/// Defines a member which will be called whenever the master call (conference owner)
	/// updates its internal status and its state is set to Connected..
	/// </summary>
	[Guid("9BAB0EC3-3126-4aaf-8849-96761D8BC027")]
	[ComVisible(true)]
	public interface IConferenceMasterUpdateEvent
	{
		/// <summary>
		/// This method is called to notify user that the conference master object has finished
		/// connecting.
		/// </summary>
		void HandleConferenceUpdate();
	}
}
