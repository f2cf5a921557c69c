using System.Collections.Generic;
using DirectShowLib;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    /// <summary>
    /// Lists audio capture devices with a non-negative WaveInId.
    /// </summary>
    internal class InputPeteAudioDeviceCollection : PeteAudioDeviceCollection
    {
        protected override IEnumerable<DsDevice> GetDsDevices()
        {
            return DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
        }
        //--------------------------------------------------------------

        protected override bool IsGoodDevice(DsDevice device)
        {
            // We don't even want the device to be present in the collection unless it's Native device supports
            // capturing
            bool is_good = false;
            // Try to get its WaveID to see if it's good
            // Retrieve the properties of DirectShowDevice, and look for the WaveInId
            object native_wave_id = GetPropertyFromPropertyBag("WaveInId", device);
            if (native_wave_id != null)
            {
                // Good device
                is_good = ((int)native_wave_id >= 0);
            }
            return is_good;
        }

        /// <summary>
        /// A missing WaveInId just means the device is not default. The output collection throws
        /// instead.
        /// </summary>
        protected override bool GetIsDefault(DsDevice device)
        {
            bool is_default = false;
            // Try to get its WaveID to see if it's the default one
            // Retrieve the properties of DirectShowDevice, and look for the WaveInId
            object native_wave_id = GetPropertyFromPropertyBag("WaveInId", device);
            if (native_wave_id != null)
            {
                is_default = ((int)native_wave_id == 0);
            }
            return is_default;
        }
    }
}
