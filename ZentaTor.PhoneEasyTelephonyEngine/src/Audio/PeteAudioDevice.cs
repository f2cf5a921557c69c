/*
 * COM-visible description of an audio device with a name, a volume in [0,1] and a default flag.
 * Setting Volume to a different valid value raises VolumeChanged with the new value.
 */
using System;
using System.Runtime.InteropServices;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    [Guid("9DCBAEFE-A512-4ee4-A641-65EE854093D1")]
    [ComVisible(true)]
    public class PeteAudioDevice : IPeteAudioDevice
    {
        private string _deviceName;
        private float _volume;
        private bool _isDefault;
        
        public event EventHandler<PeteAudioDeviceVolumeChangedEventArgs> VolumeChanged;
        //--------------------------------------------------------------

        internal void Update(bool is_default)
        {
            // Changes the default flag without raising any event. Because it is internal, only
            // code in this assembly can change it.
            _isDefault = is_default;
        }
        //--------------------------------------------------------------
        public string DeviceName
        {
            get { return _deviceName; }
        }
        //--------------------------------------------------------------

        public float Volume
        {
            get { return _volume; }
            set
            {
                // Assigning the current value returns early, with no validation and no event.
                if (_volume != value)
                {
                    // The bounds are inclusive, so 0 and 1 are accepted and 1.01 throws.
                    if (value < 0 || value > 1)
                    {
                        throw new ArgumentException("The volume value of " + value + " is invalid. It must be between [0,1].");
                    }
                    _volume = value;
                    if (VolumeChanged != null)
                    {
                        // Raised synchronously on the setter's thread after the value is stored,
                        // so a handler that reads Volume sees the new value.
                        VolumeChanged(this, new PeteAudioDeviceVolumeChangedEventArgs(_volume));
                    }
                }
            }
        }

        public bool IsDefault
        {
            get { return _isDefault; }
        }

        public PeteAudioDevice(string device_name, float volume, bool is_default)
        {
            // A null name and an empty name both throw.
            if (String.IsNullOrEmpty(device_name))
            {
                throw new ArgumentException("device_name == null!");
            }
            if (volume < 0 || volume > 1)
            {
                throw new ArgumentException("The volume value of " + volume + " is invalid! It must be between [0,1].");
            }

            _deviceName = device_name;
            _volume = volume;
            _isDefault = is_default;
        }
    }
}
