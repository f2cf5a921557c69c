/*
 * Plays the telephony tones (ringback, ringtone, call waiting, busy and dial tone) by creating
 * MediaPlayer objects on the devices named in the audio settings. Every public method only queues
 * a delegate with BeginInvoke and returns at once, so the tone work and all reads and writes of
 * the two player fields happen inside queued delegates. Ringback, call waiting, busy and dial tone
 * share the speakers player, so starting any of them stops whatever is playing there. The ringtone
 * has its own player. Errors are logged and never reach the caller.
 */
using System;
using ZentaTor.LogUtils;
using ZentaTor.PhoneEasyTelephonyEngine.Threading;

namespace ZentaTor.PhoneEasyTelephonyEngine.Audio
{
    public class TelephonyEventMediaPlayer
    {
        /// <summary>
        /// Shared by four tones. It holds the last player started on the speakers, or null after
        /// one of the speakers Stop methods.
        /// </summary>
        private MediaPlayer _speakersDevicePlayer;
        /// <summary>
        /// Used only for the ringtone, so a ringtone is not stopped when a speakers tone starts.
        /// </summary>
        private MediaPlayer _ringingDevicePlayer;
        private Dispatcher _dispatcher;
        private IPeteAudioSettings _audioSettings;

        /// <summary>
        /// Exceptions swallowed in the queued delegates are logged here at High detail under the
        /// MultiTimer category.
        /// </summary>
        private void _logExtendedError(Exception e)
        {
            ApplicationLog<PeteLogCategories>.WriteEntry(e.ToString(), LogDetailLevel.High, PeteLogCategories.MultiTimer);
        }


        public void StartRingback()
        {
            // The delegate is queued rather than run inline, so the method returns before the tone
            // starts and a failure shows up only in the log.
            _dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    // Whichever method started the previous speakers tone, that tone is stopped
                    // before a new player is created.
                    if (_speakersDevicePlayer != null)
                    {
                        // Stop setup first
                        _speakersDevicePlayer.Stop();
                    }

                    // The cast gives null if no speakers device is set or if it is a different
                    // IPeteAudioDevice type. In that case no player is created and the field keeps
                    // the stopped player.
                    PeteAudioDevice speakers = _audioSettings.SpeakersDevice as PeteAudioDevice;
                    if (speakers != null)
                    {
                        // Start ringback tone
                        _speakersDevicePlayer = new MediaPlayer(_dispatcher, speakers, _audioSettings.RingbackToneFileName, true);
                    }
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            });
        }

        //--------------------------------------------------------------

        public void StopRingback()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    if (_speakersDevicePlayer != null)
                    {
                        _speakersDevicePlayer.Stop();
                    }
                    // Cleared so that the next Start method does not stop this player again.
                    _speakersDevicePlayer = null;
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            });
        }

        //--------------------------------------------------------------

        public void StartRingtone()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try 
                {
                    if (_ringingDevicePlayer != null)
                    {
                        // Stop setup first
                        _ringingDevicePlayer.Stop();
                    }

                    // Same cast rule as for the speakers: without a PeteAudioDevice no ringtone
                    // player is created.
                    PeteAudioDevice ringing = _audioSettings.RingingDevice as PeteAudioDevice;
                    if (ringing != null)
                    {
                        // Start ringtone
                        _ringingDevicePlayer = new MediaPlayer(_dispatcher, ringing, _audioSettings.RingToneFileName, true);
                    } 
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            }
            );
        }

        //--------------------------------------------------------------

        public void StopRingtone()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    if (_ringingDevicePlayer != null)
                    {
                        _ringingDevicePlayer.Stop();
                    }
                    _ringingDevicePlayer = null;
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            }
            );
        }

        //--------------------------------------------------------------

        public void StartCallWaiting()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try 
                {
                    if (_speakersDevicePlayer != null)
                    {
                        _speakersDevicePlayer.Stop();
                    }

                    PeteAudioDevice speakers = _audioSettings.SpeakersDevice as PeteAudioDevice;
                    if (speakers != null)
                    {
                        // Follows the same steps as StartRingback, but with the call-waiting tone
                        // file.
                        _speakersDevicePlayer = new MediaPlayer(_dispatcher, speakers, _audioSettings.CallWaitingToneFileName, true);
                    }
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            }
            );
        }

        public void StopCallWaiting()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    if (_speakersDevicePlayer != null)
                    {
                        _speakersDevicePlayer.Stop();
                    }
                    _speakersDevicePlayer = null;
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            }
            );
        }


        public void PlayBusyTone()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    if (_speakersDevicePlayer != null)
                    {
                        _speakersDevicePlayer.Stop();
                    }

                    PeteAudioDevice speakers = _audioSettings.SpeakersDevice as PeteAudioDevice;
                    if (speakers != null)
                    {
                        // Unlike every other tone here, passes false as the last MediaPlayer
                        // argument.
                        _speakersDevicePlayer = new MediaPlayer(_dispatcher, speakers, _audioSettings.BusyToneFileName, false);
                    }
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            }
            );
        }

        //--------------------------------------------------------------

        public void StartDialtone()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    if (_speakersDevicePlayer != null)
                    {
                        _speakersDevicePlayer.Stop();
                    }

                    PeteAudioDevice speakers = _audioSettings.SpeakersDevice as PeteAudioDevice;
                    if (speakers != null)
                    {
                        // Follows the same steps as StartRingback, but with the dial tone file.
                        _speakersDevicePlayer = new MediaPlayer(_dispatcher, speakers, _audioSettings.DialToneFileName, true);
                    }
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            }
            );
        }

        //--------------------------------------------------------------

        public void StopDialtone()
        {
            _dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    if (_speakersDevicePlayer != null)
                    {
                        _speakersDevicePlayer.Stop();
                    }
                    _speakersDevicePlayer = null;
                }
                catch (Exception e)
                {
                    _logExtendedError(e);
                }
            }
            );
        }

        //--------------------------------------------------------------

        public TelephonyEventMediaPlayer(Dispatcher pete_dispatcher, PeteAudioSettings audio_settings)
        {
            // Every public method uses _dispatcher and every Start method uses _audioSettings, so
            // checking here turns a null into an immediate ArgumentNullException.
            if (pete_dispatcher == null)
            {
                throw new ArgumentNullException("pete_dispatcher == null!");
            }
            if (audio_settings == null)
            {
                throw new ArgumentNullException("audio_settings == null!");
            }
            _dispatcher = pete_dispatcher;
            // Requires a PeteAudioSettings but keeps it through the IPeteAudioSettings interface.
            _audioSettings = audio_settings;
        }
    }
}
