using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
	/// <summary>
	/// The IPeteAudioDevicesUpdatedEvent interface provides a callback interface that
	/// is used to report updates in the PeteAudioSettings collections.
	/// </summary>
	[Guid("62159C88-9ECD-4521-83A3-5C3C583527A1")]
	[ComVisible(true)]
	public interface IPeteAudioDevicesUpdatedEvent
	{
		/// <summary>
		/// This method is called from an implementing class where handling is needed.
		/// </summary>
		void HandleDeviceListUpdate();
	}
}
