using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Net;
using ZentaTor.APE;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Misc;
using ZentaTor.LogUtils;
using ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel;
using ZentaTor.PhoneEasyTelephonyEngine.Audio;
using ZentaTor.PhoneEasyTelephonyEngine.Threading;
using Dispatcher = ZentaTor.PhoneEasyTelephonyEngine.Threading.Dispatcher;
using ApeLogCategories = ZentaTor.APE.ApeLogCategories;


namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    /// <summary>
    /// This implementation of <see cref="IPete"/> is 
    /// basically a wrapper for Ape class. The most 
    /// important aspect of this wrapper is that all 
    /// calls to Ape class are dispatched in threads 
    /// other than Ape's so then event sinks can make 
    /// subsequent calls into Ape.
    /// </summary>
    [ComVisible(true)]
    [Guid("1B961C59-1368-44dc-B635-06610CCD9F54")]
    public class Pete : IPete, IPeteCapabilityQueryable, IPeteDiagnostics
    {
        #region Constants
        private const int MaxCallsInConference = 3;
        #endregion

        #region Private data members

        private IPeteStateChangeEvent _stateChangeEventHandler = null;
        private IPeteCapabilitiesChangeEvent _capabilitiesChangeEventHandler = null;
        private INewPeteCallEvent _newPeteCallEventHandler = null;
        private IBlfUpdatedEvent _blfUpdatedEventHandler = null;
        private IVoicemailEvent _voicemailEventHandler = null;
        private IPeteStatusChangeEvent _statusChangeEventHandler = null;
        private Ape _ape = null;
        private ISipProfile _profile = null;
        private SubscriberHost _subscriberHost = null;
        private Dispatcher _dispatcher = null;
        private PeteState _state = PeteState.Idle;
        private PeteStatus _status = PeteStatus.Uninitialized;
        private Object _stateTransitionCritSection = null;
        private List<PeteCall> _peteCalls = null;
        private List<IPeteCall> _ignoreRingingToneMap = null;
        private ISipCredentials _cachedSipCredentials = null;
        private string _lastDialedNumber = null;
        private bool _conferenceAvailable = false;
        private bool _uninitializeWhenIdle = false;
        private string _musicOnHoldUri = string.Empty;
        private string _mwiExtension = string.Empty;
        private int? _mediaPortRangeLow = null;
        private int? _mediaPortRangeHigh = null;
        private bool _allowIncomingCalls = true;
        private IPeteAudioSettings _audioSettings = null;
        private TelephonyEventMediaPlayer _mediaPlayer = null;
        private IPEndPoint _adHocSIPProxy = null;

        #endregion

        #region  Internal classes

        internal class ConsultativeTransferInvokable : InvokableBase
        {
            private PeteCall _heldCall = null;
            private PeteCall _actvCall = null;
            private int _terminatedCallCount = 0;

            private void _terminateOrIncrementCounter()
            {   // both calls must change state to terminated
                _terminatedCallCount++;
                // Both the held call and the active call must report Terminated before the
                // transfer counts as done. The first Terminated only raises the counter from 0 to
                // 1.
                if (_terminatedCallCount >= 2)
                {
                    _heldCall.StateChangeInternal -= _callStateChange;
                    _actvCall.StateChangeInternal -= _callStateChange;
                    FireInvocationTerminated(true);
                }
            }

            private void _callStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                // one of calls can stay intact
                if (e.NewState == PeteCallState.Terminated)
                {
                    _terminateOrIncrementCounter();
                }
                else
                { // well, need to chk other calls substates
                    // incorrect transition from the user perspective - unghold call has closed?
                    _heldCall.StateChangeInternal -= _callStateChange;
                    _actvCall.StateChangeInternal -= _callStateChange;
                    FireInvocationTerminated(false);
                }
            }

            /// <summary>
            /// Returns null if no such call. Also requires operation to succeed.
            /// </summary>
            /// <returns></returns>
            private PeteCall _lookupActiveCall()
            {
                PeteCall ret = null;
                foreach (PeteCall call in Pete._peteCalls)
                {
                    if (call.Direction != PeteCallDirection.ConferenceMaster && !call.IsInConference
                        && call.State == PeteCallState.Active)
                    {
                        ret = call;
                        break;
                    }
                }
                return ret;
            }

            protected override void OnInvoke()
            {
                _actvCall = _lookupActiveCall();
                if (_actvCall != null)
                {
                    _heldCall.StateChangeInternal += _callStateChange;
                    _actvCall.StateChangeInternal += _callStateChange;

                    // check to make sure operation is still valid
                    if (_heldCall.State == PeteCallState.Held && _actvCall.State == PeteCallState.Active)
                    {   // do consultative transfer

                        _heldCall.ApeCall.ConsultativeTransfer(0, _actvCall.ApeCall);
                    }
                    else
                    {
                        _heldCall.StateChangeInternal -= _callStateChange;
                        _actvCall.StateChangeInternal -= _callStateChange;
                        FireInvocationTerminated(false);
                    }
                }
                else
                { // nothing to transfer to, kill the sequence.
                    FireInvocationTerminated(false);
                }
            }

            public ConsultativeTransferInvokable(PeteCall call, Pete pete)
                :
                base(pete, "ConsultativeTransferInvokable")
            {
                // Terminated is accepted as well as Held. The public ConsultativeTransfer checks
                // for Held before queuing, but the call may end before this object is built.
                if (call.State != PeteCallState.Held && call.State != PeteCallState.Terminated)
                {
                    throw new Bug("Attempt to consult. transfer on call which is in the invalid state. State: " +
                        call.State + "; direction: " + call.Direction);
                }
                // Note that this null check comes after the state check, which already
                // dereferences call.
                if (call == null)
                {
                    throw new ArgumentNullException("call == null!");
                }

                _heldCall = call;
            }
        }

        internal class DialInvokable : InvokableBase
        {
            public DialInvokable(Pete pete, string remote_number)
                :
                base(pete, "DialInvokable")
            {
                _remoteNumber = remote_number;
            }

            private string _remoteNumber = null;
            private PeteCall _pendingDialtoneCall = null;

            private void _handleDialtoneCallStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                // The handler is one-shot: it detaches itself on the first state change of the
                // dialtone call after dialing.
                _pendingDialtoneCall.StateChangeInternal -= _handleDialtoneCallStateChange;

                // Call must have transitioned to a different state for this to be called
                if (e.NewState == PeteCallState.Dialtone)
                {
                    throw new Bug("The call must not be in dialtone state at this time - check your logic!");
                }
                FireInvocationTerminated(true);
            }

            private PeteCall _createNewDialtoneCallAndNotify()
            {
                PeteCall ps = new PeteCall(PeteCallDirection.Outgoing, PeteCallState.Dialtone, Pete);

                // Notify corresponding listener
                Pete._peteCalls.Add(ps);
                Pete._subscribeToPeteCall(ps);
                Pete._fireNewPeteCall(ps);
                return ps;
            }

            protected override void OnInvoke()
            {
                // Terminate all dialtones
                if (string.IsNullOrEmpty(_remoteNumber))
                {
                    // The list is copied with ToArray because Close may fire a Terminated change
                    // that removes the call from _peteCalls during the loop.
                    foreach (PeteCall call in Pete._peteCalls.ToArray())
                    {
                        if (call.IsDialtoneCall)
                        {
                            call.Close();
                        }
                    }
                    // An empty number means "go off-hook": every dialtone call is replaced by a
                    // single fresh one, and the step succeeds at once.
                    _createNewDialtoneCallAndNotify();
                    FireInvocationTerminated(true);
                }
                else
                {
                    // Locate a dialtone call
                    PeteCall pete_call = null;
                    foreach (PeteCall ps in Pete._peteCalls)
                    {
                        if (ps.IsDialtoneCall)
                        {
                            pete_call = ps;
                            break;
                        }
                    }
                    if (pete_call == null)
                    {
                        pete_call = _createNewDialtoneCallAndNotify();
                    }

                    _pendingDialtoneCall = pete_call;
                    _pendingDialtoneCall.StateChangeInternal += _handleDialtoneCallStateChange;
                    // Place APE call

                    DialResult dr = Pete._ape.Dial(0, _remoteNumber);
                    // Any result but AsynchronousCallResult (or Ok) is an immediate failure: no APE
                    // call follows. Otherwise completion waits for the dialtone call to leave
                    // Dialtone, or for the invoker to time out.
                    if (dr != DialResult.AsynchronousCallResult && dr != DialResult.Ok)
                    {
                        _pendingDialtoneCall.StateChangeInternal -= _handleDialtoneCallStateChange;
                        _pendingDialtoneCall.Close();
                        FireInvocationTerminated(false);
                    }
                }
            }
        }

        /// <summary>
        /// Pickups an incoming call.
        /// </summary>
        internal class PickupInvokable : InvokableBase
        {
            public PickupInvokable(Pete pete, CallInfo call_info)
                :
                base(pete, "PickupInvokable")
            {
                if (call_info == null)
                {
                    throw new ArgumentNullException("call_info == null!");
                }
                _callInfo = call_info;
            }

            private CallInfo _callInfo = null;
            private PeteCall _pendingDialtoneCall = null;

            private void _handleDialtoneCallStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                _pendingDialtoneCall.StateChangeInternal -= _handleDialtoneCallStateChange;

                // Call must have transitioned to a different state for this to be called
                if (e.NewState == PeteCallState.Dialtone)
                {
                    throw new Bug("The call must not be in dialtone state at this time - check your logic!");
                }
                FireInvocationTerminated(true);
            }

            private PeteCall _createNewDialtoneCallAndNotify()
            {
                PeteCall ps = new PeteCall(PeteCallDirection.Outgoing, PeteCallState.Dialtone, Pete);

                // Notify corresponding listener
                Pete._peteCalls.Add(ps);
                Pete._subscribeToPeteCall(ps);
                Pete._fireNewPeteCall(ps);
                return ps;
            }

            protected override void OnInvoke()
            {
                // Locate a dialtone call
                PeteCall pete_call = null;
                foreach (PeteCall ps in Pete._peteCalls)
                {
                    if (ps.IsDialtoneCall)
                    {
                        pete_call = ps;
                        break;
                    }
                }
                if (pete_call == null)
                {
                    pete_call = _createNewDialtoneCallAndNotify();
                }

                _pendingDialtoneCall = pete_call;
                _pendingDialtoneCall.StateChangeInternal += _handleDialtoneCallStateChange;
                // Place APE call

                bool res = Pete._ape.PickupCall(0, _callInfo.RemoteUrl, _callInfo.CallId);
                if (res == false)
                {
                    _pendingDialtoneCall.StateChangeInternal -= _handleDialtoneCallStateChange;
                    _pendingDialtoneCall.Close();
                    FireInvocationTerminated(false);
                }

            }
        }

        /// <summary>
        /// Conferences one or more calls.
        /// </summary>
        internal class ConferenceInvokable : InvokableBase
        {
            private IEnumerable<PeteCall> _calls = null;

            private void _handleConferenceUnhold(object sender, AsyncInvocationResultEventArgs e)
            {
                FireInvocationTerminated(!(e.IsFailure));
            }

            protected override void OnInvoke()
            {
                // Find conference master

                PeteCall conf_master = Pete._lookupConfMaster();
                if (conf_master == null)
                {
                    // A new conference master starts in Held so that the state check below holds
                    // whether the master is new or already existed.
                    conf_master = new PeteCall(PeteCallDirection.ConferenceMaster, PeteCallState.Held, Pete);

                    Pete._peteCalls.Add(conf_master);
                    Pete._subscribeToPeteCall(conf_master);
                    Pete._fireNewPeteCall(conf_master);
                }

                if (conf_master.State != PeteCallState.Held)
                {
                    throw new Bug("Your logic is failing somewhere as the conference master is not in the held state. The master call state is: "
                        + conf_master.State);
                }

                // Only Held candidates are added, and only while the master holds fewer than
                // MaxCallsInConference (3) calls. Surplus calls stay out of the conference.
                foreach (PeteCall pc in _calls)
                {
                    if (pc.State == PeteCallState.Held && conf_master.CallCount < MaxCallsInConference)
                    {
                        conf_master.AddPeteCall(pc);
                    }
                }

                // Unhold all calls in call vector

                AsyncInvokerSequence seq = new AsyncInvokerSequence("Unhold Conference Sequence");

                // The calls are unheld one by one in a nested sequence. This step's own result
                // follows that sequence's result.
                for (int i = 0; i < conf_master.CallCount; ++i)
                {
                    PeteCall.UnholdInvokable unhold = new PeteCall.UnholdInvokable((PeteCall)conf_master.GetCall(i), Pete);
                    seq.Add(new AsyncInvoker(unhold));
                }
                seq.InvocationTerminated += _handleConferenceUnhold;
                seq.Invoke();
            }

            public ConferenceInvokable(IEnumerable<PeteCall> calls, Pete pete)
                :
                base(pete, "ConferenceInvokable")
            {
                if (pete == null)
                {
                    throw new ArgumentNullException("pete == null!");
                }
                if (calls == null)
                {
                    throw new ArgumentNullException("calls == null!");
                }

                foreach (IPeteCall call in calls)
                {
                    if (call.State != PeteCallState.Held && call.State != PeteCallState.Terminated
                        && call.State != PeteCallState.Active)
                    {
                        throw new Bug("One of the calls cannot be conferenced because it is in the wrong state: "
                            + call.State + ". Ensure you conference only held calls");
                    }
                    if (call.IsInConference)
                    {
                        throw new Bug("One of the calls cannot be conferenced because it is already in a conference!");
                    }
                    if (call.Direction == PeteCallDirection.ConferenceMaster)
                    {
                        throw new Bug("One of the calls cannot be conferenced because it is a conference master!");
                    }
                }
                _calls = calls;
            }
        }

        /// <summary>
        /// Initializes <see cref="Pete"/> object, which means:
        /// * Ape object creation, assigning values from creds.
        /// * Ape object registration.
        /// </summary>
        internal class InitializeInvokable : InvokableBase
        {
            private ISipCredentials _creds = null;

            /// <summary>
            /// Termination is "successful" (i.e. AsyncInvokerTerminationStatus.Complete 
            /// is determined) when either registration suceeded or failed same amount 
            /// of time. The case when ApeState is AwaitingResult means that sequence 
            /// hsa been interrupted but the actual operation has not yet been completed, 
            /// thus, such events are ignored.
            /// </summary>
            /// <param name="old_ape_state"></param>
            /// <param name="new_ape_state"></param>
            /// <param name="registration_error"></param>
            /// <param name="error_text"></param>
            private void _handleRegistrationActivity(ApeState old_ape_state, ApeState new_ape_state,
                RegistrationError registration_error, string error_text)
            {
                // APE raises this event on its own thread, so the work is moved onto the
                // dispatcher before it touches Pete.
                Dispatcher.BeginInvoke(
                    delegate
                    {
                        // The handler is one-shot. Later registration changes are handled by
                        // _handleApeRegistrationActivity once it is subscribed below.
                        Pete._ape.RegistrationActivity -= _handleRegistrationActivity;

                        if (new_ape_state != ApeState.UnRegistered)
                        {
                            // In theory, APE could become registered before its state
                            // is valid in Pete.
                            Pete._subscribeToApe();
                            Pete._initApeProps();
                            Pete._fireCapabilitiesChange();
                            FireInvocationTerminated(true);
                        }
                        else
                        {
                            // Reaching UnRegistered here means registration failed, so APE is
                            // disposed and Pete can later be initialized again from scratch.
                            Pete._ape.Dispose();
                            Pete._ape = null;
                            FireInvocationTerminated(false);
                        }
                        Pete._updateStatus(new_ape_state, registration_error);
                    });
            }

            protected override void OnInvoke()
            {
                // Load Ape state from creds
                Pete._ape = new Ape();
                Pete._ape.RegistrationActivity += _handleRegistrationActivity;

                Pete._ape.Profile = Pete._profile;

                Pete._ape.BindToAllNics = true;
                Pete._ape.Password = _creds.Password;
                Pete._ape.Proxy = _creds.Proxy;
                Pete._ape.UnresolvedRemotePort = _creds.RemotePort;
                Pete._ape.UnresolvedDomain = _creds.DomainName;
                Pete._ape.UserName = _creds.UserName;
                Pete._ape.AdHocSIPProxy = Pete._adHocSIPProxy;
                Pete._ape.AllowIncomingCalls = Pete._allowIncomingCalls;
                Pete._ape.MWIExtension = Pete.MWIExtension;
                // All properties are assigned before ResetNetworking and Register so that APE
                // registers with this configuration.
                Pete._ape.ResetNetworking();

                Pete._ape.Register(0);
            }

            public InitializeInvokable(Pete pete, ISipCredentials creds)
                :
                base(pete, "InitializeInvokable")
            {
                if (creds == null)
                {
                    throw new ArgumentNullException("creds == null!");
                }
                _creds = creds;
            }
        }

        /// <summary>
        /// This sequence baisically does the following:
        /// 1. Hangups all the calls except the conference masters.
        /// 2. Unholds all the held calls and hangups those.
        /// 3. Perform shutdown of a SubscriberHost.
        /// 4. After that, reverts Pete back to uninitialized state.
        /// 
        /// Note that, unlike other sequences, termination status of
        /// this sequence always say whether the operation "succeeded" 
        /// or not, i.e. it is never abnormally terminated due to 
        /// timeout or something. The reason for this is that
        /// although unregistration operation might have timed out or failed,
        /// it is critical for Pete to close.
        /// </summary>
        internal class UninitializeInvokable : InvokableBase
        {
            private void _handleRegistrationActivity(ApeState old_ape_state, ApeState new_ape_state,
                RegistrationError registration_error, string error_text)
            {
                Dispatcher.BeginInvoke(
                    delegate
                    {
                        Pete._ape.RegistrationActivity -= _handleRegistrationActivity;
                        Pete._unsubscribeFromApe();
                        // From nowon we're idle and not working 
                        if (new_ape_state != ApeState.UnRegistered)
                        {
                            throw new Bug("APE made transition to " + new_ape_state +
                                " after un-initialize was called. This is not expected and considered " +
                                "to be a nasty bug. Fix it momentarily!!!");
                        }
                        else
                        {
                            Pete._ape.Dispose();
                            Pete._ape = null;
                            FireInvocationTerminated(true);
                        }
                    }
                );
            }

            protected override void OnInvoke()
            {
                // Note: the only time registration activity handler is invoked is when 
                // some sort of real unregistration took place. This means that 
                // if APE thinks that it is already unregistered, but then actual status of the switch 
                // is inconsistent, the handler won't be invoked so Pete will never un-initialized.

                Pete._ape.RegistrationActivity += _handleRegistrationActivity;
                // When APE is already unregistered, no registration event would arrive, so the
                // handler is called directly to finish the step.
                if (Pete._ape.State == ApeState.UnRegistered)
                {
                    string msg = "Attempt to uninitialize while unregistered - taking shortcut";
                    LogUtils.ApplicationLog<PeteLogCategories>.WriteEntry(msg,
                        LogUtils.LogDetailLevel.Debug,
                        PeteLogCategories.APE,
                        1005,
                        EventLogEntryType.Warning);
                    // This call runs on the dispatcher thread, but the handler posts its body with
                    // BeginInvoke, so it always runs later in the same order.
                    _handleRegistrationActivity(ApeState.UnRegistered, ApeState.UnRegistered,
                        RegistrationError.Success, string.Empty);
                    return;
                }
                else
                {
                    // in calls (or waiting for result) and registered (or waiting for unreg) 
                    Pete._ape.Unregister(0);
                }
            }

            public UninitializeInvokable(Pete pete)
                :
                base(pete, "UninitializeInvokable")
            {
            }
        }


        /// <summary>
        /// This is the base class for AsyncInvokable 
        /// objects which invoke methods from Pete class. Thi abstraction 
        /// helps to create and manage AsyncInvoker objects.
        /// 
        /// Derived classes are responsible for figuring out 
        /// whether an invokable has completed or not by calling
        /// FireInvoaktionTerminated or allowing timeout to 
        /// expire.
        /// </summary>
        internal abstract class InvokableBase : IAsyncInvokable
        {
            protected abstract void OnInvoke();
            protected void FireInvocationTerminated(bool success)
            {
                // Termination is always posted to the dispatcher. The sequence therefore never
                // proceeds while OnInvoke or an APE callback is still on the stack.
                Dispatcher.BeginInvoke(
                    delegate
                    {
                        if (InvocationTerminated != null)
                        {
                            InvocationTerminated(this,
                                new AsyncInvocationResultEventArgs(!success));
                        }
                    }
                 );
            }

            /// <summary>
            /// Retrieves the name of the invokable.
            /// </summary>
            public string Name
            {
                get
                {
                    return _name;
                }
            }


            public void Invoke()
            {
                // OnInvoke always runs on Pete's dispatcher thread and never on the caller's
                // thread, which keeps all Pete state single-threaded.
                Pete.Dispatcher.BeginInvoke(new Work(OnInvoke));
            }

            public event EventHandler<AsyncInvocationResultEventArgs> InvocationTerminated = null;

            /// <summary>
            /// Derived classes use the dispatcher to 
            /// call methods on Pete and to fire 
            /// InvocationTerminated event.
            /// </summary>
            public Dispatcher Dispatcher
            {
                get
                {
                    return _pete._dispatcher;
                }
            }

            /// <summary>
            /// Derived classes use Pete member functions to 
            /// perform appropriate actions.
            /// </summary>
            public Pete Pete
            {
                get
                {
                    return _pete;
                }
            }

            public InvokableBase(Pete pete, string name)
            {
                if (pete == null)
                {
                    throw new ArgumentNullException("pete is null!");
                }
                // An empty name is rejected just like null, because the name identifies the
                // invokable in log messages.
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name is null!");
                }
                _name = name;
                _pete = pete;
            }

            private string _name = null;
            private Pete _pete = null;
        }

        #endregion //  Internal classes


        #region General implementation

        /// <summary>
        /// Creates an invoker sequence using IAsyncInvokable objects 
        /// given in a vector.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="invokables"></param>
        /// <returns></returns>
        private AsyncInvokerSequence _createSequence(string name, IEnumerable<IAsyncInvokable> invokables)
        {
            AsyncInvokerSequence seq = new AsyncInvokerSequence(name);
            foreach (IAsyncInvokable invokable in invokables)
            {
                AsyncInvoker invoker = new AsyncInvoker(invokable);
                seq.Add(invoker);
            }
            return seq;
        }

        /// <summary>
        /// Creates an invoker sequence using IAsyncInvokable objects 
        /// given in a vector and using specified timeout.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="invokables"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private AsyncInvokerSequence _createSequence(string name, TimeSpan timeout, IEnumerable<IAsyncInvokable> invokables)
        {
            AsyncInvokerSequence seq = new AsyncInvokerSequence(name);
            foreach (IAsyncInvokable invokable in invokables)
            {
                AsyncInvoker invoker = new AsyncInvoker(invokable, timeout);
                seq.Add(invoker);
            }
            return seq;
        }

        internal event EventHandler<PeteStateChangedEventArgs> StateChangedInternal = null;
        #endregion


        #region Generic logging and error handling
        /// <summary>
        /// Puts a message about the fact that exception 
        /// has been thrown to the application log.
        /// </summary>
        /// <param name="e"></param>
        private void _logUnhandledException(Exception e)
        {
            ApplicationLog<PeteLogCategories>.WriteEntry(e.ToString(),
                LogDetailLevel.Info,
                PeteLogCategories.General,
                0,
                EventLogEntryType.Error);
        }
        /// <summary>
        /// Handles dispatcher unhandled errors. 
        /// Calls <see cref="_logUnhandledException"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _handleDispatcherError(object sender, UnhandledErrorEventArgs e)
        {
            _logUnhandledException(e.Error);
        }

        #endregion

        #region Startup and shutdown
        private void _createDispatcher()
        {
            _dispatcher = new Dispatcher();
            _dispatcher.UnhandledError += _handleDispatcherError;
        }
        private void _closeDispatcher()
        {
            _dispatcher.Stop();
        }
        #endregion

        #region Subscription to APE activities
        private void _subscribeToApe()
        {
            // Note: Pete's subscription to Ape events must be done 
            // asynchronously

            _ape.CallActivity += _handleApeCallActivity;
            _ape.RegistrationActivity += _handleApeRegistrationActivity;
            _ape.VoiceMail += _fireNewVoicemail;
            _subscriberHost.SetApe(_ape);

            // Since microphone device is not neccessary, it can be null.
            if (_audioSettings.MicrophoneDevice != null)
            {
                _ape.SetMicrophoneDeviceName(_audioSettings.MicrophoneDevice.DeviceName);
                _ape.SetMicrophoneVolume(_audioSettings.MicrophoneDevice.Volume);
                ((PhoneEasyTelephonyEngine.Audio.PeteAudioDevice)_audioSettings.MicrophoneDevice).VolumeChanged += _handleMicrophoneVolumeChanged;
            }

            // Since speakers device is not neccessary, it can be null.
            if (_audioSettings.SpeakersDevice != null)
            {
                _ape.SetSpeakersDeviceName(_audioSettings.SpeakersDevice.DeviceName);
                _ape.SetSpeakersVolume(_audioSettings.SpeakersDevice.Volume);
                ((PhoneEasyTelephonyEngine.Audio.PeteAudioDevice)_audioSettings.SpeakersDevice).VolumeChanged += _handleSpeakersVolumeChanged;
            }

            // Set values of data members which are different for Ape from defaults
            _ape.CodecPriorities.Clear();
            _ape.CodecPriorities.AddRange(((PeteAudioSettings)_audioSettings).CodecPriorities);
        }

        private void _unsubscribeFromApe()
        {
            _ape.CallActivity -= _handleApeCallActivity;
            _ape.RegistrationActivity -= _handleApeRegistrationActivity;
            _ape.VoiceMail -= _fireNewVoicemail;

            // Note that handlers are removed only when both devices exist, while subscription
            // happens per device.
            if (_audioSettings.MicrophoneDevice != null && _audioSettings.SpeakersDevice != null)
            {
                ((PeteAudioDevice)_audioSettings.MicrophoneDevice).VolumeChanged -= _handleMicrophoneVolumeChanged;
                ((PeteAudioDevice)_audioSettings.SpeakersDevice).VolumeChanged -= _handleSpeakersVolumeChanged;
            }
        }

        #endregion

        #region Monitoring APE activities
        /// <summary>
        /// Updates Pete's status according to a new APE's state 
        /// and a reason.
        /// </summary>
        /// <param name="new_ape_state"></param>
        /// <param name="registration_error"></param>
        private void _updateStatus(ApeState new_ape_state, RegistrationError registration_error)
        {
            // NoAudioDevices takes priority over every registration outcome. Only
            // _handleAudioDevicesUpdated may leave this status.
            if (_status == PeteStatus.NoAudioDevices)
            {
                return;
            }

            PeteStatus old_status = _status;
            PeteStatus new_status = _status;
            // With no error, only Registered or UnRegistered change the status. Intermediate APE
            // states keep the previous status.
            if (registration_error == RegistrationError.Success)
            {
                if (new_ape_state == ApeState.Registered)
                {
                    new_status = PeteStatus.Initialized;
                }
                else if (new_ape_state == ApeState.UnRegistered)
                {
                    new_status = PeteStatus.Uninitialized;
                }
            }
            else if (registration_error == RegistrationError.NetworkUnavailable)
            {
                new_status = PeteStatus.ServerUnavailable;
            }
            else if (registration_error == RegistrationError.WrongCredentials)
            {
                new_status = PeteStatus.BadCredentials;
            }
            else if (registration_error == RegistrationError.Forbidden)
            {
                new_status = PeteStatus.Forbidden;
            }
            else if (registration_error == RegistrationError.UnknownPermanentError)
            {
                new_status = PeteStatus.Bug;
            }
            _status = new_status;
            // The event fires only on a real change. Repeated registration refreshes with the same
            // outcome are silent.
            if (old_status != new_status)
            {
                _fireStatusChange(old_status, new_status);
            }
        }

        private void _handleApeRegistrationActivity(ApeState old_ape_state, ApeState new_ape_state,
            RegistrationError registration_error, string error_text)
        {
            // The status update is queued to the dispatcher, but the capabilities event is also
            // queued, so it runs after the update.
            _dispatcher.BeginInvoke(
                delegate
                {
                    _updateStatus(new_ape_state, registration_error);
                });
            _fireCapabilitiesChange();
        }


        /// <summary>
        /// Audio devices might have been updated for no reason,
        /// so we handle all possible cases in the following mannter:
        /// 1. If Pete has been updated to NoAudioDevices state, and now 
        /// audio devices are avaialble, Pete is transitioned to Uninitialized.
        /// 2. If Pete has transitioned to NoAudioDevices state, the Ape object 
        /// is uninitialized (if initialized) and Pete is fired a status change event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _handleAudioDevicesUpdated(object sender, EventArgs e)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    bool has_audio_devices = ((PeteAudioSettings)_audioSettings).HasAudioDevices;
                    // Devices coming back moves Pete to Uninitialized, and it re-initializes
                    // automatically only if credentials were cached by Initialize.
                    if (_status == PeteStatus.NoAudioDevices)
                    {
                        if (has_audio_devices)
                        {
                            _status = PeteStatus.Uninitialized;
                            _fireStatusChange(PeteStatus.NoAudioDevices, PeteStatus.Uninitialized);
                            _fireCapabilitiesChange();
                            // Also, initialize if only we have sip credentials
                            if (_cachedSipCredentials != null)
                            {
                                _runInitializationSequence();
                            }

                        }
                    }
                    else  // if current status is VALID
                    {
                        if (!has_audio_devices)
                        {
                            // Set new status
                            PeteStatus old_status = _status;
                            _status = PeteStatus.NoAudioDevices;
                            _fireStatusChange(old_status, _status);
                            _fireCapabilitiesChange();

                            // Invoke uninitialize
                            lock (_stateTransitionCritSection)
                            {
                                // _executeSequence rejects a new sequence while Pete is Working, so
                                // then _handleSequenceTerminated starts the un-initialization (this
                                // runs on the dispatcher, which must stay free to end that sequence).
                                _uninitializeWhenIdle = State != PeteState.Idle;
                                // We must only uninitialize if we're registered
                                if (_ape != null && !_uninitializeWhenIdle)
                                {
                                    AsyncInvokerSequence sequence = new AsyncInvokerSequence("Un-initialization sequence");
                                    _composeUnitilializationSequence(sequence);
                                    _executeSequence(sequence);
                                }
                            }
                        }
                    }
                }
            );
        }

        /// <summary>
        /// This method listens to the selected device updates and 
        /// if Ape is already created and there's a new device 
        /// then this method assigns it to Ape. 
        /// 
        /// Note that we don't even listen to the events the have been received if the new devices 
        /// are null. This is because the APE is bound to the devices.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _handleSelectedAudioDevicesChanged(object sender, PeteSelectedAudioDevicesChangedEventArgs e)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    // handle re-binding of APE to new audio devices.
                    if (_ape != null && e.NewDevice != null)
                    {
                        // Rebinding happens only when the name APE uses differs from the selected
                        // device, so a repeated event does not reset the volume.
                        if (_audioSettings.SpeakersDevice != null && _ape.RtpSettings.SpeakersDeviceName != _audioSettings.SpeakersDevice.DeviceName)
                        {
                            _ape.SetSpeakersDeviceName(_audioSettings.SpeakersDevice.DeviceName);
                            _ape.SetSpeakersVolume(_audioSettings.SpeakersDevice.Volume);
                            if (e.OldDevice != null)
                            {
                                e.OldDevice.VolumeChanged -= _handleSpeakersVolumeChanged;
                            }
                            e.NewDevice.VolumeChanged += _handleSpeakersVolumeChanged;
                        }
                        if (_audioSettings.MicrophoneDevice != null && _ape.RtpSettings.MicrophoneDeviceName != _audioSettings.MicrophoneDevice.DeviceName)
                        {
                            _ape.SetMicrophoneDeviceName(_audioSettings.MicrophoneDevice.DeviceName);
                            _ape.SetMicrophoneVolume(_audioSettings.MicrophoneDevice.Volume);
                            if (e.OldDevice != null)
                            {
                                e.OldDevice.VolumeChanged -= _handleMicrophoneVolumeChanged;
                            }
                            e.NewDevice.VolumeChanged += _handleMicrophoneVolumeChanged;
                        }
                    }
                }
            );
        }

        private void _handleSpeakersVolumeChanged(object sender, PeteAudioDeviceVolumeChangedEventArgs e)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_ape != null)
                    {
                        _ape.SetSpeakersVolume(e.NewVolume);
                    }
                }
            );
        }

        private void _handleMicrophoneVolumeChanged(object sender, PeteAudioDeviceVolumeChangedEventArgs e)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_ape != null)
                    {
                        _ape.SetMicrophoneVolume(e.NewVolume);
                    }
                }
            );
        }

        private void _handleAudioCodecPrioritiesUpdated(object sender, AudioCodecPrioritiesEventArgs e)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_ape != null)
                    {
                        _ape.CodecPriorities.Clear();
                        _ape.CodecPriorities.AddRange(e.CodecPriorities);
                    }
                }
            );
        }


        #endregion

        #region Monitoring PETE call state changes and updating sounds

        // Sound events which can be invoked from this delegate should be idempotent!
        // Right now we're just calling them all - performance doesn't matter at this stage
        private void _playAppropriateSound()
        {
            // Tones are chosen by priority: dialtone, then ringback, then incoming ring. Each
            // start and stop call is expected to be idempotent, since this runs on every call
            // state change.
            if (_peteCalls.Count > 0)
            {
                bool dialtone_present = false;
                bool active_present = false;
                bool ringing_incoming_present = false;
                bool ringing_outgoing_present = false;

                foreach (IPeteCall call in _peteCalls)
                {
                    active_present |= call.State == PeteCallState.Active;
                    dialtone_present |= call.State == PeteCallState.Dialtone;

                    // NOTE: we don't play ringtone for incoming calls which user has explicitly answered
                    ringing_incoming_present |= call.State == PeteCallState.Ringing
                        && call.Direction == PeteCallDirection.Incoming && !(_ignoreRingingToneMap.Contains(call));

                    ringing_outgoing_present |= call.State == PeteCallState.Ringing
                        && call.Direction == PeteCallDirection.Outgoing;
                }

                if (dialtone_present)
                {
                    _mediaPlayer.StartDialtone();
                }
                else if (ringing_outgoing_present)
                {
                    // need to play ringback 
                    _mediaPlayer.StartRingback();
                }
                else if (ringing_incoming_present)
                {
                    // need to play ringtone, and call waiting, if there's already an active call
                    if (active_present)
                    {
                        _mediaPlayer.StopRingtone();
                        _mediaPlayer.StartCallWaiting();
                    }
                    else
                    {
                        // A call-waiting tone left from an active call that has ended stops.
                        _mediaPlayer.StopCallWaiting();
                        _mediaPlayer.StartRingtone();
                    }
                }
                else  // nothing is ringing, nothing in dialtone, stop all sounds
                {
                    _mediaPlayer.StopRingback();
                    _mediaPlayer.StopRingtone();
                    _mediaPlayer.StopDialtone();
                    _mediaPlayer.StopCallWaiting();
                }
            }
            else  // no calls, stop all sounds
            {
                _mediaPlayer.StopRingback();
                _mediaPlayer.StopRingtone();
                _mediaPlayer.StopDialtone();
                _mediaPlayer.StopCallWaiting();
            }
        }
        private void _handlePeteCallStateChange(object sender, PeteCallStateChangeEventArgs e)
        {
            // The tone and the conference availability are computed before the terminated call is
            // removed below. A call just reported Terminated is not counted as Active or Ringing,
            // so the result is the same.
            _playAppropriateSound();
            _conferenceAvailable = _isConferenceAvailable();
            PeteCall ps = sender as PeteCall;
            // An outgoing call ended unanswered while no command of the user runs (such as a
            // hang-up): the far end refused it or did not answer.
            if (e.OldState == PeteCallState.Ringing && e.NewState == PeteCallState.Terminated
                && ps.Direction == PeteCallDirection.Outgoing && _state == PeteState.Idle)
            {
                _mediaPlayer.PlayBusyTone();
            }
            // Unsubscribe and remove terminated call.
            if (ps.State == PeteCallState.Terminated)
            {
                // Terminated calls are removed from both lists so that later lookups and tone
                // decisions never see them.
                _peteCalls.Remove(ps);
                _ignoreRingingToneMap.Remove(ps);
                ps.StateChangeInternal -= _handlePeteCallStateChange;
            }
        }
        private void _subscribeToPeteCall(PeteCall call)
        {
            // The tone is re-evaluated here because the call has already been added to _peteCalls
            // by the caller.
            _playAppropriateSound();
            call.StateChangeInternal += _handlePeteCallStateChange;
        }

        #endregion

        #region Monitoring APE activities
        /// <summary>
        /// A high-level event handler for APE call activities is 
        /// going to be useful only for new calls. Pete call state update 
        /// handler is responsible for dealing with call updates.
        /// </summary>
        /// <param name="ape_call"></param>
        /// <param name="event_type"></param>
        private void _handleApeCallActivity(SipCall ape_call, CallActivityType event_type)
        {
            // Only StateChanged and StopRingbackTone are acted on; other types are ignored.
            if (event_type == CallActivityType.StateChanged)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        // locate pete call
                        PeteCall pete_call = null;
                        foreach (PeteCall pc in _peteCalls)
                        {
                            if (pc.ApeCall == ape_call)
                            {
                                pete_call = pc;
                                break;
                            }
                        }
                        // If the call is found then notify it otherwise wrap up
                        // in a new PeteCall
                        if (pete_call != null)
                        {
                            pete_call.HandleApeCallStateChange();
                        }
                        else if (ape_call.Direction == SipCallDirection.Incoming)
                        {
                            // look for device-related reasons to not create call object
                            if (ape_call.State != SipCallState.Terminated)
                            {
                                // We don't hangup calls right here, as Pete does not have 
                                // anything to do with call signaling after the call has left ringing 
                                // state - we simply won't create a call and wait for it to be terminated
                                // by Ape.

                                PeteCall pc = new PeteCall(PeteCallDirection.Incoming, PeteCallState.Ringing, this);
                                pc.ApeCall = ape_call;
                                _peteCalls.Add(pc);
                                _subscribeToPeteCall(pc);
                                _fireNewPeteCall(pc);
                            }
                        }
                        else
                        {
                            // Locate a dialtone call
                            PeteCall dialtone_call = null;
                            foreach (PeteCall pc in _peteCalls)
                            {
                                if (pc.IsDialtoneCall)
                                {
                                    dialtone_call = pc;
                                    break;
                                }
                            }
                            // An outgoing APE call is matched to the first dialtone call, which
                            // DialInvokable or PickupInvokable created before calling APE.
                            if (dialtone_call != null)
                            {
                                dialtone_call.ApeCall = ape_call;
                                dialtone_call.HandleApeCallStateChange();
                            }
                            else
                            {
                                throw new Bug("An outgoing APE call was placed while there is no a dialtone Pete call. Look for logic violation!");
                            }
                        }
                        _fireCapabilitiesChange();
                    });
            }
            else if (event_type == CallActivityType.StopRingbackTone)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        _mediaPlayer.StopRingback();
                    });
            }
        }
        #endregion // APE activities

        #region Monitoring SubscriberHost activities and updating Blf info
        /// <summary>
        /// Passes a new BLF status on to the listener.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _handleBlfUpdates(object sender, PeteBlfEventArgs e)
        {
            _fireBlfUpdate(e.Blf);
        }

        #endregion

        #region Firing events

        private void _fireBlfUpdate(IPeteBlf blf)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_blfUpdatedEventHandler != null)
                    {
                        _blfUpdatedEventHandler.HandleBlfUpdate(blf);
                    }
                });
        }
        private void _fireStateChange(PeteState old_state, PeteState new_state)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (StateChangedInternal != null)
                    {
                        StateChangedInternal(this,
                            new PeteStateChangedEventArgs(old_state, new_state));
                    }

                    if (_stateChangeEventHandler != null)
                    {
                        _stateChangeEventHandler.HandleStateChange(old_state, new_state);
                    }
                });
        }
        private void _fireStatusChange(PeteStatus old_status, PeteStatus new_status)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_statusChangeEventHandler != null)
                    {
                        _statusChangeEventHandler.HandleStatusChange(old_status, new_status);
                    }
                });

        }
        private void _fireCapabilitiesChange()
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_capabilitiesChangeEventHandler != null)
                    {
                        _capabilitiesChangeEventHandler.HandleCapabilitiesChanged(_getCurrentCapabilities());
                    }
                });
        }
        private void _fireNewPeteCall(IPeteCall new_pete_call)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_newPeteCallEventHandler != null)
                    {
                        _newPeteCallEventHandler.HandleNewPeteCall(new_pete_call);
                    }
                });
        }
        #endregion

        #region Capabilities Evaluation
        /// <summary>
        /// Conference master calls constitute a conference call by themselves, so the rules are the following:
        /// 
        /// 0. If the current number of calls in conference is zero, and there are at least two calls which 
        /// at the same time 
        /// * are not conference masters
        /// * are not in conference
        /// * in a active or a hold state
        /// then return true.
        /// 
        /// 1. If the current number of calls in conference is less than <see cref="MaxCallsInConference"/> 
        /// and at least one call is:
        /// * not a conference master
        /// * not in a conference
        /// * in a correct state
        /// then return true; return false otherwise.
        /// </summary>
        /// <returns></returns>
        private bool _isConferenceAvailable()
        {
            List<PeteCall> candidates = _getCandidatesForConf();
            PeteCall master = _lookupConfMaster();

            if (master == null)
            {
                // With no master, from 2 to MaxCallsInConference (3) free Active or Held calls are
                // needed. For example, 4 candidates gives false.
                return (candidates.Count >= 2 && candidates.Count <= MaxCallsInConference);
            }
            else
            {
                // With a master, the total must still fit. For example, a master with 2 calls plus
                // 1 candidate gives 3 and is allowed; plus 2 candidates gives 4 and is refused.
                return (candidates.Count > 0 && (candidates.Count + master.CallCount) <= MaxCallsInConference);
            }
        }

        /// <summary>
        /// Evaluates current capabilities.
        /// </summary>
        /// <returns></returns>
        private PeteCapabilities _getCurrentCapabilities()
        {
            PeteCapabilities capabilities = PeteCapabilities.Empty;

            bool has_audio_devices;
            // Capabilities are read under the state lock so that _state cannot change to Working
            // part-way through the evaluation.
            lock (_stateTransitionCritSection)
            {
                has_audio_devices = ((PeteAudioSettings)_audioSettings).HasAudioDevices;
                // While a sequence is Working, nothing is offered, not even Initialize.
                if (_state == PeteState.Idle)
                {
                    if (has_audio_devices)
                    {
                        if (_ape == null || _ape.State == ApeState.UnRegistered)
                        {
                            capabilities = PeteCapabilities.Initialize;
                        }
                        else
                        {
                            capabilities |= PeteCapabilities.Initialize | PeteCapabilities.Uninitialize;  // these are always supported when we've got Ape

                            if (_ape.State == ApeState.Registered)
                            {
                                capabilities |= PeteCapabilities.Dial |
                                       PeteCapabilities.Pickup |
                                       PeteCapabilities.Unpark |
                                       PeteCapabilities.CallForward;

                                if (_conferenceAvailable)
                                {
                                    capabilities |= PeteCapabilities.Conference;
                                }
                                // Redial is offered once any non-empty number has been dialed.
                                if (!string.IsNullOrEmpty(_lastDialedNumber))
                                {
                                    capabilities |= PeteCapabilities.Redial;
                                }
                            }
                        }
                    }
                }
            }
            return capabilities;
        }

        /// <summary>
        /// Just enumerates all IPeteCalls in the vector of 
        /// calls an picks up those which are not conference masters 
        /// and are in the correct state <see cref="PeteCallState.Active"/> or <see cref="PeteCallState.Held"/>.
        /// </summary>
        /// <returns></returns>
        private List<PeteCall> _getCandidatesForConf()
        {
            List<PeteCall> retval = new List<PeteCall>();
            foreach (PeteCall pc in _peteCalls)
            {
                if (pc.Direction != PeteCallDirection.ConferenceMaster && !(pc.IsInConference))
                {
                    if (pc.State == PeteCallState.Active || pc.State == PeteCallState.Held)
                    {
                        retval.Add(pc);
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Searches for IPeteCall whose direction is IPeteCallDirection.ConferenceMaster, which it finds, it returns. If there's no such
        /// call, returns null.
        /// </summary>
        private PeteCall _lookupConfMaster()
        {
            PeteCall retval = null;

            foreach (IPeteCall ipc in _peteCalls)
            {
                if (ipc.Direction == PeteCallDirection.ConferenceMaster)
                {
                    retval = ipc as PeteCall;
                    break;
                }
            }

            return retval;
        }
        #endregion
        #region Commands


        /// <summary>
        /// Handles termination of a sequence and whether it has succeeded (either complete or timeout).
        /// The algorithm is the following: just transition back to Idle and fire event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _handleSequenceTerminated(object sender, AsyncInvocationResultEventArgs e)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    lock (_stateTransitionCritSection)
                    {
                        // Cannot make a transition if we're in call 
                        // or if the sequence has been termianted abnormally.
                        if (_state != PeteState.Working)
                        {
                            string msg = "Sequence " + (sender as IAsyncInvokable).Name +
                            " has terminated while Pete is not Working! Fix it quickly!";
                            throw new Bug(msg);
                        }
                        // Work completed one way or the other
                        _state = PeteState.Idle;
                        _fireStateChange(PeteState.Working, PeteState.Idle);
                        _fireCapabilitiesChange();
                        // Let waiters know about it as well
                        Monitor.PulseAll(_stateTransitionCritSection);
                        // Audio devices vanished while the sequence ran (_handleAudioDevicesUpdated).
                        if (_uninitializeWhenIdle && _status == PeteStatus.NoAudioDevices && _ape != null)
                        {
                            AsyncInvokerSequence uninitialization = new AsyncInvokerSequence("Un-initialization sequence");
                            _composeUnitilializationSequence(uninitialization);
                            _executeSequence(uninitialization);
                        }
                        _uninitializeWhenIdle = false;

                        // log failure if it is not a success.
                        AsyncInvokerSequence seq = sender as AsyncInvokerSequence;
                        if (seq != null)
                        {
                            if (seq.TerminationStatus == AsyncInvokerTerminationStatus.Timeout)
                            {
                                string msg = string.Format("Timeout doing {0}", seq.Name);
                                LogUtils.ApplicationLog<PeteLogCategories>.WriteEntry(msg,
                                    LogUtils.LogDetailLevel.Info,
                                    PeteLogCategories.Pete,
                                    0,
                                    EventLogEntryType.Error);
                            }
                        }
                        else
                        {
                            string msg = string.Format("_handleSequenceTerminated sender is {0}",
                                (sender != null ? sender.GetType().Name : "NULL"));
                            LogUtils.ApplicationLog<PeteLogCategories>.WriteEntry(msg,
                                LogUtils.LogDetailLevel.Info,
                                PeteLogCategories.Pete,
                                0,
                                EventLogEntryType.Error);
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Executes a given IAsyncInvoker Sequence, making a 
        /// transition from Idle to Working state.
        /// </summary>
        /// <param name="sequence">Invoker sequence object</param>
        private void _executeSequence(AsyncInvokerSequence sequence)
        {
            bool do_invoke = false;

            lock (_stateTransitionCritSection)
            {
                // Cannot make a transition if we're in call or executing another seq.
                if (_state != PeteState.Idle)
                {
                    string msg = string.Format(
                        "Sequence " + sequence.Name + " has been executed while Pete is not Idle!");
                    LogUtils.ApplicationLog<PeteLogCategories>.WriteEntry(msg,
                        LogUtils.LogDetailLevel.Debug,
                        PeteLogCategories.Pete,
                        777,
                        EventLogEntryType.Warning);
                }
                else
                {
                    _state = PeteState.Working;
                    _fireStateChange(PeteState.Idle, PeteState.Working);
                    _fireCapabilitiesChange();
                    do_invoke = true;
                }
            }
            // The sequence is started outside the lock because InvocationTerminated can come back
            // through the dispatcher and take the lock.
            if (do_invoke)
            {
                sequence.InvocationTerminated += _handleSequenceTerminated;
                sequence.Invoke();
            }
        }

        #endregion Commands

        #region Voicemail
        /// <summary>
        /// This method is a point where a Pete's clients 
        /// receives new voicemail events.
        /// Actually, clients' event handlers 
        /// are fired in the user dispatcher 
        /// thread context.
        /// </summary>
        private void _fireNewVoicemail(bool msg_waiting, int unread_msg_count, int old_msg_count, int urgent_unread_msg_count, int urgent_old_msg_count)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (_voicemailEventHandler != null)
                    {
                        _voicemailEventHandler.HandleVoicemail(new VoicemailInfo(msg_waiting, unread_msg_count, old_msg_count, urgent_unread_msg_count, urgent_old_msg_count));
                    }
                });
        }

        #endregion Voicemail

        #region APE properties support
        /// <summary>
        /// Initializes global APE proerties.
        /// </summary>
        private void _initApeProps()
        {
            // Initialize MOH URI string in APE; APE takes the bare extension ("sip:500" gives "500")
            _ape.MohExtension = System.Text.RegularExpressions.Regex.Replace(_musicOnHoldUri, "^sip:", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            _ape.MWIExtension = _mwiExtension;
            // A stored port bound is applied to every new APE. The setters write straight to a
            // live APE instead.
            if (_mediaPortRangeLow != null)
            {
                _ape.MediaPortRange.MinPort = (int)_mediaPortRangeLow;
            }
            if (_mediaPortRangeHigh != null)
            {
                _ape.MediaPortRange.MaxPort = (int)_mediaPortRangeHigh;
            }
        }
        #endregion APE properties support

        /// <summary>
        /// Composes an Uninitialized sequence and add it into a given vector, which is assumed to be already initalized.
        /// </summary>
        /// <param name="sequence"></param>
        private void _composeUnitilializationSequence(AsyncInvokerSequence sequence)
        {
            // 1. Close all the calls except one in conference.
            foreach (PeteCall call in _peteCalls)
            {
                // Held calls are excluded from this first pass. Each one is unheld and then hung
                // up in the second pass.
                if (call.Direction != PeteCallDirection.ConferenceMaster &&
                    call.State != PeteCallState.Held)
                {
                    PeteCall.HangupInvokable hi = new PeteCall.HangupInvokable(call, this);
                    sequence.Add(new AsyncInvoker(hi));
                }
            }

            // 2. Unhold all the calls which are Held and hangup them
            foreach (PeteCall call in _peteCalls)
            {
                if (call.Direction != PeteCallDirection.ConferenceMaster &&
                    call.State == PeteCallState.Held)
                {
                    PeteCall.UnholdInvokable ui = new PeteCall.UnholdInvokable(call, this);
                    sequence.Add(new AsyncInvoker(ui));

                    PeteCall.HangupInvokable hi = new PeteCall.HangupInvokable(call, this);
                    sequence.Add(new AsyncInvoker(hi));
                }
            }

            // The subscriber host is shut down before unregistering, while APE is still usable.
            sequence.Add(new AsyncInvoker(_subscriberHost.ShutdownInvokable, PeteTimeouts.SubscriberHostShutdown));

            // 3. Unregister from SIP Proxy.
            UninitializeInvokable uei = new UninitializeInvokable(this);
            // The un-registration step gets Int32.MaxValue milliseconds (about 24.8 days), which
            // in practice means it never times out. Pete only returns to Idle when this step
            // reports, and that happens only once APE has really unregistered.
            sequence.Add(new AsyncInvoker(uei, TimeSpan.FromMilliseconds(2147483647)));
        }

        /// <summary>
        /// Creates initialization sequence and runs it.
        /// </summary>
        private void _runInitializationSequence()
        {
            AsyncInvokerSequence sequence = new AsyncInvokerSequence("Initialization Sequence");
            // When APE is still active, it is torn down in the same sequence before a new one is
            // created.
            if (_ape != null && _ape.State != ApeState.UnRegistered)
            {
                _composeUnitilializationSequence(sequence);
            }
            InitializeInvokable ii = new InitializeInvokable(this, _cachedSipCredentials);

            // Wait more before registered, because we're waiting for complicated reply about authentication.
            AsyncInvoker aii = new AsyncInvoker(ii, TimeSpan.FromMilliseconds(60000));
            sequence.Add(aii);
            _executeSequence(sequence);
        }

        #region Commands

        /// <summary>
        /// Capabilities are returned as no operation if this method is called 
        /// before Initialize completes.
        /// </summary>
        /// <returns></returns>
        public PeteCapabilities QueryCapabilities()
        {
            return _getCurrentCapabilities();
        }

        /// <remarks>
        /// This method returns uninitialized capabilities, so <see cref="PeteCapabilities.Initialize"/>,
        /// if, as in this method the Ape object doesn't exist.
        /// </remarks>
        /// <param name="creds">Creds object to store if the initialization has been done the first time.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when an argument is null.
        /// </exception>
        /// <seealso cref="Uninitialize"/>
        /// <see cref="Pete._runInitializationSequence"/>
        public void Initialize(ISipCredentials creds)
        {
            if (creds == null)
            {
                throw new ArgumentNullException("creds == null!");
            }
            Work w = delegate
            {
                // Is this call an attempt to initialize because we've not been initialized the first time
                // or to re-initialize (this should not happen, and might be a bug in higher-level logic?)
                bool is_reinit = (_cachedSipCredentials != null && creds.DisplayName == _cachedSipCredentials.DisplayName
                    && creds.DomainName == _cachedSipCredentials.DomainName && creds.Password == _cachedSipCredentials.Password
                    && creds.Proxy == _cachedSipCredentials.Proxy && creds.RemotePort == _cachedSipCredentials.RemotePort && creds.UserName == _cachedSipCredentials.UserName);

                // Cache this object, we're gonna work with it and maybe re-initialize using it
                _cachedSipCredentials = creds;

                if (_status == PeteStatus.NoAudioDevices)  // if there are no audio devices, we must stay Uninitialized
                {
                    // This fires with equal old and new values so that clients hear the current
                    // NoAudioDevices status even though nothing changed.
                    _fireStatusChange(_status, _status);
                }
                else
                {
                    if (!is_reinit)
                    {
                        _runInitializationSequence();
                    }
                    else
                    {
                        // it is not allowed to re-initialize (unless for some reason there are no devices), 
                        // so status
                        // remains unchanged
                    }
                }
            };
            _dispatcher.BeginInvoke(w);
        }

        /// <summary>
        /// Cached credentials are set to null here and other credentials 
        /// can be set only through new invokement of Initialize.
        /// </summary>
        /// <remarks>
        /// This method returns initialized capabilities, which is either <see cref="PeteCapabilities.Empty"/>,
        /// if the state is Working, or something that does not contain Initialize.
        /// </remarks>
        /// <seealso cref="Initialize"/>
        /// <see cref="Pete._runInitializationSequence"/>
        public void Uninitialize()
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    // Check if APE is initialized or at least is registered or in transition towards becoming registered,
                    // otherwise it is not required to unregister

                    if (_ape != null && _ape.State != ApeState.UnRegistered)
                    {
                        // Credentials are cleared in both branches, so a later return of the audio
                        // devices does not re-initialize automatically.
                        _cachedSipCredentials = null;
                        AsyncInvokerSequence seq = new AsyncInvokerSequence("Un-initialization sequence");
                        _composeUnitilializationSequence(seq);
                        _executeSequence(seq);
                    }
                    else
                    {
                        _cachedSipCredentials = null;
                        _updateStatus(ApeState.UnRegistered, RegistrationError.Success);
                    }
                }
            );
        }

        /// <summary>
        /// This mechanism doesn't handle directly Ape method invocation 
        /// because it is assumed that if Ape is uninitialized, this value is going to be 
        /// taken into account anyway when it is initialized, so pushed tot he uninitialized 
        /// Ape object.
        /// </summary>
        public bool AllowIncomingCalls
        {
            get
            {
                return _allowIncomingCalls;
            }
            set
            {
                try
                {
                    // This uses a synchronous Invoke so that the getter sees the new value as soon
                    // as the setter returns.
                    _dispatcher.Invoke(
                        delegate
                        {
                            if (_ape != null)
                            {
                                _ape.AllowIncomingCalls = value;
                            }
                            _allowIncomingCalls = value;
                        }
                    );
                }
                catch (WorkAbortedException)
                {
                    // it is safe to just ignore this event as the closedown will take care of permission to receive calls.
                }
            }
        }
        #endregion // Commands

        #region Event Handlers
        public IPeteStateChangeEvent StateChange
        {
            set
            {
                _stateChangeEventHandler = value;
            }
            get
            {
                return _stateChangeEventHandler;
            }
        }
        public IPeteStatusChangeEvent StatusChange
        {
            get
            {
                return _statusChangeEventHandler;
            }
            set
            {
                _statusChangeEventHandler = value;
            }
        }
        public INewPeteCallEvent NewPeteCall
        {
            get
            {
                return _newPeteCallEventHandler;
            }
            set
            {
                _newPeteCallEventHandler = value;
            }
        }
        public IPeteCapabilitiesChangeEvent CapabilitiesChange
        {
            get
            {
                return _capabilitiesChangeEventHandler;
            }
            set
            {
                _capabilitiesChangeEventHandler = value;
            }
        }
        public IVoicemailEvent NewVoicemail
        {
            get
            {
                return _voicemailEventHandler;
            }
            set
            {
                _voicemailEventHandler = value;
            }
        }

        #endregion // Event Handlers

        #region Propeties
        public Ape Ape
        {
            get
            {
                return _ape;
            }
        }
        public Dispatcher Dispatcher
        {
            get
            {
                return _dispatcher;
            }
        }
        public PeteState State
        {
            get
            {
                return _state;
            }
        }
        public PeteStatus Status
        {
            get
            {
                return _status;
            }
        }
        #endregion

        #region IPete
        /// <summary>
        /// Supported after Pete is explicitly initialized via
        /// Initialize prior to calling this method.
        /// </summary>
        /// <returns></returns>
        public bool Shutdown()
        {
            bool retval = false;
            lock (_stateTransitionCritSection)
            {   // wait for state to become Idle
                // Block the caller until no sequence is running. Uninitialize queued while Working
                // would otherwise be logged and skipped by _executeSequence.
                while (State != PeteState.Idle)
                {
                    Monitor.Wait(_stateTransitionCritSection);
                }
            }
            Uninitialize();
            if (_ape != null)
            {
                // Give the queued un-initialization 100 ms. If APE still exists afterwards,
                // Shutdown returns true and the dispatcher is left running.
                Thread.Sleep(100); // allow some time to Uninitialize 
            }
            // if APE is still there, return true
            retval = !(_ape == null);
            if (!retval)
            {
                // _closeDispatcher must go after Uninitialize - uninitialize write to the dispatcher.
                // although _closeDispatcher must not go after _profile = null - dispatcher might need 
                // it there at that point.
                MultiTimer.MultiTimer.Instance.Stop();
                // The dispatcher is stopped only after Uninitialize has been queued and APE is
                // gone, because un-initialization posts work to it. _profile is cleared afterwards
                // because queued work may still read it.
                _dispatcher.Stop();
                _profile = null;
            }
            return retval;
        }
        /// <summary>
        /// Listener for PeteCallEvent, which fires an event for each new pete call 
        /// created.
        /// </summary>
        public INewPeteCallEvent NewCall
        {
            set
            {
                _newPeteCallEventHandler = value;
            }
            get
            {
                return _newPeteCallEventHandler;
            }
        }

        public void Hangup(IPeteCall call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }
            _dispatcher.BeginInvoke(
                delegate
                {
                    // If we're hanging up a conference master, it is important to hang up ALL the calls
                    // in it, not the master or one of the calls.
                    List<PeteCall> calls_to_hang_up = new List<PeteCall>();
                    int i;
                    if (call.Direction == PeteCallDirection.ConferenceMaster)
                    {
                        for (i = 0; i < call.CallCount; ++i)
                        {
                            calls_to_hang_up.Add(call.GetCall(i) as PeteCall);
                        }
                    }
                    else
                    {
                        calls_to_hang_up.Add(call as PeteCall);
                    }

                    // Create a sequence of hangup invokables.
                    AsyncInvokerSequence seq = new AsyncInvokerSequence("Hangup Sequence");
                    foreach (PeteCall pc in calls_to_hang_up)
                    {
                        PeteCall.HangupInvokable hangup = new PeteCall.HangupInvokable(pc, this);
                        seq.Add(new AsyncInvoker(hangup, PeteTimeouts.Hangup));
                    }
                    _executeSequence(seq);
                });
        }

        /// <summary>
        /// This method exists in order to have 
        /// the following scenario implemented: this method checks if 
        /// there is an active call or a conference and a given call. If there 
        /// is none, this method hangs up all dialtone calls and answers the call, 
        /// otherwise does not perform anything.
        /// </summary>
        /// <param name="call"></param>
        public void AnswerIfNoActiveCalls(IPeteCall call)
        {
            if (call != null && call.State == PeteCallState.Ringing && call.Direction == PeteCallDirection.Incoming)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        AsyncInvokerSequence seq = new AsyncInvokerSequence("AnswerIfNoActiveCalls Sequence");
                        bool active_call_present = false;
                        foreach (IPeteCall call_to_examine in _peteCalls)
                        {
                            // conferences are always active calls
                            if (call_to_examine.Direction == PeteCallDirection.ConferenceMaster
                                || call_to_examine.State == PeteCallState.Active)
                            {
                                active_call_present = true;
                                break;
                            }
                            else if (call_to_examine.State == PeteCallState.Dialtone)
                            {
                                PeteCall.HangupInvokable hangup = new PeteCall.HangupInvokable(call_to_examine as PeteCall, this);
                                seq.Add(new AsyncInvoker(hangup));
                            }
                        }

                        if (!active_call_present)
                        {
                            PeteCall.AnswerInvokable answer = new PeteCall.AnswerInvokable(call as PeteCall, this);

                            // mark this call so the user can't 
                            // hear ringtone
                            _ignoreRingingToneMap.Add(call);
                            seq.Add(new AsyncInvoker(answer));
                            _executeSequence(seq);
                        }
                    }
                );
            }
        }
        /// <summary>
        /// Behaves differently depending on direction:
        /// 1. Incoming: hangups all calls except locally-originated calls 
        /// (dialtones, ringing calls), puts active calls on hold and 
        /// answers the call.
        /// 2. Conference master - exception.
        /// </summary>
        /// <param name="call"></param>
        public void Answer(IPeteCall call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }

            if (call.Direction == PeteCallDirection.ConferenceMaster)
            {
                throw new Bug("A conference master cannot be answered on!");
            }
            else
            {
                if (call.State == PeteCallState.Ringing && call.Direction == PeteCallDirection.Incoming)
                {
                    _dispatcher.BeginInvoke(
                        delegate
                        {
                            // Hangup outgoing calls which are ringing and all dialtones 
                            // and hold on all Active calls,
                            // then answer

                            AsyncInvokerSequence seq = new AsyncInvokerSequence("Answer Call Sequence");
                            foreach (IPeteCall pc in _peteCalls)
                            {
                                // Ringing outgoing calls and dialtones are hung up first, then
                                // active calls are held. Only after that is the incoming call
                                // answered.
                                if ((pc.State == PeteCallState.Ringing && pc.Direction == PeteCallDirection.Outgoing)
                                    || pc.State == PeteCallState.Dialtone)
                                {
                                    PeteCall.HangupInvokable hangup = new PeteCall.HangupInvokable(pc as PeteCall, this);

                                    // There's no point hanging up not 30 seconds, so we just choose
                                    // to use passed to us constant timeout instead of a stored 
                                    // value.
                                    seq.Add(new AsyncInvoker(hangup));
                                }
                                if (pc.Direction != PeteCallDirection.ConferenceMaster && pc.State == PeteCallState.Active)
                                {
                                    PeteCall.HoldInvokable hold = new PeteCall.HoldInvokable(pc as PeteCall, this);
                                    seq.Add(new AsyncInvoker(hold));
                                }
                            }

                            PeteCall.AnswerInvokable answer = new PeteCall.AnswerInvokable(call as PeteCall, this);
                            // mark this call so the user can't 
                            // hear ringtone
                            _ignoreRingingToneMap.Add(call);
                            seq.Add(new AsyncInvoker(answer));

                            // Perform actual navigation
                            _executeSequence(seq);
                        });
                }
            }
        }

        /// <summary>
        /// Implements dial command.
        /// </summary>
        /// <remarks>
        /// The general rule for this method is the following:
        /// 
        /// * Hangup ringing by-us outgoing calls.
        /// * Dispose dialtone calls.
        /// * Create a new dialtone call (say good by to the old one).
        /// * Place actual call in Ape.
        /// </remarks>
        /// <param name="remote_number"></param>
        public void Dial(string remote_number)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    string dbg_text = "Dial Sequence [" + remote_number;
                    if (string.IsNullOrEmpty(remote_number))
                    {
                        dbg_text += "DIALTONE";
                    }
                    else
                    {
                        // The first non-empty number makes Redial available, so capabilities are
                        // re-sent only then.
                        bool first_redial = string.IsNullOrEmpty(_lastDialedNumber);
                        _lastDialedNumber = remote_number;

                        if (first_redial)
                        {
                            _fireCapabilitiesChange();
                        }
                    }
                    AsyncInvokerSequence seq = new AsyncInvokerSequence(dbg_text + "]");
                    foreach (IPeteCall pc in _peteCalls)
                    {
                        if (pc.State == PeteCallState.Ringing && pc.Direction == PeteCallDirection.Outgoing)
                        {
                            PeteCall.HangupInvokable hangup = new PeteCall.HangupInvokable(pc as PeteCall, this);
                            seq.Add(new AsyncInvoker(hangup));
                        }
                        // No matter what we're dialing, we ought to place 
                        // active calls on hold.
                        if (pc.Direction != PeteCallDirection.ConferenceMaster && pc.State == PeteCallState.Active)
                        {
                            PeteCall.HoldInvokable hold = new PeteCall.HoldInvokable(pc as PeteCall, this);
                            seq.Add(new AsyncInvoker(hold));
                        }
                    }

                    DialInvokable dial = new DialInvokable(this, remote_number);
                    seq.Add(new AsyncInvoker(dial));

                    _executeSequence(seq);
                }
            );
        }
        /// <summary>
        /// This method performs the same dial sequence as <see cref="Pete.Dial"/>, 
        /// but it uses the cached value of dialed number and of course checks 
        /// whether this value is empty, in which case nothing is done.
        /// 
        /// The fact is that Pete does not provide means to figure out whether last 
        /// redial has been succesful or not.
        /// </summary>
        public void Redial()
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    if (!string.IsNullOrEmpty(_lastDialedNumber))
                    {
                        // Dial queues its own work to the dispatcher, so the number is captured
                        // here and dialed in a later turn.
                        Dial(_lastDialedNumber);
                    }
                });
        }

        /// <summary>
        /// Works for just one call.
        /// </summary>
        /// <param name="call"></param>
        public void Hold(IPeteCall call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }

            // Hold is ignored unless the call is Active. A master is held by holding each call it
            // contains.
            if (call.State == PeteCallState.Active)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        List<PeteCall> calls_to_hold = new List<PeteCall>();
                        string invoker_name = "Hold Sequence";
                        // if this is a conference master, then hold all the calls on it,
                        // otherwise, just place the call on hold.
                        if (call.Direction != PeteCallDirection.ConferenceMaster)
                        {
                            calls_to_hold.Add(call as PeteCall);
                            invoker_name += " - holding one call.";
                        }
                        else
                        {
                            for (int i = 0; i < call.CallCount; ++i)
                            {
                                calls_to_hold.Add(call.GetCall(i) as PeteCall);
                            }
                            invoker_name += " - holding conference master, " +
                                call.CallCount + " calls.";
                        }

                        AsyncInvokerSequence seq = new AsyncInvokerSequence(invoker_name);
                        foreach (PeteCall pc in calls_to_hold)
                        {
                            PeteCall.HoldInvokable hi = new PeteCall.HoldInvokable(pc, this);
                            AsyncInvoker inv = new AsyncInvoker(hi);
                            seq.Add(inv);
                        }
                        _executeSequence(seq);
                    }
                );
            }
        }

        /// <summary>
        /// Works for just one call or for a conference master.
        /// </summary>
        /// <param name="call"></param>
        public void Unhold(IPeteCall call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }

            if (call.State == PeteCallState.Held)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        string invoker_name = "Unhold Sequence";
                        List<PeteCall> calls_to_unhold = new List<PeteCall>();
                        if (call.Direction == PeteCallDirection.ConferenceMaster)
                        {
                            invoker_name += " - unholding conference master, " + call.CallCount +
                                " calls.";
                            for (int i = 0; i < call.CallCount; ++i)
                            {
                                calls_to_unhold.Add(call.GetCall(i) as PeteCall);
                            }
                        }
                        else
                        {
                            invoker_name += " - unholding single call.";
                            calls_to_unhold.Add(call as PeteCall);
                        }

                        AsyncInvokerSequence seq = new AsyncInvokerSequence(invoker_name);

                        // The algorithm is simple - hang up all calls which are ringing (i.e. 
                        // the user receives indication of that call) by us, hold all active calls
                        // and unhold all held stuff.
                        foreach (IPeteCall pc in _peteCalls)
                        {
                            // Before unholding, anything else that would compete for audio is
                            // stopped: outgoing ringing calls and dialtones are hung up, and
                            // active calls are held.
                            if ((pc.State == PeteCallState.Ringing && pc.Direction == PeteCallDirection.Outgoing)
                                || pc.State == PeteCallState.Dialtone)
                            {
                                PeteCall.HangupInvokable hangup = new PeteCall.HangupInvokable(pc as PeteCall, this);
                                seq.Add(new AsyncInvoker(hangup));
                            }

                            // Perform hold if call is Active and is not used in an opposite way, e.g.
                            // we're not unholding a conference master
                            if (pc.Direction != PeteCallDirection.ConferenceMaster && pc.State == PeteCallState.Active)
                            {
                                PeteCall.HoldInvokable hold = new PeteCall.HoldInvokable(pc as PeteCall, this);
                                seq.Add(new AsyncInvoker(hold));
                            }
                        }

                        foreach (PeteCall pc in calls_to_unhold)
                        {
                            PeteCall.UnholdInvokable ui = new PeteCall.UnholdInvokable(pc, this);
                            seq.Add(new AsyncInvoker(ui));
                        }

                        _executeSequence(seq);
                    });
            }
        }

        /// <summary>
        /// Parks a call in a orbit.
        /// </summary>
        /// <param name="call"></param>
        /// <param name="orbit"></param>
        public void Park(IPeteCall call, string orbit)
        {
            // Call to park must be active or held
            BlindTransfer(call, orbit);
        }

        /// <summary>
        /// Unparks (unorbits) a call from a given orbit.
        /// </summary>
        /// <param name="orbit"></param>
        public void Unpark(string orbit)
        {
            if (string.IsNullOrEmpty(orbit))
            {
                throw new ArgumentNullException("orbit is null or empty string!");
            }
            Dial(orbit);
        }

        /// <summary>
        /// The algorithm for pickup is mostly similar to dial.
        /// </summary>
        /// <param name="call_info"></param>
        public void Pickup(ICallInfo call_info)
        {
            CallInfo callInfo = call_info as CallInfo;

            if (callInfo == null)
            {
                throw new ArgumentNullException("call_info == null!");
            }
            _dispatcher.BeginInvoke(
                delegate
                {
                    string msg = "Call Pickup Sequence [ext: " + callInfo.RemoteUrl +
                        "; callId: " + callInfo.CallId + "]";
                    AsyncInvokerSequence seq = new AsyncInvokerSequence(msg);

                    foreach (IPeteCall pc in _peteCalls)
                    {
                        if (pc.State == PeteCallState.Ringing && pc.Direction == PeteCallDirection.Outgoing)
                        {
                            PeteCall.HangupInvokable hangup = new PeteCall.HangupInvokable(pc as PeteCall, this);
                            seq.Add(new AsyncInvoker(hangup));
                        }
                        // No matter what we're dialing, we ought to place 
                        // active calls on hold.
                        if (pc.Direction != PeteCallDirection.ConferenceMaster && pc.State == PeteCallState.Active)
                        {
                            PeteCall.HoldInvokable hold = new PeteCall.HoldInvokable(pc as PeteCall, this);

                            // There's no point holding a call in 30 seconds, so we just choose
                            // to use passed to us constant timeout instead of a stored 
                            // value.
                            seq.Add(new AsyncInvoker(hold));
                        }
                    }

                    PickupInvokable pickup = new PickupInvokable(this, callInfo);

                    // There's no point holding a call in 30 seconds, so we just choose
                    // to use passed to us constant timeout instead of a stored 
                    // value.
                    seq.Add(new AsyncInvoker(pickup));

                    _executeSequence(seq);
                });
        }

        /// <summary>
        /// Adds an extension to a monitored extension list
        /// </summary>
        /// <param name="ext">extension without 'sip:', e.g. '008'</param>
        /// <exception cref="Bug">
        /// Thrown when an operation fails.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// Thrown when an argument is null.
        /// </exception>
        public void AddMonitoredExtension(string ext, SubscriptionType subscription_type)
        {
            _subscriberHost.AddSubscriber(ext, subscription_type);
        }

        /// <summary>
        /// Removes an extension from a monitored extension list
        /// </summary>
        /// <param name="ext">extension without 'sip:', e.g. '008'</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when an argument is null.
        /// </exception>
        public void RemoveMonitoredExtension(string ext, SubscriptionType subscription_type)
        {
            _subscriberHost.RemoveSubscriber(ext, subscription_type);
        }

        public IBlfUpdatedEvent BlfUpdated
        {
            get
            {
                return _blfUpdatedEventHandler;
            }
            set
            {
                _blfUpdatedEventHandler = value;
            }
        }

        /// <summary>
        /// Permform a blind transfer on a single call.
        /// </summary>
        /// <param name="call"></param>
        public void BlindTransfer(IPeteCall call, string remote_number)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }
            if (string.IsNullOrEmpty(remote_number))
            {
                throw new ArgumentNullException("remote_number is null or empty!");
            }

            // There's little machinery we can do if 
            // call has gone ringing, thus we require 
            // active or held call state.
            if (call.State == PeteCallState.Active || call.State == PeteCallState.Held)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        // Create sequence object
                        AsyncInvokerSequence seq = new AsyncInvokerSequence("Blind Transfer to " + remote_number +
                            " Sequence");
                        // Hold an active call
                        if (call.State == PeteCallState.Active)
                        {
                            PeteCall.HoldInvokable hold = new PeteCall.HoldInvokable(call as PeteCall, this);
                            seq.Add(new AsyncInvoker(hold));
                        }
                        PeteCall.BlindTransferInvokable bt = new PeteCall.BlindTransferInvokable(call as PeteCall, this, remote_number);
                        seq.Add(new AsyncInvoker(bt));
                        _executeSequence(seq);
                    }
                );
            }
        }


        /// <summary>
        /// Performs called-party controlled consultative transfer. held_call is transferred from its position to 
        /// the position of the 1st found active call. Supplied argument must be valid (i.e. held and 
        /// not null); there must be corresponding active call, otherwise command is aborted and 
        /// no actions are taken on a switch.
        /// </summary>
        /// <param name="held_call"></param>
        public void ConsultativeTransfer(IPeteCall held_call)
        {
            if (held_call == null)
            {
                throw new ArgumentNullException("held_call == null!");
            }

            if (held_call.State == PeteCallState.Held)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        AsyncInvokerSequence seq = new AsyncInvokerSequence("ConsultativeTransfer Sequence");
                        ConsultativeTransferInvokable ct = new ConsultativeTransferInvokable(held_call as PeteCall, this);
                        seq.Add(new AsyncInvoker(ct));
                        _executeSequence(seq);
                    }
                );
            }
        }


        /// <summary>
        /// According to the conference rules, here's what we do:
        /// 
        /// 1. Collect the calls which are candidates for a conference; if there are none, do nothing.
        /// 2. Hang up dialtones and outgoing ringing calls, hold all active calls.
        /// 3. Conference the candidate calls.
        /// </summary>
        public void Conference()
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    List<PeteCall> candidates = _getCandidatesForConf();

                    // If there are no candidates, nothing happens. ConferenceInvokable later joins
                    // only the candidates that are Held by then, up to the limit.
                    if (candidates.Count > 0)
                    {
                        AsyncInvokerSequence seq = new AsyncInvokerSequence("Conference Sequence");

                        foreach (IPeteCall ipc in _peteCalls)
                        {
                            if (ipc.State == PeteCallState.Dialtone ||
                                (ipc.Direction == PeteCallDirection.Outgoing && ipc.State == PeteCallState.Ringing))
                            {
                                PeteCall.HangupInvokable hi = new PeteCall.HangupInvokable(ipc as PeteCall, this);
                                seq.Add(new AsyncInvoker(hi));
                            }
                            if (ipc.State == PeteCallState.Active && ipc.Direction != PeteCallDirection.ConferenceMaster)
                            {
                                PeteCall.HoldInvokable holdi = new PeteCall.HoldInvokable(ipc as PeteCall, this);
                                seq.Add(new AsyncInvoker(holdi));
                            }
                        }

                        ConferenceInvokable conf = new ConferenceInvokable(candidates, this);
                        seq.Add(new AsyncInvoker(conf));
                        _executeSequence(seq);
                    }
                }
            );
        }

        /// <summary>
        /// Implement a divert operation for a direction--direction call, 
        /// which has not yet transitioned to <see cref="PeteCallState.Active"/>state
        /// or into conference master state.
        /// </summary>
        /// <param name="call"></param>
        /// <param name="remote_number"></param>
        public void Divert(IPeteCall call, string remote_number)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }

            if (string.IsNullOrEmpty(remote_number))
            {
                throw new ArgumentNullException("remote_number is null or empty!");
            }

            // Note that the condition uses ||, so any incoming call passes whatever its state.
            if (call.State == PeteCallState.Ringing || call.Direction == PeteCallDirection.Incoming)
            {
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        AsyncInvokerSequence seq = new AsyncInvokerSequence("Divert Sequence");
                        PeteCall.DivertInvokable di = new PeteCall.DivertInvokable(call as PeteCall, this, remote_number);
                        seq.Add(new AsyncInvoker(di));
                        _executeSequence(seq);
                    }
                );
            }
        }


        /// <summary>
        /// Enables call forwarding to a given URL
        /// </summary>
        /// <param name="remote_number"></param>
        public void SetForward(string remote_number)
        {
            _dispatcher.BeginInvoke(
                delegate
                {
                    // This throws on the dispatcher thread when APE is not Registered and Idle, so
                    // the caller never sees the exception.
                    if ((_getCurrentCapabilities() & PeteCapabilities.CallForward) != PeteCapabilities.CallForward)
                    {
                        throw new Bug("Call forward is not supported at this stage!");
                    }

                    // Disable forward if remote number is null or empty
                    if (string.IsNullOrEmpty(remote_number))
                    {
                        _ape.ForwardToNumber = string.Empty;
                    }
                    else
                    {
                        _ape.ForwardToNumber = remote_number;
                    }
                }
            );
        }

        /// <summary>
        /// Relays DTMF tones on an active and outgoing ringing calls (outgoing ringing calls 
        /// can receive DTMFs because it suppoprts full-duplex RTP streaming).
        /// </summary>
        /// <param name="call"></param>
        /// <param name="dtmf"></param>
        public void SendDTMF(IPeteCall call, PeteDTMF dtmf)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }
            _dispatcher.BeginInvoke(
                delegate
                {
                    /* Check if the call state is appropriate.
                     */
                    if (call.State != PeteCallState.Active)
                    {
                        if (call.Direction != PeteCallDirection.Outgoing || call.State != PeteCallState.Ringing)
                        {
                            throw new Bug("DTMF can be sent into Active call only! but actual state is: "
                                + call.State);
                        }
                    }

                    PeteCall ps = (PeteCall)call;

                    /* Relay do APE.
                     */
                    ps.ApeCall.SendDTMF((DTMF)dtmf);
                }
            );
        }
        #endregion // Commands

        #region MWI MOH
        public string MusicOnHoldUri
        {
            get
            {
                Ape ape = _ape;
                if (ape != null && ape.State == ApeState.Registered)
                {
                    _musicOnHoldUri = ape.MohExtension;
                }
                if (_musicOnHoldUri == null)
                {
                    _musicOnHoldUri = string.Empty;
                }
                string retval = string.Empty;
                // The getter strips a leading "sip:" but only when something follows it. For
                // example, "sip:100" gives "100", while "sip:" is returned unchanged.
                if (_musicOnHoldUri.Trim().StartsWith("sip:", true, System.Globalization.CultureInfo.InvariantCulture)
                        && _musicOnHoldUri.Trim().Length > 4)
                {
                    retval = _musicOnHoldUri.Trim().Substring(4);
                }
                else
                {
                    retval = _musicOnHoldUri;
                }
                return retval;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _musicOnHoldUri = string.Empty;
                }
                else
                {
                    if (value.Trim().StartsWith("sip:", true, System.Globalization.CultureInfo.InvariantCulture))
                    {
                        _musicOnHoldUri = value.Trim();
                    }
                    else
                    {
                        // The stored value always carries a "sip:" prefix. For example, "100" is
                        // stored as "sip:100".
                        _musicOnHoldUri = "sip:" + value.Trim();
                    }
                }
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        if (_ape != null && _ape.State == ApeState.Registered)
                        {
                            _ape.MohExtension = System.Text.RegularExpressions.Regex.Replace(_musicOnHoldUri, "^sip:", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        }
                    });
            }

        }
        public string MWIExtension
        {
            get
            {
                Ape ape = _ape;
                if (ape != null && ape.State == ApeState.Registered)
                {
                    _mwiExtension = ape.MWIExtension;
                }
                if (_mwiExtension == null)
                {
                    _mwiExtension = string.Empty;
                }
                return _mwiExtension;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _mwiExtension = string.Empty;
                }
                else
                {
                    _mwiExtension = SipUriConverter.SIPContactToNumber(value);
                    // If the conversion gives an empty string, the trimmed input is kept as it is.
                    if (string.IsNullOrEmpty(_mwiExtension) && !(string.IsNullOrEmpty(value.Trim())))
                    {
                        _mwiExtension = value.Trim();
                    }
                }
                _dispatcher.BeginInvoke(
                    delegate
                    {
                        if (_ape != null && _ape.State == ApeState.Registered)
                        {
                            _ape.MWIExtension = _mwiExtension;
                        }
                    });
            }
        }

        /// <summary>
        /// Provides a lower bound on the UDP port 
        /// number. A getter property returns -1 if 
        /// Ape is not created, however this property 
        /// is able to store given value and 
        /// to facilitate full Ape functionality via 
        /// applying new value on new Ape objects.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when a caller attempts to set a value less than 
        /// 0 or greater than 65535 (max UDP port number).
        /// </exception>
        public int MediaPortRangeLow
        {
            get
            {
                Ape ape = _ape;
                int retval = -1;
                if (ape != null)
                {
                    retval = ape.MediaPortRange.MinPort;
                }
                return retval;
            }
            set
            {
                // The range is 0 to 65535 inclusive. The low and high values are never checked
                // against each other.
                if (value > 65535 || value < 0)
                {
                    throw new ArgumentOutOfRangeException("MediaPortRangeLow", value,
                        "Port can be in range 0-65535");
                }
                Ape ape = _ape;
                if (ape != null)
                {
                    ape.MediaPortRange.MinPort = value;
                }
                else
                {
                    _mediaPortRangeLow = value;
                }
            }
        }

        /// <summary>
        /// GUI application can set and retrieve a SipProfile
        /// object. Set is called from within stub constructor
        /// and remember the object (along with all the values
        /// which have been passed to ctor) until InitializeInvokable
        /// is invoked, at which place those values are actually assigned to a new
        /// Ape object. Get() is called to initialize form
        /// components.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Thrown if null is supplied.
        /// </exception>
        public ISipProfile SipProfile
        {
            set
            {
                if (value == null)
                {
                    throw new InvalidOperationException("Null is not allowed here!");
                }
                else
                {
                    _profile = value;
                }
            }
            get
            {
                return _profile;
            }
        }

        /// <summary>
        /// Provides an upper bound on the UDP port 
        /// number. A getter property returns -1 if 
        /// Ape is not created, however this property 
        /// is able to store given value and 
        /// to facilitate full Ape functionality via 
        /// applying new value on new Ape objects.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when a caller attempts to set a value less than 
        /// 0 or greater than 65535 (max UDP port number).
        /// </exception>
        public int MediaPortRangeHigh
        {
            get
            {
                Ape ape = _ape;
                int retval = -1;
                if (ape != null)
                {
                    retval = ape.MediaPortRange.MaxPort;
                }
                return retval;
            }
            set
            {
                if (value > 65535 || value < 0)
                {
                    throw new ArgumentOutOfRangeException("MediaPortRangeHigh", value, "Port can be in range 0-65535");
                }
                Ape ape = _ape;
                if (ape != null)
                {
                    ape.MediaPortRange.MaxPort = value;
                }
                else
                {
                    _mediaPortRangeHigh = value;
                }
            }
        }

        /// <remarks>
        /// This setter does not take into account specific log categories.
        /// </remarks>
        public PeteLogDetailLevel LoggingDetail
        {
            get
            {
                return (PeteLogDetailLevel)ApplicationLog<PeteLogCategories>.LogLevel;
            }
            set
            {
                ApplicationLog<PeteLogCategories>.LogLevel = (LogDetailLevel)value;
                ApplicationLog<ApeLogCategories>.LogLevel = (LogDetailLevel)value;
            }
        }

        public IPeteAudioSettings AudioSettings
        {
            get
            {
                return _audioSettings;
            }
        }

        public IPeteDiagnostics Diagnostics
        {
            get
            {
                return this;
            }
        }
        #endregion // IPete

        #region IPeteDiagnostics
        string IPeteDiagnostics.GetStateSnapshotAsText()
        {
            StringBuilder result = new StringBuilder("Pete state snapshot:\n====================\n\n");

            result.AppendFormat("Assembly CodeBase: {0}\n",
                System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

            // The dispatcher work fills the shared builder. Each wait is bounded, so a busy
            // dispatcher leaves those sections missing instead of blocking.
            AutoResetEvent sync_event = new AutoResetEvent(false);

            // Dump call states
            _dispatcher.BeginInvoke(
                delegate
                {
                    result.AppendFormat("Call Count: {0}\n", _peteCalls.Count);

                    // Don't dump details of the calls which are in conference 
                    // as they are already dumped by the conference master
                    foreach (PeteCall pc in _peteCalls)
                    {
                        if (!pc.IsInConference)
                        {
                            result.Append(pc.Diagnostics.GetStateSnapshotAsText());
                        }
                    }

                    sync_event.Set();
                }
            );
            sync_event.WaitOne(PeteTimeouts.GetStateSnapshotWait);

            // Dump pete current capabilities
            result.AppendFormat("Current PETE capabilities: {0}\n", _getCurrentCapabilities());

            // Dump Pete/Ape internal states
            _dispatcher.BeginInvoke(
                delegate
                {
                    result.AppendFormat("Pete state: {0}\n", this.State);
                    if (_ape == null)
                    {
                        result.AppendLine("APE is null");
                    }
                    else
                    {
                        result.AppendFormat("APE state: {0}\n", _ape.State);
                    }

                    sync_event.Set();
                }
            );
            sync_event.WaitOne(PeteTimeouts.GetStateSnapshotWait);

            // BLF status
            result.AppendLine(_subscriberHost.Diagnostics.GetStateSnapshotAsText());

            return result.ToString();
        }
        #endregion

        public IPEndPoint AdHocSIPProxy
        {
            get
            {
                return _adHocSIPProxy;
            }
            set
            {
                _adHocSIPProxy = value;
            }
        }
        #region Construction
        public Pete()
        {
            ApplicationLog<PeteLogCategories>.LogLevel = LogDetailLevel.Info;

            // Initialize sip profile support after we've completed construction and set 
            // log level
            _profile = new DefaultSipProfile();

            _state = PeteState.Idle;
            _status = PeteStatus.Uninitialized;
            _createDispatcher();
            _stateTransitionCritSection = new Object();

            // Create Audio-related data
            _audioSettings = new PeteAudioSettings();
            // Startup with no audio devices sets NoAudioDevices, which blocks initialization until
            // devices appear.
            if (((PeteAudioSettings)_audioSettings).HasAudioDevices == false)
            {
                _status = PeteStatus.NoAudioDevices;
            }
            _peteCalls = new List<PeteCall>();
            _ignoreRingingToneMap = new List<IPeteCall>();
            _subscriberHost = new SubscriberHost(_dispatcher);
            _subscriberHost.HandleBlfUpdate += _handleBlfUpdates;
            _mediaPlayer = new TelephonyEventMediaPlayer(_dispatcher, _audioSettings as PeteAudioSettings);

            // Audio settings have built in validation and firing events changed 
            // much more often than Pete client requires (e.g. when codec priorities change)
            // so here are the events which are used by Pete to
            // update assembly status.
            ((PeteAudioSettings)_audioSettings).PeteAudioDevicesUpdatedInternal += _handleAudioDevicesUpdated;
            ((PeteAudioSettings)_audioSettings).PeteSelectedAudioDevicesChangedInternal += _handleSelectedAudioDevicesChanged;
            ((PeteAudioSettings)_audioSettings).PeteAudioCodecsPrioritiesUpdatedInternal += _handleAudioCodecPrioritiesUpdated;

            // The shared MultiTimer is started here and stopped only by a successful Shutdown.
            MultiTimer.MultiTimer.Instance.Start();
        }
        #endregion // Construction

    }
}
