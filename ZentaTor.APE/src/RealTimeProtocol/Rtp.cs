/*
 * Drives a managed RTP stack for one media session. StartReceiver binds a port reserved from the
 * settings' range and receives to the speakers, and StartTransmitter sets the codec and
 * destination and sends from the microphone. The start and stop methods lock on the stack object,
 * and each start returns true at once when the stack already runs with the same port, or with the
 * same codec and destination. The reserved port stays in _port across receiver restarts and is
 * returned to the range only after a failed bind or in Dispose.
 */
using System;
using System.Net;
using System.Threading;
using System.Diagnostics;
using ZentaTor.LogUtils;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.CallManagement;

namespace ZentaTor.APE.RealTimeProtocol
{
    /// <summary>
    /// Contains port and IP address of RTP end-point.
    /// </summary>]
    public interface IRtpSettings
    {
        /// <summary>
        /// The pool from which StartReceiver reserves ports and into which failed or disposed ports
        /// are released.
        /// </summary>
        MediaPortRange MediaPortRange { get; }
        string MicrophoneDeviceName { get; }
        string SpeakersDeviceName { get; }
        /// <summary>
        /// Passed to the stack as the local adapter address on every receiver start.
        /// </summary>
        IPAddress LocalIp { get; }
        /// <summary>
        /// Initial volumes; the constructor copies them, and the volume setters replace the copies
        /// later.
        /// </summary>
        float MicrophoneVolume { get; }
        float SpeakersVolume { get; }
    }

    public enum RtpSessionMode
    {
        SendOnly,
        RecvOnly,
        SendRecv,
        ReservePortOnly
    }

	/// <summary>
	/// RTP Manager.
	/// </summary>
    public class Rtp : IDisposable
    {
        IRtpSettings _settings;

        /// <summary>
        /// Port currently held from the range, or -1 when none is held.
        /// </summary>
        private int _port;

        /// <summary>
        /// Destination from the last StartTransmitter or the property setter; the parameterless
        /// StartTransmitter sends to it again.
        /// </summary>
        private IPEndPoint _RemoteEndPoint;

        /// <summary>
        /// _Codec is the requested codec; _ConfiguredCodec records what _SetTxCodec last applied,
        /// for the early-return check in StartTransmitter.
        /// </summary>
        private SupportedCodec _Codec;
        private SupportedCodec _ConfiguredCodec;
        /// <summary>
        /// Port the stack was last bound to, or -1 after a failed bind; it starts at 0, so the
        /// first StartReceiver never returns early.
        /// </summary>
        private int _ConfiguredPort;
        /// <summary>
        /// Destination the transmitter was last started with, compared by its string form.
        /// </summary>
        private IPEndPoint _ConfiguredRemoteEP;

        private bool _TransmitterStarted = false;
        private bool _ReceiverStarted = false;

        /// <summary>
        /// The media stack; the same object serves as the monitor lock for starting and stopping.
        /// </summary>
        private ManagedRtp.RtpStack _CCNMediaTerm = new ManagedRtp.RtpStack();
        /// <summary>
        /// Last requested volumes, applied again whenever the receiver or transmitter starts.
        /// </summary>
        private float _micVol = 1.0f;
        private float _spkVol = 1.0f;

        /// <summary>
        /// No port is reserved here; the first StartReceiver does that.
        /// </summary>
        public Rtp( IRtpSettings settings )
        {
            if ( settings == null )
            {
                throw new ArgumentNullException( "settings == null!" );
            }

            _settings = settings;
            _port = -1;
            _micVol = settings.MicrophoneVolume;
            _spkVol = settings.SpeakersVolume;

            _CCNMediaTerm.Initialize();            
            // The receive codec uses the same first argument, 0, that _SetTxCodec sends for
            // Autodetect.
            _CCNMediaTerm.SetAudioCodecRX( 0, 20, 0, 0 );
            // Dispose removes this subscription.
            _CCNMediaTerm.TelephonyEventRX += new ManagedRtp.TelephonyEventRXDelegate( _TelephonyEventRX );
        }

        /// <summary>
        /// Casts the stack's tone code straight to DTMF, whose members are valued by ASCII code, so
        /// 35 arrives as Hash; codes outside the enum pass through as undefined DTMF values.
        /// </summary>
        private void _TelephonyEventRX( int tone_ascii_code, int on_time, int off_time )
        {
            if ( DTMFReceived != null )
            {
                DTMFReceived( (DTMF)tone_ascii_code, on_time, off_time );
            }
        }

        /// <summary>
        /// Capsule form of tone sending. Unlike SendDTMF, it skips the _TransmitterStarted check
        /// and always passes false for the inband argument.
        /// </summary>
        private MethodInvocationResult _SendDTMF( ICallbackCapsuleArgs args )
        {
            SendDTMFCallbackArgs callback_args = args as SendDTMFCallbackArgs;

            _CCNMediaTerm.StartDtmfTone( (int)callback_args.DTMF, false, 0, -1 );

            return new MethodInvocationResult();
        }

        /// <summary>
        /// Records the requested codec as configured, then maps it to the stack's own codec
        /// argument. A value outside the four members matches no case: nothing is set on the stack,
        /// yet the value is still recorded as configured.
        /// </summary>
        private void _SetTxCodec()
        {
            _ConfiguredCodec = _Codec;

            switch ( _Codec )
            {
                case SupportedCodec.G711ALaw:
                    _CCNMediaTerm.SetAudioCodecTX( 2, 20, 0, 0, 0, 0 );
                    break;

                case SupportedCodec.G711ULaw:
                    _CCNMediaTerm.SetAudioCodecTX( 4, 20, 0, 0, 0, 0 );
                    break;

                case SupportedCodec.G729A:
                    _CCNMediaTerm.SetAudioCodecTX( 12, 20, 0, 0, 0, 0 );
                    break;

                case SupportedCodec.Autodetect:
                    _CCNMediaTerm.SetAudioCodecTX( 0, 20, 0, 0, 0, 0 );
                    break;
            }
        }

        /// <summary>
        /// Swallows any stack exception, so a volume failure cannot abort a start.
        /// </summary>
        private void _applyMicVolume()
        {
            try
            {
                _CCNMediaTerm.SetMicrophoneVolume( _micVol );
            }
            catch
            {
            }
        }

        private void _applySpkVolume()
        {
            try
            {
                _CCNMediaTerm.SetSpeakerVolume( _spkVol );
            }
            catch
            {
            }
        }

        /// <summary>
        /// The value is stored first so later starts apply it again, even if applying it now fails.
        /// </summary>
        public void SetSpeakersVolume( float value )
        {
            _spkVol = value;
            _applySpkVolume();
        }

        public void SetMicrophoneVolume( float value )
        {
            _micVol = value;
            _applyMicVolume();
        }

        /// <summary>
        /// Starts the RTP receiver.
        /// </summary>
        /// <returns></returns>
        public bool StartReceiver()
        {
            int port;
            bool started, result;

            // Holding the monitor for the whole attempt means concurrent starts and stops on this
            // instance run one at a time.
            Monitor.Enter( _CCNMediaTerm );

            try
            {
                // Already bound to the held port and running, so the stack is left untouched.
                if ( _ConfiguredPort == _port && _ReceiverStarted )
                {
                    result = true;
                }
                else
                {
                    port = 0;

                    // No port is held yet, so one is reserved; the loop below treats -1 as none
                    // available.
                    if ( -1 == _port )
                    {
                        port = _settings.MediaPortRange.ReservePort();
                    }
                    else
                    {
                        port = _port;
                    }

                    started = false;

                    // Each failed bind swaps in a newly reserved port until one starts or the
                    // range yields -1. Example: 5000 fails, 5002 is reserved, 5000 is released,
                    // and 5002 binds, so _port becomes 5002.
                    while ( !started && ( port != -1 ) )
                    {
                        try
                        {
                            _CCNMediaTerm.SetAudioReceivePort( port );
                            _CCNMediaTerm.SetAudioLocalAdapterIP( _settings.LocalIp.ToString() );
                            _CCNMediaTerm.StartRX( _settings.SpeakersDeviceName );

                            _applyMicVolume();

                            _ConfiguredPort = port;
                            started = true;
                        }
                        catch ( System.Exception ex )
                        {
                            _ConfiguredPort = -1;
                            started = false;
                            int failed_port = port;
                            // The next port is reserved while the failed one is still held, so the
                            // range cannot hand the failed port straight back.
                            port = _settings.MediaPortRange.ReservePort();
                            _settings.MediaPortRange.ReleasePort( failed_port );
                            // The held port was just released, so it must no longer count as held.
                            if ( failed_port == _port )
                            {
                                _port = -1;
                            }

                            // Stops any partly started receive before the next try.
                            _CCNMediaTerm.StopRX();
                            ApplicationLog<ApeLogCategories>.WriteEntry(
                                "Could not start RTP receiver:\n" + ex, LogDetailLevel.Level1, ApeLogCategories.Critical_error, 57, EventLogEntryType.Error );
                        }
                    }

                    // On success the port is kept in _port so that restarts rebind it and Dispose
                    // releases it.
                    if ( port != -1 )
                    {

                        _port = port;
                        _ReceiverStarted = true;

                        _applySpkVolume();
                    }
                    else
                    {
                        _ReceiverStarted = false;
                        ApplicationLog<ApeLogCategories>.WriteEntry( "RTP receiver is not running: local port could not be acquired.", LogDetailLevel.Level1, ApeLogCategories.Critical_error, 57, EventLogEntryType.Error );
                    }
                    result = _ReceiverStarted;
                }
            }
            finally
            {
                Monitor.Exit( _CCNMediaTerm );
            }

            return result;
        }

        public void SendDTMF( DTMF dtmf, bool out_of_band )
        {
            if ( _TransmitterStarted )
            {
                // The stack's argument asks for in-band sending, so out_of_band is inverted. Tones
                // are dropped while the transmitter is stopped.
                bool inband_transmission = !out_of_band;

                _CCNMediaTerm.StartDtmfTone( (int)dtmf, inband_transmission, 0, -1 );
            }
        }

        /// <summary>
        /// Stops RTP receiver.
        /// </summary>
        public void StopReceiver()
        {
            // Stops only a running receiver. The port stays reserved in _port, so the next
            // StartReceiver rebinds that same port.
            Monitor.Enter( _CCNMediaTerm );

            try
            {
                if ( _ReceiverStarted )
                {
                    _CCNMediaTerm.StopRX();

                    _ReceiverStarted = false;
                }
            }
            finally
            {
                Monitor.Exit( _CCNMediaTerm );
            }
        }

        /// <summary>
        /// Stops RTP transmitter.
        /// </summary>
        public void StopTransmitter()
        {
            // _RemoteEndPoint and _Codec are kept, so the parameterless StartTransmitter can
            // restart with the same settings.
            Monitor.Enter( _CCNMediaTerm );

            try
            {
                if ( _TransmitterStarted )
                {
                    _CCNMediaTerm.StopTX();

                    _TransmitterStarted = false;
                }
            }
            finally
            {
                Monitor.Exit( _CCNMediaTerm );
            }
        }

        public bool StartTransmitter( IPEndPoint remote_ep, SupportedCodec codec )
        {
            bool result;

            Monitor.Enter( _CCNMediaTerm );

            try
            {
                if
                (
                    _ConfiguredCodec == codec &&
                    _TransmitterStarted &&
                    _ConfiguredRemoteEP != null &&
                    _ConfiguredRemoteEP.ToString() == remote_ep.ToString()
                )
                {
                    result = true;
                }
                else
                {
                    try
                    {
                        // The request is stored before the attempt, so it remains even when the
                        // start fails.
                        _Codec = codec;
                        _RemoteEndPoint = remote_ep;

                        _SetTxCodec();
                        _CCNMediaTerm.SetAudioDestination( _RemoteEndPoint.Address.ToString(), _RemoteEndPoint.Port );
                        try
                        {
                            // If the named microphone throws, the stack is retried with null; only
                            // a second failure reaches the outer catch.
                            _CCNMediaTerm.StartTX( _settings.MicrophoneDeviceName );
                        }
                        catch
                        {
                            _CCNMediaTerm.StartTX( null );
                        }
                        try
                        {
                            _applyMicVolume();
                        }
                        catch
                        {
                        }
                        try
                        {
                            _applySpkVolume();
                        }
                        catch
                        {
                        }
                        // Recorded as configured only after StartTX has returned.
                        _ConfiguredRemoteEP = remote_ep;
                        _TransmitterStarted = true;
                    }
                    catch ( System.Exception ex )
                    {
                        _TransmitterStarted = false;
                        ApplicationLog<ApeLogCategories>
                            .WriteEntry( "Could not start RTP transmitter:\n" + ex, LogDetailLevel.Level1, ApeLogCategories.Critical_error, 0, EventLogEntryType.Error );
                    }

                    result = _TransmitterStarted;
                }
            }
            finally
            {
                Monitor.Exit( _CCNMediaTerm );
            }

            return result;
        }

        /// <summary>
        /// Restarts with the stored endpoint and codec; returns false when no endpoint was ever
        /// set.
        /// </summary>
        public bool StartTransmitter()
        {
            return ( null != _RemoteEndPoint && StartTransmitter( _RemoteEndPoint, _Codec ) );
        }

        #region Properties
        /// <summary>
        /// Setting Codec or RemoteEndPoint does not reconfigure the stack; the change applies at
        /// the next StartTransmitter call.
        /// </summary>
        public SupportedCodec Codec
        {
            get
            {
                return _Codec;
            }
            set
            {
                _Codec = value;
            }
        }

        public IPEndPoint RemoteEndPoint
        {
            get
            {
                return _RemoteEndPoint;
            }
            set
            {
                _RemoteEndPoint = value;
            }
        }

        /// <summary>
        /// -1 until a port is held.
        /// </summary>
        public int LocalPort
        {
            get
            {
                return _port;
            }
        }

        #endregion

        public event DTMFReceivedCallback DTMFReceived;

        // ***************
        // *
        // *  GENUINE API
        // *
        // ***************

        public bool StartPlayingFileTX( string Filename, uint Mode, uint volume, ref int Cookie )
        {
            ApplicationLog<ApeLogCategories>.WriteEntry(
                "StartPlayingFileTX() not implemented in DirectX version of CCNMediaTerm", LogDetailLevel.Level2, ApeLogCategories.Extended_program_logic_logging, 0, EventLogEntryType.Error );

            return false;
        }

        public void StopPlayingFileTX( int Cookie )
        {
            ApplicationLog<ApeLogCategories>.WriteEntry(
                "StopPlayingFileTX() not implemented in DirectX version of CCNMediaTerm", LogDetailLevel.Level2, ApeLogCategories.Extended_program_logic_logging, 0, EventLogEntryType.Error );
        }

        /// <summary>
        /// Reports the inverse of the stack's microphone-enabled flag. Setting true stops the
        /// microphone, and setting false starts it.
        /// </summary>
        public bool Muted
        {
            get
            {
                bool bEnabled = false;
                _CCNMediaTerm.GetMicrophoneEnabled( ref bEnabled );

                return !bEnabled;
            }
            set
            {
                if ( value )
                {
                    _CCNMediaTerm.StopMicrophone();
                }
                else
                {
                    _CCNMediaTerm.StartMicrophone();
                }
            }
        }
        /// <summary>
        /// The token value reported by the stack; Conference and Unconference take such a value.
        /// </summary>
        public uint Token
        {
            get
            {
                uint nToken = 0;
                _CCNMediaTerm.GetToken( ref nToken );

                return nToken;
            }
        }
        /// <summary>
        /// Returns true whenever the stack call returns; failures appear only as exceptions from
        /// the stack.
        /// </summary>
        public bool Conference( uint slaveToken )
        {
            _CCNMediaTerm.Conference( slaveToken );
            return true;
        }

        public bool Unconference( uint slaveToken )
        {
            _CCNMediaTerm.Unconference( slaveToken );
            return true;
        }

        /// <summary>
        /// True when the stack reports this session as conferenced, or else as conference master.
        /// </summary>
        public bool Conferenced
        {
            get
            {
                bool bConferenced = false;
                _CCNMediaTerm.GetConferenced( ref bConferenced );
                if ( !bConferenced )
                {
                    _CCNMediaTerm.GetConferenceMaster( ref bConferenced );
                }
                return bConferenced;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// A new delegate instance still removes the earlier subscription, because delegates
        /// compare equal by target and method. Any held port goes back to the range.
        /// </summary>
        public void Dispose()
        {
			_CCNMediaTerm.TelephonyEventRX -= new ManagedRtp.TelephonyEventRXDelegate(_TelephonyEventRX);
            _CCNMediaTerm.UnInitialize();
            if( _port != -1 )
            {
                _settings.MediaPortRange.ReleasePort( _port );
            }
        }

        #endregion
    }
}
