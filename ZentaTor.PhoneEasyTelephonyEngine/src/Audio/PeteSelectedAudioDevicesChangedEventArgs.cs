/*
 * Event data for a change of selected audio device, holding the device used before the change and
 * the one used after it.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    public class PeteSelectedAudioDevicesChangedEventArgs : EventArgs
    {
        private PeteAudioDevice _oldDevice;
        private PeteAudioDevice _newDevice;
        //--------------------------------------------------------------

        public PeteAudioDevice OldDevice
        {
            get
            {
                return _oldDevice;
            }
        }
        //--------------------------------------------------------------

        public PeteAudioDevice NewDevice
        {
            get
            {
                return _newDevice;
            }
        }
        //--------------------------------------------------------------

        public PeteSelectedAudioDevicesChangedEventArgs(PeteAudioDevice old_device,
                                                        PeteAudioDevice new_device)
        {
            // Neither argument is checked, so either device may be null and handlers must test
            // both before using them.
            _oldDevice = old_device;
            _newDevice = new_device;
        }
    }
}
