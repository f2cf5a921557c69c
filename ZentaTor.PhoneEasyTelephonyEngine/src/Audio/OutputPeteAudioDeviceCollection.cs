using System;
using System.Collections.Generic;
using DirectShowLib;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    /// <summary>
    /// Lists audio renderer devices that have a non-negative WaveOutId.
    /// </summary>
    internal class OutputPeteAudioDeviceCollection : PeteAudioDeviceCollection
    {
        protected override IEnumerable<DsDevice> GetDsDevices()
        {
            return DsDevice.GetDevicesOfCat(FilterCategory.AudioRendererCategory);
        }
        //--------------------------------------------------------------

        protected override bool IsGoodDevice(DsDevice device)
        {
            // Devices with no WaveOutId property or a negative one are left out of the collection.
            bool is_good = false;
            // Try to get its WaveID to see if it's good
            // Retrieve the properties of DirectShowDevice, and look for the WaveOutId
            object native_wave_id = GetPropertyFromPropertyBag("WaveOutId", device);
            if (native_wave_id != null)
            {
                // Good device
                is_good = ((int)native_wave_id >= 0);
            }
            return is_good;
        }

        /// <summary>
        /// WaveOutId 0 marks the default device. Unlike the input collection, a missing property
        /// throws here instead of returning false.
        /// </summary>
        protected override bool GetIsDefault(DsDevice device)
        {
            bool is_default = false;
            // Try to get its WaveID to see if it's the default one
            // Retrieve the properties of DirectShowDevice, and look for the WaveOutId
            object native_wave_id = GetPropertyFromPropertyBag("WaveOutId", device);
            if (native_wave_id != null)
            {
                is_default = ((int)native_wave_id == 0);
            }
            else
            {
                throw new NotSupportedException("Property \"WaveOutId\" for device \"" + device.Name + "\" is not supported!");
            }

            return is_default;
        }
    }
}
