using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
	/// <summary>
	/// The PeteAudioDeviceCollectionCopy object is basically a wrapper around a
	/// copy of another IPeteAudioDeviceCollection object. This object is useful for
	/// avoiding long locks - while the _devicesLock mutex is locked, this object
	/// is created - it is a copy of the devices collection. This object is VERY
	/// lightweight since it consists of only a pointer pointing to a list of
	/// IPeteAudioDevice objects. The device names, however, are copied. This
	/// should be all right, since the number of devices shouldn't exceed 25 or so
	/// units.
	/// </summary>
	[ComVisible(true)]
	[Guid("1DF364AD-211C-401e-8098-414E59090FCF")]
	public class PeteAudioDeviceCollectionCopy : IPeteAudioDeviceCollection
	{
		/// <summary>A list of devices in the inner collection.</summary>
		private List<IPeteAudioDevice> _innerList;

		/// <summary>Returns the amount of devices in the collection.</summary>
		public int DeviceCount
		{
			// Count of the snapshot taken at construction; later changes to the live device list
			// do not show here.
			get { return _innerList.Count; }
		}

		/// <summary>
		/// Gets the device specified.
		/// </summary>
		/// <param name="i">the zero-based index of the element</param>
		/// <returns>a <see cref="PeteAudioDevice"/> element</returns>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		public IPeteAudioDevice GetDevice(int i)
		{
			// check if the error is a bug
			if ((i < 0) || (i >= _innerList.Count)) {
				// An out-of-range index is treated as a caller error and reported with the valid
				// range, e.g. "[0,3)" for three devices.
				throw new ArgumentOutOfRangeException(
					"Index "+i+" is outside of the bounds of [0,"+_innerList.Count+")!");
			}
        
			return _innerList[i];
		}
    
		/// <summary>
		/// Gets the device specified.
		/// </summary>
		/// <param name="name">name of the device to get, the default device should be selected if name is not found</param>
		/// <returns>a <see cref="IPeteAudioDevice"/> element</returns>
		/// <exception cref="Bug"></exception>
		public IPeteAudioDevice GetDeviceByName(string name)
		{
			// check if the error is a bug
			if (_innerList.Count == 0) {
				// An empty category is reported as a Bug; PeteAudioSettings catches it during
				// rescans and clears the selection instead.
				throw new Bug("There are no devices installed in the system within the category!");
			}
			
			// Look for an exact match
			IPeteAudioDevice selected = null;
			
			// iterate through devices, look for the first with the name specified
			if (!String.IsNullOrEmpty(name))
			{
				// Only the first match wins, so if two devices share a name differing only in
				// case, the earlier one in the list is returned.
				foreach (IPeteAudioDevice dev in _innerList) 
				{
					// Both sides are lowered with the current culture, so the match is
					// case-insensitive; a device with a null name would throw here.
					if (dev.DeviceName.ToLower() == name.ToLower()) 
					{
						selected = dev;
						break;
					}
				}	
			}
			
			// try to use default device if no device matching name is found
			if (selected == null)
			{
				// Reached for a null or empty name as well as for an unknown one, so passing
				// String.Empty is the way to ask for the default device.
				selected = this.GetDefaultDevice();
			}   
			
			// check if the error is a bug
			if (selected == null)
			{
      			// With a non-empty list GetDefaultDevice returns an element unless that element is
      			// not a PeteAudioDevice.
      			throw new Bug("The return device must not be null at this stage - look for a bug!");
			}
			
			return selected;
		}
		
		/// <summary>
		/// Gets the default <see cref="PeteAudioDevice"/> element in the collection.
		/// </summary>
		/// <returns>the detault <see cref="PeteAudioDevice"/> element, if any.</returns>
		/// <exception cref="Bug"></exception>
		public PeteAudioDevice GetDefaultDevice()
		{
			// look for device marked as `default'
			PeteAudioDevice selected = null;
		
			// The foreach casts each element to PeteAudioDevice, so any other IPeteAudioDevice
			// implementation in the list throws InvalidCastException here.
			foreach (PeteAudioDevice dev in _innerList)
			{
				// get first device marked as `default'
				if (dev.IsDefault)
				{
					selected = dev;
					break;
				}
			}
      
			// return first device if no device is marked as
			if ((selected == null) && (_innerList.Count > 0))
			{
				// The "as" cast yields null for a non-PeteAudioDevice element, which the following
				// check turns into a Bug.
				selected = _innerList[0] as PeteAudioDevice;
			}
			
			// check if the error is a bug
			if ((selected == null) && (_innerList.Count > 0))
			{
				throw new Bug("The device collection does not have a default device while the collection is not empty! This is a bug - fix-it-now!");
			}
			
			// Null only when the collection is empty.
			return selected;
		}
    
		/// <summary>
		/// Constructs a new copy of the device collection.
		/// </summary>
		/// <param name="device_sequence">
		/// The <see cref="IEnumerable`IPeteAudioDevice"/> which holds the devices.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// if device_enum is null argument exception is thrown.
		/// </exception>
		public PeteAudioDeviceCollectionCopy(IEnumerable<IPeteAudioDevice> device_sequence)
		{
			if (device_sequence == null) {
				throw new ArgumentNullException("device_sequence is null!");
			}

			// The list is filled once and never changed afterwards, so reads need no lock; the
			// device objects themselves are shared, not cloned.
			_innerList = new List<IPeteAudioDevice>();
			
			foreach (IPeteAudioDevice dev in device_sequence) {
				_innerList.Add(dev);
			}
		}
	}
}
