using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony
{
	/// <summary>
	/// Interface encapsulating call information by the PCC for a
	/// specific call.
	/// </summary>
	[ComVisible(true)]
	[Guid("66416581-7809-4a16-B80D-89F01C747586")]
	public interface ICallInfo
	{
		/// <summary>
		/// SIP URL that this call refers to.
		/// </summary>
		string RemoteUrl
		{
			get;
		}

		/// <summary>
		/// Detailed call state.
		/// </summary>
		PeteBlfCallState CallState
		{
			// Call state in Busy Lamp Field terms.
			get;
		}
	}
}
