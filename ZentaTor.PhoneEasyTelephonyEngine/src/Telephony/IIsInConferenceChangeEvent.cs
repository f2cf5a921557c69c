using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony
{
	/// <summary>
	/// Defines a member which will be called whenever a call changes its IsInConference status.
	/// </summary>
	[ComVisible(true)]
	[Guid("22556C95-F2B9-4bcf-96C4-24CEBB04DD60")]
	public interface IIsInConferenceChangeEvent
	{
		/// <summary>
		/// This method is called to notify user that a call has changed its 
		/// IsInConference state.
		/// </summary>
		void HandleIsInConferenceChange(bool new_value);
	}
}
