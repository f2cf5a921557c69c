using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
	/// <summary>
	/// The IPeteAudioDeviceCollection interface provides a
	/// read-only collection of IPeteAudioDevices and provides the functions
	/// with which we browse (and look for matches) the available
	/// collections.
	/// </summary>
	[ComVisible(true)]
	[Guid("984C68B7-D874-4c9e-B26D-5484004FA449")]
	public interface IPeteAudioDeviceCollection
	{
		/// <summary>
		/// Returns the amount of devices in the collection.
		/// </summary>
		int DeviceCount
		{
			// Zero is valid; GetDeviceByName then fails instead of returning null.
			get;
		}

		/// <summary>
		/// Returns an element of the collection.
		/// </summary>
		/// <param name="i">
		/// The index of the element to be returned.
		/// The index is a zero-based index.
		/// </param>
		/// <returns>A <see cref="IPeteAudioDevice"/> element.</returns>
		/// <exception cref="System.ArgumentOutOfRangeException"/>
		IPeteAudioDevice GetDevice(int i);

		/// <summary>
		/// Looks for a device with specific name in the collection.
		/// </summary>
		/// <param name="name">Name of the device.</param>
		/// <returns>
		/// <para>
		/// This function returns the element which is called <c>name</c>.
		/// It is case-insensitive.
		/// If name is <c>null</c> the function returns the default
		/// device of the system. If there is no element in the
		/// collection that is marked as the default one in the
		/// system the first element of the collection shall be
		/// returned.
		/// </para>
		/// </returns>
		IPeteAudioDevice GetDeviceByName(string name);
	}
}
