/*
 * Event data holding a device's new volume.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    public class PeteAudioDeviceVolumeChangedEventArgs : EventArgs
    {
        private float _newVolume;
        public float NewVolume
        {
            get { return _newVolume; }
        }
        public PeteAudioDeviceVolumeChangedEventArgs(float new_volume) 
        {
            // Uses the same inclusive [0,1] range as PeteAudioDevice.Volume, so an out-of-range
            // value cannot be reported.
            if (new_volume < 0 || new_volume > 1)
            {
                 throw new ArgumentException("Volume value " + new_volume + " is invalid. It must be between [0,1].");
            }
            _newVolume = new_volume;
        }
    }
}
