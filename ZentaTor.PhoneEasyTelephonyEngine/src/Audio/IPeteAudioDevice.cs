using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
	/// <summary>
	/// The IPeteAudioDevice interface provides methods
	/// to query individual device properties (like name)
	/// and methods to raise/lower volumes, etc.
	/// </summary>
	[ComVisible(true)]
	[Guid("B4B0A336-9471-455d-9958-2679AC48D9EF")]
	public interface IPeteAudioDevice
	{
		/// <summary>
		/// Device name (friendly name).
		/// </summary>
		string DeviceName
		{
			// Used for reselection after a rescan; matches ignore case.
			get;
		}

		/// <summary>
		/// Volume of the device (0.0 is lowest, 1.0 is highest).
		/// </summary>
		float Volume
		{			
			// Expected range is 0.0 to 1.0.
			get;
			set;
		}

		/// <summary>
		/// True if the device is the system's default device.
		/// </summary>
		bool IsDefault
		{
			// GetDeviceByName falls back to the first device flagged here.
			get;
		}
	}
}
