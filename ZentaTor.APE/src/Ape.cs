/*
 * Implements a SIP user agent that registers with a server, places, picks up and accepts calls,
 * answers OPTIONS requests, accepts SUBSCRIBE requests and keeps its registration alive. Public
 * calls such as Register, Dial and PickupCall go to the current state object (UnRegistered,
 * Registered or TryingToRegister). The state object queues callback capsules on the message
 * dispatcher's sender queue, or on a timer shared by all Ape instances of the same runtime type.
 * Requests and responses that the dispatcher cannot route to an existing handler reach the current
 * state's OnRequest and OnResponse. The _Calls list and its lock are shared by dialing, incoming
 * INVITE handling, call termination and state changes. Server name and port are resolved lazily
 * and cached until a network setting changes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using ZentaTor.APE.Misc;
using ZentaTor.LogUtils;  
using ZentaTor.APE.MessageTransportModel;
using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.APE.Flows;
using ZentaTor.APE.Flows.VoiceMail;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Flows.Presence;
using ZentaTor.APE.Flows.PublishingManagement;
using ZentaTor.APE.Flows.SubscriptionManagement.Server;
using ZentaTor.ThreadingClassLibrary;
using ManagedRtp;    
using Independentsoft.Sip;
using Independentsoft.Sip.Methods;
using ZentaTor.APE.RealTimeProtocol;
using ZentaTor.APE.Exception;
using System.Net.NetworkInformation;
using System.Reflection;

namespace ZentaTor.APE
{
    /// <summary>
    /// Class representing SIP user agent.
    /// It holds its individual settings as its properties. 
    /// One Ape instance can make or receive multiple calls simultaneously.
    /// Create only one instance of the Ape per SIP user. 
    /// </summary>
    public class Ape : IDisposable, IRtpSettings
    {
        #region RtpSettings
        /// <summary>
        /// Device names and volumes are only stored here; each SipCall reads them through the
        /// IRtpSettings view that RtpSettings returns, so a new call picks up whatever values are
        /// current when it is built.
        /// </summary>
        private string _speakersDeviceName = null;
        private string _microphoneDeviceName = null;
        private float _speakersVolume = 1.0f;
        private float _microphoneVolume = 1.0f;
        /// <summary>
        /// Created once in the constructor and never replaced, so MediaPortRange and
        /// IRtpSettings.MediaPortRange always hand out the same instance.
        /// </summary>
        private MediaPortRange _MediaPortRange;
        /// <summary>
        /// Filled by the constructor. The public getter returns this list itself rather than a
        /// copy, so callers can reorder or replace entries in place.
        /// </summary>
        private List<SupportedCodec> _CodecPriorities = new List<SupportedCodec>();
        /// <summary>
        /// Sets the name of the microphone device that RTP should use thourghout instance lifecycle. By default is is null and Default device will be used.
        /// To change anything here, Ape instance should be Disposed first.
        /// </summary>
        public void SetMicrophoneDeviceName(string name)
        {
            _microphoneDeviceName = name;
        }
        /// <summary>
        /// Sets the name of the speakers device that RTP should use thourghout instance lifecycle. By default is is null and Default device will be used.
        /// To change anything here, Ape instance should be Disposed first.
        /// </summary>
        public void SetSpeakersDeviceName(string name)
        {
            _speakersDeviceName = name;
        }

        /// <summary>
        /// Applies to the calls in progress and, through IRtpSettings, to calls started later.
        /// </summary>
        public void SetMicrophoneVolume(float volume)
        {
            // The new value is stored before any device call, so calls created later read it
            // through IRtpSettings even if applying it to the running media below throws.
            _microphoneVolume = volume;
            try
            {
                // The value goes first to the shared RTP stack and then to each live call. Calls
                // returns a snapshot, so the loop does not hold the _Calls lock while touching
                // media. A call whose Rtp is still null is skipped and will read the stored value
                // instead.
                _CCNMediaTerm.SetMicrophoneVolume(volume);
                foreach (SipCall call in Calls)
                    call.AccessRtp(delegate(Rtp rtp) { if (rtp != null) rtp.SetMicrophoneVolume(volume); });
            }
            catch (System.Exception ex)
            {
                // The error is logged at Minimal level and not rethrown. A throw ends the loop
                // early, so the calls after the failing one keep their previous volume.
                ApplicationLog<ApeLogCategories>.WriteEntry(
                    "Ape.SetMicrophoneVolume: " + ex,
                    LogDetailLevel.Minimal, ApeLogCategories.Rtp, 0, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Applies to the calls in progress and, through IRtpSettings, to calls started later.
        /// </summary>
        public void SetSpeakersVolume(float volume)
        {
            // Follows the same path as SetMicrophoneVolume: store, apply to the shared stack, then
            // apply to each call's Rtp that is not null.
            _speakersVolume = volume;
            try
            {
                _CCNMediaTerm.SetSpeakerVolume(volume);
                foreach (SipCall call in Calls)
                    call.AccessRtp(delegate(Rtp rtp) { if (rtp != null) rtp.SetSpeakersVolume(volume); });
            }
            catch (System.Exception ex)
            {
                ApplicationLog<ApeLogCategories>.WriteEntry(
                    "Ape.SetSpeakersVolume: " + ex,
                    LogDetailLevel.Minimal, ApeLogCategories.Rtp, 0, EventLogEntryType.Error);
            }
        }

        #region IRtpSettings Members
        /// <summary>
        /// Provides access to RTP setting so they can be hookedup in SipCall constructor
        /// </summary>
        public IRtpSettings RtpSettings { get { return this; } }
        /// <summary>
        /// These members are explicit interface implementations. They are reachable only through an
        /// IRtpSettings reference, such as the one RtpSettings returns.
        /// </summary>
        MediaPortRange IRtpSettings.MediaPortRange
        {
            get { return _MediaPortRange; }
        }
        string IRtpSettings.MicrophoneDeviceName
        {
            get { return _microphoneDeviceName; }
        }
        string IRtpSettings.SpeakersDeviceName
        {
            get { return _speakersDeviceName; }
        }
        /// <summary>
        /// Reads the transaction layer's endpoint each time. When SIPServer rebinds LocalIPEndPoint
        /// to a chosen interface, calls created afterwards use that new address.
        /// </summary>
        IPAddress IRtpSettings.LocalIp { get { return _TransactionLayer.LocalIPEndPoint.Address; } }
        float IRtpSettings.MicrophoneVolume { get { return _microphoneVolume; } }
        float IRtpSettings.SpeakersVolume { get { return _speakersVolume; } }
        #endregion
        #endregion
        #region Dispose
        /// <summary>
        /// Calls to Dispose the instance. If ape object has been created and Dialed/Registered succesfully this method must be called!!! 
        /// </summary>
        public void Dispose()
        {
            // This instance's registration capsules leave the shared timer first so they cannot
            // fire into the dispatcher or transaction layer while these are being disposed. The
            // shared timer itself stops only when its last instance is disposed.
            _PeriodicCallsTimer.UnregisterCapsule(_RegistrationCapsule);
            _PeriodicCallsTimer.UnregisterCapsule(_RenewRegistrationCapsule);
            // _TimerReleased makes a second Dispose on the same instance leave the count alone.
            // The count is per runtime type: with two Ape instances it goes 2 to 1 on the first
            // Dispose, and the timer keeps running. On the second Dispose it reaches 0, and the
            // timer is stopped and dropped from MultipleCounterTimer.
            lock (_TimerUsers)
            {
                if (!_TimerReleased)
                {
                    _TimerReleased = true;
                    Type timerType = this.GetType();
                    _TimerUsers[timerType] = _TimerUsers[timerType] - 1;
                    if (_TimerUsers[timerType] <= 0)
                    {
                        _TimerUsers.Remove(timerType);
                        _PeriodicCallsTimer.Stop();
                        MultipleCounterTimer.RemoveTimer(timerType);
                    }
                }
            }
            // The dispatcher was built on the transaction layer in the constructor, so it is torn
            // down first.
            _SipMessageDispatcher.Dispose();
            _TransactionLayer.Dispose();
        }
        #endregion
        #region Check For Duplicate Calls
        /// <summary>
        /// Function for mixing SipCall list for easy finding of what we need
        /// </summary>
        public SipCall[] Calls
        {
            // Copies the list under its lock, so callers can iterate the result while other
            // threads add or remove calls.
            get {
                SipCall[] calls;
                lock (_Calls)
                    calls = _Calls.ToArray();
                return calls;
            }
        }
        /// <summary>
        /// This list object also serves as the lock for call bookkeeping, for _isUnregistering and
        /// for _allowIncomingCalls, so the INVITE checks in OnRequest see these values
        /// consistently.
        /// </summary>
        private List<SipCall> _Calls = new List<SipCall>();
        #endregion
        #region List<PresenceSipLine> PresenceLines
        private List<PresenceSipLine> _PresenceLines = new List<PresenceSipLine>();
        #region Presence State Holder
        /// <summary>
        /// The same instance is handed to the presence publisher in the constructor.
        /// RegisteredState sets its Entity on activation before publishing.
        /// </summary>
        private PresenceState _PresenceState = new PresenceState();
        #endregion
        #endregion
        #region Register, UnRegister and Dial methods

        /// <summary>
        /// Register, Unregister, Dial and PickupCall only forward to the current state. The base
        /// state defaults apply where a state does not override them: for example, Dial while
        /// UnRegistered returns DialResult.WrongState, and PickupCall returns false.
        /// </summary>
        public bool Register(int timeout_ms)
        {
            return _CurrentState.Register(timeout_ms);
        }

        public void Unregister(int timeout_ms)
        {
            _CurrentState.Unregister(timeout_ms);
        }

        public DialResult Dial(int timeout_ms, string remote_line_id)
        {
            return _CurrentState.Dial(timeout_ms, remote_line_id);
        }

        public bool PickupCall(int timeout_ms, string remote_ext, string call_id)
        {
            return _CurrentState.PickupCall(timeout_ms, remote_ext, call_id);
        }
        #endregion
        #region Instance init
        /// <summary>
        /// One RTP stack per Ape, created at field initialisation. The volume setters push changes
        /// to it in addition to per-call Rtp objects.
        /// </summary>
        private ManagedRtp.RtpStack _CCNMediaTerm = new ManagedRtp.RtpStack();
        /// <summary>
        /// DateTime.MinValue means there is no current registration. _Register sets it to the
        /// computed expiry on success, or back to MinValue on failure, and a successful _UnRegister
        /// resets it.
        /// </summary>
        private DateTime _RegistrationExpires = DateTime.MinValue;

        public Ape()
        {
            _profile = new DefaultSipProfile();
            // Capsules are created before anything else because Dispose, the state objects and the
            // timer all refer to them.
            _CreateRegistrationCapsules();
            _MediaPortRange = new MediaPortRange();
            // The timer is shared per runtime type, and _TimerUsers counts how many instances hold
            // it. The first Ape of a type takes the count from 0 (TryGetValue leaves 0 when the
            // key is absent) to 1, and the next takes it to 2. Dispose reverses this under the
            // same lock.
            lock (_TimerUsers)
            {
                _PeriodicCallsTimer = MultipleCounterTimer.GetTimer(this.GetType());
                _PeriodicCallsTimer.Start();
                int timerUsers;
                _TimerUsers.TryGetValue(this.GetType(), out timerUsers);
                _TimerUsers[this.GetType()] = timerUsers + 1;
            }
            _UnresolvedRemotePort = 5060;
            _UnresolvedDomain = IPAddress.Any.ToString();
            _SIPServer = string.Empty;
            _RemotePort = 0;
            _allowIncomingCalls = false;
            // The transaction layer receives this Ape and must exist before the UserAgent text,
            // the dispatcher and the state objects, which all use it.
            _TransactionLayer = new SipClientTransaction(this);
            try
            {
                // Set version from the Assembly information.
                Version assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                _TransactionLayer.UserAgent = string.Format("Ape v{1}", _TransactionLayer.UserAgent, assemblyVersion.ToString());
            }
            catch
            {
                // Assembly version may not be available
                _TransactionLayer.UserAgent = "Ape v1.0";
            }
            // Only messages that the dispatcher cannot match to an existing handler raise these
            // two events. Both handlers pass them to whichever state is current at that moment.
            _SipMessageDispatcher = new SipMessageDispatcher(_TransactionLayer);
            _SipMessageDispatcher.SipRequestHandlerNotFound += new SipRequestEventHandler(_SipMessageDispatcher_SipRequestHandlerNotFound);
            _SipMessageDispatcher.SipResponseHandlerNotFound += new SipResponseEventHandler(_SipMessageDispatcher_SipResponseHandlerNotFound);
            _VoiceMailSubscriber = new VoiceMailSubscriber(this);

            // The container builds all three state objects up front. The Ape starts in
            // UnRegistered by direct assignment, so no StateActivated runs and no registration
            // activity event fires at construction.
            _StateContainer = new ApeStateContainer(this);
            _CurrentState = _StateContainer[ApeState.UnRegistered];
            _Subscriptions = new SharedList<Subscription>();
            _presenceEventPublisher = new DialogOverPresenceEventPublisher(this, _PresenceState);
            // Default codec list, with G711ULaw first, G711ALaw second and G729A third.
            CodecPriorities.Add(SupportedCodec.G711ULaw);
            CodecPriorities.Add(SupportedCodec.G711ALaw);
            CodecPriorities.Add(SupportedCodec.G729A);
        }
        #endregion
        #region SIP transactions layer

        internal SipMessageDispatcher SipMessageDispatcher { get { return _SipMessageDispatcher; } }
        private SipMessageDispatcher _SipMessageDispatcher;
        private SipClientTransaction _TransactionLayer;
        #endregion
        #region Events
        internal void FireVoiceMailEvent(bool msg_waiting, int unread_msg_count, int old_msg_count, int urgent_unread_msg_count, int urgent_old_msg_count)
        {
            if (VoiceMail != null)
            {
                VoiceMail(msg_waiting, unread_msg_count, old_msg_count, urgent_unread_msg_count, urgent_old_msg_count);
            }
        }

        /// <summary>
        /// A terminated call is removed and disposed under the _Calls lock before the event is
        /// raised, so handlers already see a list without it. Handlers run outside the lock.
        /// </summary>
        internal void FireCallActivityEvent(SipCall call, CallActivityType event_type)
        {
            // if state indicates that call has terminated, remove it from SipCalls list, thus freeing its Rtp port for other calls use
            if (call.State == SipCallState.Terminated)
            {
                lock (_Calls)
                {
                    _Calls.Remove(call);
                    call.Dispose();
                }
            }
            if (CallActivity != null)
            {
                CallActivity(call, event_type);
            }                
        }

        internal SipClientTransaction TransactionLayer
        {
            get { return _TransactionLayer; }
        }
        #endregion
        #region Managing CSeq counter.
        internal MultipleCounterTimer PeriodicCallsTimer { get { return _PeriodicCallsTimer; } }
        private MultipleCounterTimer _PeriodicCallsTimer;
        /// <summary>
        /// Static and keyed by runtime type, so it is shared by every Ape instance of that type.
        /// The dictionary itself is the lock for the count and the timer start and stop.
        /// </summary>
        private static readonly Dictionary<Type, int> _TimerUsers = new Dictionary<Type, int>();
        /// <summary>
        /// Per-instance guard so the shared count is decremented at most once, even if Dispose is
        /// called repeatedly.
        /// </summary>
        private bool _TimerReleased = false;
        #endregion
        #region Handling remote SIP requests/responses. One Ape instance can handle many calls, so correct dispatching of Sip packets is very important.
        /// <summary>
        /// No state shown here overrides OnResponse, so unmatched responses reach the empty base
        /// method and are dropped.
        /// </summary>
        private bool _SipMessageDispatcher_SipResponseHandlerNotFound(Response response)
        {
            _CurrentState.OnResponse(response);
            return false;
        }

        /// <summary>
        /// In Registered, OnRequest answers or queues work for INVITE, OPTIONS and SUBSCRIBE. The
        /// other two states inherit the empty base method and ignore unmatched requests.
        /// </summary>
        private bool _SipMessageDispatcher_SipRequestHandlerNotFound(Request request)
        {
            _CurrentState.OnRequest(request);
            return false;
        }
        #endregion
        #region NetworkAdapter
        private string _SIPServer;		// Where to send things after SRV lookup
        private ushort _RemotePort;		// Port to send to after SRV lookup
        /// <summary>
        /// Only stored and read back here; ResetNetworking clears it.
        /// </summary>
        private bool _PreparingForNetworkReset = false;

        public bool PreparingForNetworkReset
        {
            get { return _PreparingForNetworkReset; }
            set { _PreparingForNetworkReset = value; }
        }

        /// <summary>
        /// Clears the cached server and port and the reset flag, then reads SIPServer so the lookup
        /// reruns at once from the current LocalIPEndPoint. The read value itself is discarded.
        /// </summary>
        public void ResetNetworking()
        {
            _SIPServer = string.Empty;
            _RemotePort = 0;
            _PreparingForNetworkReset = false;
            string tmp = SIPServer;
        }
        #endregion
        #region ApeState
        public ApeState State { get { return _CurrentState.ApeState; } }


        #endregion
        #region Presance state
        public PresenceState CurrentPresenceState { get { return _PresenceState; } }

        public PresenceEventPublisher PresenceEventPublisher { get { return _presenceEventPublisher; } }

        #endregion
        #region Events
        public event CallActivityEventHandler CallActivity;
        public event VoiceMailCallback VoiceMail;
        public event RegistrationActivityEventHandler RegistrationActivity;
        #endregion
        #region Media
        public MediaPortRange MediaPortRange
        {
            get { return _MediaPortRange; }
        }
        #endregion
        #region properties
        /// <summary>
        /// Sip user name.
        /// </summary>
        public string UserName
        {
            get
            {
                return _UserName;
            }
            set
            {
                _UserName = value;
            }
        }

        /// <summary>
        /// Sip authentication name
        /// </summary>
        public string AuthName
        {
            get
            {
                return _AuthName;
            }
            set
            {
                _AuthName = value;
            }
        }

        /// <summary>
        /// Sip account password.        
        /// </summary>
        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                _Password = value;
            }
        }

        public bool BindToAllNics
        {
            get
            {
                return _bindToAllNics;
            }
            set
            {
                _bindToAllNics = value;
            }
        }

        /// <summary>
        /// Local end point of SIP user agent.
        /// </summary>
        public IPEndPoint LocalIPEndPoint
        {
            get
            {
                return _TransactionLayer.LocalIPEndPoint;
            }

            set
            {
                // A null value or an unchanged endpoint is ignored. A real change clears the
                // cached server and port, so the next SIPServer read repeats the DNS lookup from
                // the new local address.
                if
                (value != null && !(_TransactionLayer.LocalIPEndPoint.Equals(value)))
                {
                    _SIPServer = string.Empty;
                    _RemotePort = 0;
                    _TransactionLayer.LocalIPEndPoint = value;
                }
            }
        }

        /// <summary>
        /// Default number to re-route the call to.  If present, the Ape instance will respond to INVITE with 302 Moved Temporarily and include the Forward to number.
        /// </summary>
        public string ForwardToNumber
        {
            get
            {
                return _ForwardToNumber;
            }
            set
            {
                _ForwardToNumber = value;
            }
        }
        private string _ForwardToNumber = "";

        /// <summary>
        /// Sip domain of user: i.e: domain.com.
        /// </summary>
        public string UnresolvedDomain
        {
            get
            {
                return _UnresolvedDomain;
            }
            set
            {
                // The comparison ignores letter case, so a value differing only in case keeps the
                // cached resolution. Any other change clears the cache for the next SIPServer
                // read.
                if (string.Compare(value, _UnresolvedDomain, true) != 0)
                {
                    _UnresolvedDomain = value;
                    _SIPServer = string.Empty;
                    _RemotePort = 0;
                }
            }
        }
        /// <summary>
        /// A default port to use when SRV record is unavailable
        /// </summary>
        public ushort UnresolvedRemotePort
        {
            get
            {
                return _UnresolvedRemotePort;
            }
            set
            {
                // Clears the cache only on a real change, because the fallback port is copied into
                // _RemotePort when no SRV host is found.
                if (_UnresolvedRemotePort != value)
                {
                    _UnresolvedRemotePort = value;
                    _SIPServer = string.Empty;
                    _RemotePort = 0;
                }
            }
        }

        /// <summary>
        /// Walks every interface and each of its unicast addresses, asking CachedDns to resolve the
        /// server from that address. The first address that gets an answer decides the result: the
        /// routing table's interface for the resolved server, or that local address itself if the
        /// routing query throws. IPAddress.Any is returned when no address gets an answer.
        /// </summary>
        protected IPAddress FindNicWithRouteToServer(string serverName, bool useSrv)
        {
            ApplicationLog<ApeLogCategories>.WriteEntry(
                string.Format("Finding best interface for \"{0}\", using SRV records: {1}", serverName, useSrv),
                LogDetailLevel.Debug, ApeLogCategories.Other, 1000, EventLogEntryType.Information);
            IPAddress bestNicAddress = IPAddress.Any;
            NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface iface in ifaces)
            {
                foreach (IPAddressInformation ipAddress in iface.GetIPProperties().UnicastAddresses)
                {
                    IPAddress serverIpAddress;
                    if (useSrv)
                    {
                        // Lookups pass the local address, so the answer reflects what can be
                        // resolved from that interface. The SRV form takes the address from the
                        // returned service entry.
                        serverIpAddress = CachedDns.GetServiceEntry(serverName, ipAddress.Address).Address;
                    }
                    else
                    {
                        serverIpAddress = CachedDns.GetHostEntry(serverName, ipAddress.Address);
                    }
                    // A result equal to IPAddress.None is treated as no answer, and the next local
                    // address is tried.
                    if (!serverIpAddress.Equals(System.Net.IPAddress.None))
                    {
                        try
                        {
                            bestNicAddress = Misc.Networking.IPRoutingTable.GetDefaultNICByDestinationIpAddress(serverIpAddress);
                            break;
                        }
                        catch
                        {
                            bestNicAddress = ipAddress.Address;
                            break;
                        }
                    }
                }
                // The inner break only leaves one interface's address loop. This check ends the
                // interface loop once any address other than Any has been chosen.
                if (!bestNicAddress.Equals(System.Net.IPAddress.Any))
                {
                    break;
                }
            }
            ApplicationLog<ApeLogCategories>.WriteEntry(
                string.Format("Best interface for \"{0}\", using SRV records: {1} is {2}", serverName, useSrv, bestNicAddress.ToString()),
                LogDetailLevel.Debug, ApeLogCategories.Other, 1000, EventLogEntryType.Information);
            return bestNicAddress;
        }

        /// <summary>
        /// Sip User Agent profile property
        /// </summary>
        public ISipProfile Profile
        {
            get { return _profile; }
            set
            {
                // Null is rejected with InvalidOperationException because RegisteredState reads
                // Profile.DisableKeepalives without a null check.
                if (value == null)
                {
                    throw new InvalidOperationException("Null is not allowed here!");
                }
                _profile = value;
            }
        }

        /// <summary>
        /// Returns the fully qualified name of the sip server including port if non-standard port is required.
        /// read-only
        /// </summary>
        public string SIPServer
        {
            get {
                // Resolution runs only while _SIPServer is empty and a domain is set. The setters
                // for LocalIPEndPoint, UnresolvedDomain and UnresolvedRemotePort, and
                // ResetNetworking, empty it again so the next read resolves anew.
                if (string.IsNullOrEmpty(_SIPServer) && !string.IsNullOrEmpty(_UnresolvedDomain))
                {
                    // When bound to every address, an interface is chosen first and
                    // LocalIPEndPoint is rebound to it. That rebinding itself clears _SIPServer,
                    // which is why the SRV host is assigned only after it.
                    if (LocalIPEndPoint.Address.Equals(IPAddress.Any))
                    {
                        // Try to bind to the interface with a route
                        // First try doing an SRV lookup on all interface IPs
                        _bindToAllNics = true;
                        IPAddress bestNicAddress = IPAddress.Any;
                        // If a proxy is set, interface selection is based on reaching the proxy;
                        // otherwise on reaching the domain. SRV lookup is tried first, then a
                        // plain host lookup. The SRV host below is always taken from the domain.
                        if (!string.IsNullOrEmpty(_Proxy))
                        {
                            bestNicAddress = FindNicWithRouteToServer(_Proxy, true);
                            if (bestNicAddress.Equals(IPAddress.Any))
                            {
                                bestNicAddress = FindNicWithRouteToServer(_Proxy, false);
                            }
                        }
                        else
                        {
                            bestNicAddress = FindNicWithRouteToServer(_UnresolvedDomain, true);
                            if (bestNicAddress.Equals(IPAddress.Any))
                            {
                                bestNicAddress = FindNicWithRouteToServer(_UnresolvedDomain, false);
                            }
                        }
                        // With no routed interface, the first address of the local host entry is
                        // used, and any failure is ignored. _SIPServer stays empty on this path,
                        // so the fallback below sets it to the domain.
                        if (bestNicAddress.Equals(IPAddress.Any))
                        {
                            // Just bind to the first IP available
                            try
                            {
                                IPHostEntry ips = System.Net.Dns.GetHostEntry("");
                                if (ips.AddressList.Length > 0)
                                {
                                    LocalIPEndPoint = new IPEndPoint(ips.AddressList[0], LocalIPEndPoint.Port);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // We found an interface address with a route to the server
                            LocalIPEndPoint = new IPEndPoint(bestNicAddress, LocalIPEndPoint.Port);
                            // SRV lookup for the domain from the chosen interface; an empty result
                            // leads to the plain-domain fallback below.
                            _SIPServer = CachedDns.GetServiceHost(_UnresolvedDomain, bestNicAddress);
                        }
                    }
                    else
                    {
                        // We're bound to a specific interface IP
                        _SIPServer = CachedDns.GetServiceHost(_UnresolvedDomain, LocalIPEndPoint.Address);
                    }
                    // Without an SRV host the domain itself is used with the configured fallback
                    // port, for example the domain text and 5060 by default. With an SRV host, the
                    // port comes from the SRV entry, and a zero port leaves _RemotePort at 0, so
                    // RemotePort returns the fallback port.
                    if (string.IsNullOrEmpty(_SIPServer))
                    {
                        _SIPServer = _UnresolvedDomain;
                        _RemotePort = _UnresolvedRemotePort;
                    }
                    else
                    {
                        ushort port = (ushort)CachedDns.GetServiceEntry(_UnresolvedDomain, LocalIPEndPoint.Address).Port;
                        if (port > 0)
                            _RemotePort = port;
                    }
                }
                return _SIPServer;
            }
        }

        /// <summary>
        /// Returns the remote SIP end point (port number) as looked up from the SIP domain
        /// read-only
        /// </summary>
        public ushort RemotePort
        {
            get
            {
                // A zero port triggers resolution through SIPServer. If the port is still 0
                // afterwards, for example with no domain set or an SRV port of 0, the configured
                // fallback port is returned.
                if (_RemotePort == 0)
                {
                    // To load proper value into _RemotePort if it is not already set
                    string ss = SIPServer;
                }
                if (_RemotePort > 0)
                {
                    return _RemotePort;
                }
                else
                {
                    return _UnresolvedRemotePort;
                }
            }
        }

        /// <summary>
        /// Possible outbound proxy to use, otherwise sip domain is used as a proxy.
        /// </summary>
        public string Proxy
        {
            get { return _Proxy; }
            set { _Proxy = value; }
        }

        /// <summary>
        /// Detail level of event logging.
        /// By default is set to LogMinimal.
        /// </summary>
        public LogDetailLevel LoggingDetail
        {
            // The log level is a static setting of ApplicationLog, so setting it on one Ape
            // changes it for every instance in the process.
            get { return ApplicationLog<ApeLogCategories>.LogLevel; }
            set { ApplicationLog<ApeLogCategories>.LogLevel = value; }
        }
        #endregion



        public List<SupportedCodec> CodecPriorities
        {
            get { return _CodecPriorities; }
        }

        public string MohExtension
        {
            get { return _MohExtension; }
            set { _MohExtension = value; }
        }
        private string _MohExtension = "";

        public string MWIExtension
        {
            get { return _MWIExtension; }
            set { _MWIExtension = value; }
        }
        private string _MWIExtension = "";

        public bool AllowIncomingCalls { 
            get { return _allowIncomingCalls; } 
            set { 
                // Set under the _Calls lock, the same lock OnRequest holds when it reads the flag
                // for an incoming INVITE.
                lock (_Calls) 
                {
                    _allowIncomingCalls = value; 
                }
            } 
        }
        #region Registration
        public DateTime RegistrationExpires
        {
            get { return _RegistrationExpires; }
        }
        /// <summary>
        /// Builds a REGISTER for the address of record user@domain, with the domain as request URI.
        /// Each request gets a fresh From tag and a new Call-ID ending in "-REG". The expires value
        /// is passed through, so 0 asks the server to remove the binding.
        /// </summary>
        Independentsoft.Sip.Methods.Register _CreateRegisterRequest(int expires)
        {
            Independentsoft.Sip.Methods.Register request = new Independentsoft.Sip.Methods.Register();
            request.Uri = "sip:" + UnresolvedDomain;
            request.To = new Independentsoft.Sip.ContactInfo("sip:" + UserName + "@" + UnresolvedDomain);
            ContactInfo from = new Independentsoft.Sip.ContactInfo("sip:" + UserName + "@" + UnresolvedDomain);
            from.Tag = SipDialog.GenerateTag();
            request.From = from;
            request.Contact = _TransactionLayer.CreateLocalContact();
            request.CallID = _TransactionLayer.GenerateUniqueCallID() + "-REG";
            request.Expires = expires;
            return request;
        }
        /// <summary>
        /// Picks the registration lifetime in seconds. The Contact expires parameter wins if the
        /// response contact matches the one sent; otherwise the Expires header is used; otherwise
        /// 3600. Values of zero, negative or non-numeric fall through to the next source.
        /// </summary>
        DateTime _DetermineRegistrationExpiration(Independentsoft.Sip.Response registrationResponse, Independentsoft.Sip.Contact registrationContact)
        {
            const int expiresDefault = 3600;

            int registrationInterval = 0;

            if (registrationResponse.Contact != null && registrationContact != null)
            {
                string responseContactAddress = registrationResponse.Contact.Address;

                // Parameters after the sent address are cut off before comparing. For example, a
                // sent address "sip:100@host:5060" and a returned
                // "sip:100@host:5060;transport=udp" compare equal after trimming at the ';'.
                if (responseContactAddress.Length > registrationContact.Address.Length && responseContactAddress[registrationContact.Address.Length] == ';')
                    responseContactAddress = responseContactAddress.Substring(0, registrationContact.Address.Length);

                if (string.Equals(responseContactAddress, registrationContact.Address, StringComparison.InvariantCultureIgnoreCase)
                    && registrationResponse.Contact.Expires != null && registrationResponse.Contact.Expires != string.Empty)
                {
                    string strExpires = registrationResponse.Contact.Expires;
                    // Only the text before the first comma is parsed, so "1800,3600" yields 1800.
                    int commaPos = strExpires.IndexOf(',');
                    if (commaPos >= 0)
                        strExpires = strExpires.Substring(0, commaPos);
                    int contactExpires;
                    if (int.TryParse(strExpires, out contactExpires) && contactExpires > 0)
                        registrationInterval = contactExpires;
                }
            }

            int headerExpires;

            if (registrationInterval == 0
                && registrationResponse.Header[StandardHeader.Expires] != null
                && registrationResponse.Header[StandardHeader.Expires] != string.Empty
                && int.TryParse(registrationResponse.Header[StandardHeader.Expires], out headerExpires)
                && headerExpires > 0)
            {
                registrationInterval = headerExpires;
            }

            if (registrationInterval == 0)
            {
                registrationInterval = expiresDefault;
            }

            // The expiry is measured on the local clock from the moment the response is processed,
            // not from when the request was sent.
            return DateTime.Now.AddSeconds(registrationInterval);
        }

        /// <summary>
        /// Raw source IP is not valid when using SIP TCP
        /// This utility method determines a valid object for return
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        IPEndPoint GetIPEndpointFromContact(Contact contact)
        {
            try
            {
                string[] addressParts = contact.Address.Split(new string[] { "@" }, StringSplitOptions.None);
                string[] addressAndPort = addressParts[addressParts.Length - 1].Split(new string[] { ":" }, StringSplitOptions.None);
                string ip = addressAndPort[0];
                string port = addressAndPort[1];
                return new IPEndPoint(IPAddress.Parse(ip), Convert.ToInt32(port));
            }
            catch
            {
                return _TransactionLayer.LocalIPEndPoint;
            }
        }

        /// <summary>
        /// Raw source IP is not valid when using SIP TCP
        /// This utility method determines a valid object for return
        /// </summary>
        /// <param name="via"></param>
        /// <returns></returns>
        IPEndPoint GetIPEndpointFromResponseVia(string via)
        {
            try
            {
                string[] viaAddrArray = via.Split(new string[]{ "v:", "Via:" }, StringSplitOptions.RemoveEmptyEntries);
                string[] viaParams = viaAddrArray[0].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                string ip = "";
                string port = "";
                foreach (string viaParam in viaParams)
                {
                    string[] paramParts = viaParam.Split(new string[] { "=" }, StringSplitOptions.None);
                    if (paramParts.Length == 2)
                    {
                        if (paramParts[0] == "received")
                        {
                            ip = paramParts[1];
                        }
                        if (paramParts[0] == "rport")
                        {
                            port = paramParts[1];
                        }
                    }
                }
                return new IPEndPoint(IPAddress.Parse(ip), Convert.ToInt32(port));
            }
            catch
            {
                return _TransactionLayer.LocalIPEndPoint;
            }
        }

        void ReRegisterForNAT(ref Independentsoft.Sip.Methods.Register baseRegister, ref Independentsoft.Sip.Response response)
        {
            Independentsoft.Sip.Methods.Register unregisterRequest = _CreateRegisterRequest(0);
            Independentsoft.Sip.Contact unregisterContact = new Independentsoft.Sip.Contact(baseRegister.Contact.ToString());
            unregisterContact.Expires = "0";
            unregisterRequest.Contact = unregisterContact;
            unregisterRequest.From = baseRegister.From;
            unregisterRequest.CallID = baseRegister.CallID;
            SipClientTransaction.TaskResponseWait unregisterTasked = _TransactionLayer.SendRequest(unregisterRequest, null);
            // action basic fail over requirements - we don't care if this doesn't work
            response = unregisterTasked.WaitForFinalTaskResponse();
            Independentsoft.Sip.Methods.Register nextRegisterRequest = unregisterRequest;
            if (response.StatusCode >= 200 && response.StatusCode < 300)
            {
                _TransactionLayer.NATIPEndPoint = GetIPEndpointFromResponseVia(response.Via);
                Independentsoft.Sip.Methods.Register reRegisterRequest = _CreateRegisterRequest(baseRegister.Expires);
                reRegisterRequest.From = baseRegister.From;
                reRegisterRequest.CallID = baseRegister.CallID;
                SipClientTransaction.TaskResponseWait reRegisterTasked = _TransactionLayer.SendRequest(reRegisterRequest, null);
                response = reRegisterTasked.WaitForFinalTaskResponse();
                nextRegisterRequest = reRegisterRequest;
            }
            baseRegister = nextRegisterRequest;
        }

        /// <summary>
        /// Runs from the sender queue or the shared timer and sends one REGISTER, waiting for its
        /// final response. Success schedules a renewal and reports to the current state. A SIP
        /// error over 100, a missing response or any exception is reported as a failure.
        /// </summary>
        private MethodInvocationResult _Register(ICallbackCapsuleArgs args)
        {
            DateTime dtRegistration = DateTime.MinValue;
            try
            {
                // Asks for 3600 seconds; the server's granted value is read back by
                // _DetermineRegistrationExpiration.
                Independentsoft.Sip.Methods.Register initialRegisterRequest = _CreateRegisterRequest(3600);//i.e 3600
                SipClientTransaction.TaskResponseWait taskResponse = _TransactionLayer.SendRequest(initialRegisterRequest, null);
                Response response = taskResponse.WaitForFinalTaskResponse();
                // A missing final response becomes a TimeoutException, so the catch below reports
                // it with a non-null exception, which the states treat as a network problem.
                if (response == null)
                    throw new Independentsoft.Sip.TimeoutException();
                else if (response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    dtRegistration = _DetermineRegistrationExpiration(response, initialRegisterRequest.Contact);
                    TimeSpan renewInterval = dtRegistration - DateTime.Now;
                    // Lifetimes shorter than MaxAllowedRenewInterval are renewed halfway through;
                    // longer ones are capped. For example, a 3600-second grant renews after 1800
                    // seconds when the cap exceeds an hour.
                    if (renewInterval < ApeConst.MaxAllowedRenewInterval)
                        renewInterval = new TimeSpan(0, 0, 0, 0, (int)(renewInterval.TotalMilliseconds / 2));
                    else
                        renewInterval = ApeConst.MaxAllowedRenewInterval;
                    // The one-shot renewal capsule runs _Register again, so each success schedules
                    // the next renewal.
                    MultipleCounterTimer.GetTimer(this.GetType()).RegisterCapsule(
                         _RenewRegistrationCapsule,
                         new MultipleCounterTimerCounter(renewInterval));
                    _CurrentState.HandleRegistrationSuccess();
                }
                else if (response.StatusCode > 100)
                {
                    _CurrentState.HandleRegistrationFailure(null, response.StatusCode, response.Description);
                }
            }
            catch (System.Exception ex)
            {
                _CurrentState.HandleRegistrationFailure(ex, 0, string.Empty);
            }
            // Reached on every path, so any failure or unhandled response clears the stored expiry
            // to MinValue.
            _RegistrationExpires = dtRegistration;
            return new MethodInvocationResult();
        }

        private MethodInvocationResult _UnRegister(ICallbackCapsuleArgs args)
        {
            try
            {
                Independentsoft.Sip.Methods.Register unregisterRequest = _CreateRegisterRequest(0);
                SipClientTransaction.TaskResponseWait taskResponse = _TransactionLayer.SendRequest(unregisterRequest, null);
                Response response = taskResponse.WaitForFinalTaskResponse();
                // The renewal capsule is removed only after a 2xx. The expiry is cleared only then
                // too.
                if (response != null && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    _RegistrationExpires = DateTime.MinValue;
                    MultipleCounterTimer.GetTimer(this.GetType()).UnregisterCapsule(_RenewRegistrationCapsule);
                }
            }
            finally
            {
                // In finally so the state handler runs even if sending throws. The exception then
                // still leaves this method after the handler has run.
                _CurrentState.HandleUnregistrationSuccess();
            }
            return new MethodInvocationResult();
        }

        /// <summary>
        /// All three capsules are created once per Ape and reused for every registration, renewal
        /// and unregistration.
        /// </summary>
        private void _CreateRegistrationCapsules()
        {
            _RegistrationCapsule = new CallbackCapsule(
                new CallbackCapsuleCallback(_Register),
                null,
                null);
            // A one-shot timer capsule, so each renewal is scheduled afresh by the previous
            // successful _Register.
            _RenewRegistrationCapsule = new OneShotTimerCapsule(new CallbackCapsuleCallback(_Register), null, null);
            _UnRegistrationCapsule = new CallbackCapsule(
                new CallbackCapsuleCallback(_UnRegister),
                null,
                null);
        }

        /// <summary>
        /// Queues the REGISTER work and waits up to timeout_ms for that capsule's completion event.
        /// It returns after the timeout whether or not the work ran, which is why the Register
        /// overrides check Ape.State afterwards.
        /// </summary>
        private void _DoRegister(int timeout_ms)
        {
            _SipMessageDispatcher.SenderQueue.PushBack(_RegistrationCapsule);
            _RegistrationCapsule.CallCompletedEvent.WaitOne(timeout_ms, false);
        }

        /// <summary>
        /// The pending renewal is cancelled before queueing the unregister, so a renewal cannot
        /// re-register after the binding is removed.
        /// </summary>
        private void _DoUnregister(int timeout_ms)
        {
            MultipleCounterTimer.GetTimer(this.GetType()).UnregisterCapsule(_RenewRegistrationCapsule);
            _SipMessageDispatcher.SenderQueue.PushBack(_UnRegistrationCapsule);
            _UnRegistrationCapsule.CallCompletedEvent.WaitOne(timeout_ms, false);
        }
        private CallbackCapsule _RegistrationCapsule;
        private OneShotTimerCapsule _RenewRegistrationCapsule;
        private CallbackCapsule _UnRegistrationCapsule;
        #endregion

        /// <summary>
        /// Default behaviour for every registration state: operations fail or do nothing unless a
        /// subclass overrides them. Each instance is created once by ApeStateContainer and reused,
        /// so per-state fields keep their values across transitions.
        /// </summary>
        protected class ApeStateBase
        {
            #region Basics
            Ape _Ape;
            ApeState _ApeState;
            #endregion

            #region StateActivated/StateDeactivated
            protected virtual void StateActivated() { }
            protected virtual void StateDeactivated() { }
            #endregion

            #region public virtual interface
            public virtual void HandleRegistrationFailure(System.Exception exception, int sip_error_code, string sip_error_text)
            { }
            public virtual void HandleRegistrationSuccess()
            { }
            public virtual void HandleUnregistrationSuccess()
            { }
            public virtual bool Register(int timeout_ms)
            {
                return false;
            }
            /// <summary>
            /// Sync processor. If it returns true, we use this call
            /// </summary>
            /// <param name="call"></param>
            /// <returns></returns>
            public virtual bool AnswerCall(int timeout_ms, SipCall call)
            {
                return false;
            }

            public virtual void Unregister(int timeout_ms)
            { }
            public virtual DialResult Dial(int timeout_ms, string remote_line_id)
            {
                return DialResult.WrongState;
            }

            public virtual bool PickupCall(int timeout_ms, string remote_ext, string call_id)
            {
                return false;
            }
            #endregion

            public Ape.ApeStateContainer StateContainer { get { return _Ape._StateContainer; } }

            /// <summary>
            /// The lock on the shared container serialises transitions between threads. Deactivate
            /// and activate run only when the state kind changes, but the registration event fires
            /// on every call: for example, a repeated network failure while TryingToRegister raises
            /// an event with equal old and new states without rerunning StateActivated.
            /// </summary>
            public virtual void ChangeStateTo(ApeStateBase new_state, RegistrationError registration_error, string error_text)
            {
                lock (StateContainer)
                {
                    ApeState oldState = this.ApeState;
                    ApeState newState = new_state.ApeState;
                    if (oldState != newState)
                    {
                        StateDeactivated();
                    }
                    _Ape._CurrentState = new_state;
                    if (newState != oldState)
                    {
                        new_state.StateActivated();
                    }
                    _Ape._FireRegistrationActivityEvent(oldState, newState, registration_error, error_text);
                }
            }

            public virtual void OnRequest(Independentsoft.Sip.Request request)
            { }

            public virtual void OnResponse(Independentsoft.Sip.Response response)
            { }

            #region props
            public Ape Ape { get { return _Ape; } }
            public ApeState ApeState { get { return _ApeState; } }
            #endregion

            public ApeStateBase(Ape ape, ApeState ape_state)
            {
                _Ape = ape;
                _ApeState = ape_state;
            }
        }

        protected class RegisteredState : ApeStateBase
        {
            /// <summary>
            /// Read by OnRequest under the _Calls lock. Set true by StateDeactivated so incoming
            /// INVITEs are rejected while calls are purged, and cleared again on activation.
            /// </summary>
            private bool _isUnregistering = false;
            #region in-state callbacks
            CallbackCapsule _refreshNATCapsule;

            /// <summary>
            /// Keepalive run by the shared timer. A failed send is reported as a failure with an
            /// exception, which moves the Ape to TryingToRegister.
            /// </summary>
            MethodInvocationResult _RefreshNAT(ICallbackCapsuleArgs args)
            {
                if (!Ape.TransactionLayer.SendEmptyPacket())
                    HandleRegistrationFailure(new System.Exception("Can't send empty udp packet"), 0, string.Empty);
                return new MethodInvocationResult();
            }

            /// <summary>
            /// Sent for requests that carry a To tag but matched no existing dialog in the
            /// dispatcher.
            /// </summary>
            MethodInvocationResult _481CallTransactionDoesNotExist(ICallbackCapsuleArgs args)
            {
                Ape.TransactionLayer.SendResponse481_DoesNotExist(((RequestArgs)args).Request);
                return new MethodInvocationResult();
            }

            MethodInvocationResult _501NotImplemented(ICallbackCapsuleArgs args)
            {
                Ape.TransactionLayer.SendResponse501_NotImplemented(((RequestArgs)args).Request);
                return new MethodInvocationResult();
            }

            MethodInvocationResult _486BusyHere(ICallbackCapsuleArgs args)
            {
                RequestArgs request_args = args as RequestArgs;
                Ape.TransactionLayer.SendResponse486_BusyHere(request_args.Request);
                return new MethodInvocationResult();
            }

            MethodInvocationResult _488NotAcceptableHere(ICallbackCapsuleArgs args)
            {
                RequestArgs request_args = args as RequestArgs;
                Ape.TransactionLayer.SendResponse488_NotAcceptableHere(request_args.Request);
                return new MethodInvocationResult();
            }

            /// <summary>
            /// Builds a 302 for a queued INVITE or OPTIONS, pointing the Contact at the forward
            /// number in the user's domain, as in "sip:&lt;number&gt;@&lt;domain&gt;". Via, CSeq,
            /// To and From are copied from the request so the response matches its transaction.
            /// </summary>
            MethodInvocationResult _302MovedTemporarily(ICallbackCapsuleArgs args)
            {
                RequestArgs request_args = args as RequestArgs;
                SipDialog dialog = new SipDialog(request_args.Request);
                // An early dialog gets a fresh local tag so the redirect carries one.
                if (dialog.DialogState == Independentsoft.Sip.DialogState.Early)
                    dialog.ToTag = SipDialog.GenerateTag();

                Independentsoft.Sip.Response response = new Independentsoft.Sip.Response();
                response.Via = request_args.Request.Via;
                response.CSeq = request_args.Request.CSeq;
                response.To = request_args.Request.To;
                response.From = request_args.Request.From;
                response.Contact = new Independentsoft.Sip.Contact("sip:" + Ape._ForwardToNumber + "@" + Ape.UnresolvedDomain);
                response.StatusCode = 302;
                response.Description = "Moved Temporarily";

                dialog.SetResponse(response);
                Ape.TransactionLayer.SendResponse(response);
                return new MethodInvocationResult();
            }

            /// <summary>
            /// Answers OPTIONS with the methods, content types and extensions listed below. An SDP
            /// offer is added when the request has no Accept header or its Accept includes
            /// application/sdp, ignoring letter case.
            /// </summary>
            MethodInvocationResult _Options200OK(ICallbackCapsuleArgs args)
            {
                Request request = ((RequestArgs)args).Request;
                Response response = Ape.TransactionLayer.CreateResponse200_OK(request);

                response.Header[StandardHeader.Allow] = "INVITE, ACK, CANCEL, BYE, REFER, SUBSCRIBE, PRACK, NOTIFY";
                response.Header[StandardHeader.Accept] = "application/sdp";
                response.Header[StandardHeader.AcceptEncoding] = "text/plain";
                response.Header[StandardHeader.Supported] = "replaces, 100rel, events";
                if (string.IsNullOrEmpty(request.Header[StandardHeader.Accept]) || request.Header[StandardHeader.Accept].ToLowerInvariant().Contains("application/sdp"))
                {
                    response.ContentType = "application/sdp";
                    UACSdpHandler handler = new UACSdpHandler(Ape);
                    // The offer uses the local address with port 0.
                    response.SessionDescription = handler.GenerateUACOfferSdp(new IPEndPoint(Ape.LocalIPEndPoint.Address, 0), 0, null);
                }
                Ape.TransactionLayer.SendResponse(response);
                return new MethodInvocationResult();
            }
            #endregion
            #region SPECIAL BEHAVIOURS
            /// <summary>
            /// These helpers queue the response on the sender queue instead of sending it inline,
            /// so OnRequest can call them while holding the _Calls lock.
            /// </summary>
            private void _Forward(Request request)
            {
                CallbackCapsule capsule = new CallbackCapsule(
                        new CallbackCapsuleCallback(_302MovedTemporarily),
                        new RequestArgs(request),
                        null);
                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }
            private void _rejectAsBusy(Request request)
            {
                CallbackCapsule capsule = new CallbackCapsule(
                        new CallbackCapsuleCallback(_486BusyHere),
                        new RequestArgs(request),
                        null);
                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }
            private void _rejectAsNoAcceptableHere(Request request)
            {
                CallbackCapsule capsule = new CallbackCapsule(
                        new CallbackCapsuleCallback(_488NotAcceptableHere),
                        new RequestArgs(request),
                        null);
                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }
            #endregion

            public RegisteredState(Ape ape)
                : base(ape, ZentaTor.APE.ApeState.Registered)
            {
                _refreshNATCapsule = new CallbackCapsule(
                    new CallbackCapsuleCallback(_RefreshNAT),
                    null,
                    null);
            }

            /// <summary>
            /// Re-registers while already registered and returns true only if the state is still
            /// Registered after the wait.
            /// </summary>
            public override bool Register(int timeout_ms)
            {
                Ape._DoRegister(timeout_ms);
                return Ape.State == ZentaTor.APE.ApeState.Registered;
            }

            /// <summary>
            /// The flag is cleared under the same lock OnRequest reads it under. Activation then
            /// subscribes to voice mail, starts the keepalive unless the profile disables it, and
            /// publishes presence for user@domain.
            /// </summary>
            protected override void StateActivated()
            {
                lock (Ape._Calls)
                {
                    _isUnregistering = false;
                }
                Ape._VoiceMailSubscriber.Subscribe(0);
                if (!Ape.Profile.DisableKeepalives)
                {
                    Ape.PeriodicCallsTimer.RegisterCapsule(_refreshNATCapsule, new MultipleCounterTimerCounter(ApeConst.RefreshNATInterval));
                }

                this.Ape.CurrentPresenceState.Entity = SipUriConverter.NumberToSIPContact(this.Ape.UserName, this.Ape.UnresolvedDomain);

                Ape.PresenceEventPublisher.PresenceState = this.Ape.CurrentPresenceState;
                Ape.PresenceEventPublisher.Publish();
            }

            /// <summary>
            /// Undoes activation and stops pending registration and renewal capsules. It then marks
            /// the state as unregistering and purges every call.
            /// </summary>
            protected override void StateDeactivated()
            {
                Ape.PeriodicCallsTimer.UnregisterCapsule(_refreshNATCapsule);
                Ape.PresenceEventPublisher.Unpublish();

                Ape._VoiceMailSubscriber.Unsubscribe(0);
                MultipleCounterTimer.GetTimer(Ape.GetType()).UnregisterCapsule(Ape._RegistrationCapsule);
                MultipleCounterTimer.GetTimer(Ape.GetType()).UnregisterCapsule(Ape._RenewRegistrationCapsule);
                lock (Ape._Calls)
                {
                    _isUnregistering = true;
                    try
                    {
                        // The loop walks a copy, so it stays valid if the list changes while calls
                        // are purged. Monitor locks are re-entrant, so removal through
                        // FireCallActivityEvent on this thread does not block.
                        List<SipCall> calls = new List<SipCall>(Ape._Calls);
                        foreach (SipCall call in calls)
                        {
                            call.PurgeCall();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ApplicationLog<ApeLogCategories>.WriteEntry(
                            string.Format("Could not terminate a call upon un-registration! Error:\n{0}", ex),
                            LogDetailLevel.Minimal, ApeLogCategories.Other, 0, EventLogEntryType.Error);
                    }
                }
            }

            /// <summary>
            /// A failure with an exception, such as a timeout or a keepalive send error, moves to
            /// TryingToRegister. A SIP error code moves to UnRegistered with the server's text.
            /// </summary>
            public override void HandleRegistrationFailure(System.Exception exception, int sip_error_code, string sip_error_text)
            {
                if (exception != null)
                {
                    ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.TryingToRegister], RegistrationError.NetworkUnavailable, string.Empty);
                }
                else
                {
                    ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.UnRegistered], RegistrationError.UnknownPermanentError, sip_error_text);
                }
            }

            public override void HandleUnregistrationSuccess()
            {
                ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.UnRegistered], RegistrationError.Success, string.Empty);
            }

            /// <summary>
            /// Deactivation runs first, so calls are purged and keepalives stop before the
            /// zero-expiry REGISTER is queued. ChangeStateTo runs it once more when the state later
            /// switches to UnRegistered.
            /// </summary>
            public override void Unregister(int timeout_ms)
            {
                StateDeactivated();

                const int counterTerminateTimeout = 100;
                const int networkUnregisterTimeout = 100;

                // Waits up to 100 ms on the subscription list. A non-null result is terminated
                // entry by entry, allowing 100 ms each.
                var unterminatedSubscriptions = Ape._Subscriptions.WaitUntilNotEmpty(counterTerminateTimeout);

                if (unterminatedSubscriptions != null)
                {
                    foreach (var unterminatedSubscription in unterminatedSubscriptions)
                    {
                        unterminatedSubscription.Terminate(TimeSpan.FromMilliseconds(counterTerminateTimeout));
                    }
                }
                // The voice mail unsubscribe gets 100 * 10 = 1000 ms.
                Ape._VoiceMailSubscriber.Unsubscribe(networkUnregisterTimeout * 10);
                Ape._DoUnregister(timeout_ms);
            }

            public override bool AnswerCall(int timeout_ms, SipCall call)
            { return call.Answer(timeout_ms); }

            public override DialResult Dial(int timeout_ms, string remote_line_id)
            {
                // '#' is percent-encoded for the SIP URI, so "*72#" becomes "*72%23". The
                // duplicate check below compares against this encoded form.
                remote_line_id = remote_line_id.Replace("#", "%23");
                SipCall call = null;
                lock (Ape._Calls)
                {
                    foreach (SipCall c in Ape._Calls)
                    {
                        // Only one outgoing call per remote line: a second Dial to the same line
                        // returns Busy without creating a call. Checking and adding under one lock
                        // stops two threads from both passing the check.
                        if (c.RemoteLineId == remote_line_id && c.Direction == ZentaTor.APE.Flows.CallManagement.SipCallDirection.Outgoing)
                            return DialResult.Busy;
                    }
                    call = new SipCall(Ape, remote_line_id);
                    Ape._Calls.Add(call);
                }
                DialResult result;
                try
                {
                    // The call is already in the list before dialing, so a concurrent Dial to the
                    // same line sees it during the attempt.
                    result = call.Dial(timeout_ms);
                }
                catch (ApeException ex)
                {
                    // On an ApeException the call is taken back out of the list and the result
                    // becomes SystemIsBusy.
                    lock (Ape._Calls)
                    {
                        Ape._Calls.Remove(call);
                    }
                    ApplicationLog<ApeLogCategories>.WriteEntry(
                        "Dial number " + remote_line_id + " failed:\n" + ex.ToString(),
                        LogDetailLevel.Minimal, ApeLogCategories.Other, 0, EventLogEntryType.Error);
                    result = DialResult.SystemIsBusy;
                }
                return result;
            }

            /// <summary>
            /// An empty call_id returns false at once. Otherwise a new call is refused if an
            /// outgoing call to the same extension exists, and the StateChanged event fires before
            /// the pickup attempt starts.
            /// </summary>
            public override bool PickupCall(int timeout_ms, string remote_ext, string call_id)
            {
                if (!string.IsNullOrEmpty(call_id))
                {
                    SipCall call = null;
                    lock (Ape._Calls)
                    {
                        foreach (SipCall sipCall in Ape._Calls)
                        {
                            if (sipCall.RemoteLineId == remote_ext && sipCall.Direction == SipCallDirection.Outgoing)
                                return false;
                        }
                        call = new SipCall(Ape, remote_ext);
                        Ape._Calls.Add(call);
                    }
                    Ape.FireCallActivityEvent(call, CallActivityType.StateChanged);
                    return call.PickupCall(timeout_ms, call_id);
                }
                return false;
            }

            /// <summary>
            /// Handles requests no existing handler claimed. Work that sends responses is queued on
            /// the sender queue. A new incoming call is created inline, under the _Calls lock.
            /// </summary>
            public override void OnRequest(Independentsoft.Sip.Request request)
            {
                CallbackCapsule capsule;
                // A To tag marks an in-dialog request; reaching here means its dialog is unknown,
                // so it gets 481. ACK is exempt because it receives no response.
                if (!string.IsNullOrEmpty(request.To.Tag) && request.Method != SipMethod.Ack)
                {
                    capsule = new CallbackCapsule(
                        new CallbackCapsuleCallback(_481CallTransactionDoesNotExist),
                        new RequestArgs(request),
                        null);
                    Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
                    return;
                }
                switch (request.Method)
                {
                    case SipMethod.Invite:
                        // A non-empty forward number redirects every new INVITE with a 302, before
                        // any call limit or allow flag is checked.
                        if (!string.IsNullOrEmpty(Ape._ForwardToNumber))
                        {
                            this._Forward(request);
                        }
                        else
                        {
                            SipCall[] _loCalls = null;
                            lock (Ape._Calls)
                            {
                                // With six or more calls in the list, a new INVITE gets 486 Busy
                                // Here. Otherwise it gets 488 while unregistering or while
                                // incoming calls are disallowed.
                                bool _lbCallLimitReached = (Ape._Calls.Count >= 6);

                                if (!_lbCallLimitReached && !_isUnregistering && Ape._allowIncomingCalls)
                                {
                                    _loCalls = Ape._Calls.ToArray();
                                    string callerNumber = SipUriConverter.SIPContactToNumber(request.From.Address);
                                    bool requestAlreadyHandled = false;
                                    SipDialog requestDialog = new SipDialog(request);

                                    foreach (SipCall call in _loCalls)
                                    {
                                        // An INVITE whose dialog already belongs to an outgoing
                                        // call to the same number is treated as handled, so no
                                        // second call is created for it.
                                        if (call.RemoteLineId == callerNumber && call.Direction == SipCallDirection.Outgoing && call.DialogPool.Contains(requestDialog))
                                        {
                                            requestAlreadyHandled = true;
                                            break;
                                        }
                                    }
                                    if (!requestAlreadyHandled)
                                    {
                                        // The new SipCall is built from the INVITE and added to
                                        // the list under the same lock as the checks above.
                                        SipCall sipCall = new SipCall(Ape, request);
                                        Ape._Calls.Add(sipCall);
                                    }
                                }
                                else if (_lbCallLimitReached)
                                {
                                    _rejectAsBusy(request);                                    
                                }
                                else
                                {
                                    _rejectAsNoAcceptableHere(request);                                    
                                }
                            }
                        }
                        break;
                    case SipMethod.Options:
                        if (!string.IsNullOrEmpty(Ape._ForwardToNumber))
                        {
                            this._Forward(request);
                        }
                        else
                        {
                            // OPTIONS is forwarded like INVITE when a forward number is set;
                            // otherwise a 200 OK is queued.
                            capsule = new CallbackCapsule(
                                  new CallbackCapsuleCallback(_Options200OK),
                                  new RequestArgs(request),
                                  null);
                            Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
                        }
                        break;

                    case SipMethod.Subscribe:
                        // A null subscription from the factory gets 501 Not Implemented.
                        Subscription subscription = SubscriptionFactory.ConstructSubscription(Ape, request);
                        if (subscription == null)
                        {
                            CallbackCapsule notImplCapsule = new CallbackCapsule(
                                        new CallbackCapsuleCallback(_501NotImplemented),
                                        new RequestArgs(request),
                                        null);
                            Ape.SipMessageDispatcher.SenderQueue.PushBack(notImplCapsule);
                        }
                        else
                        {
                            // Accepted subscriptions are tracked until they raise Terminated;
                            // _Subscription_Terminated then unhooks the handler and drops them
                            // from the list.
                            subscription.Terminated += new EventHandler(Ape._Subscription_Terminated);
                            Ape._Subscriptions.Add(subscription);
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Starting state. Only Register and the registration outcome handlers do anything here;
        /// Dial, PickupCall and Unregister fall back to the base defaults.
        /// </summary>
        protected class UnRegisteredState : ApeStateBase
        {
            public UnRegisteredState(Ape ape)
                : base(ape, ZentaTor.APE.ApeState.UnRegistered)
            {
            }
            public override void HandleRegistrationSuccess()
            {
                ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.Registered], RegistrationError.Success, string.Empty);
            }
            /// <summary>
            /// A failure with an exception moves to TryingToRegister. SIP errors keep the state and
            /// only raise the event: 401 and 407 as WrongCredentials, 403 as Forbidden, and any
            /// other code as UnknownPermanentError.
            /// </summary>
            public override void HandleRegistrationFailure(System.Exception exception, int sip_error_code, string sip_error_text)
            {
                if (exception != null)
                {
                    ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.TryingToRegister], RegistrationError.NetworkUnavailable, string.Empty);
                }
                else
                {
                    if (sip_error_code == 401 || sip_error_code == 407)
                    {
                        Ape._FireRegistrationActivityEvent(ZentaTor.APE.ApeState.UnRegistered, ZentaTor.APE.ApeState.UnRegistered, RegistrationError.WrongCredentials, string.Empty);
                    }
                    else if (sip_error_code == 403)
                    {
                        Ape._FireRegistrationActivityEvent(ZentaTor.APE.ApeState.UnRegistered, ZentaTor.APE.ApeState.UnRegistered, RegistrationError.Forbidden, sip_error_text);
                    }
                    else
                    {
                        Ape._FireRegistrationActivityEvent(ZentaTor.APE.ApeState.UnRegistered, ZentaTor.APE.ApeState.UnRegistered, RegistrationError.UnknownPermanentError, sip_error_text);
                    }
                }
            }
            public override bool Register(int timeout_ms)
            {
                Ape._DoRegister(timeout_ms);
                return Ape.State == ZentaTor.APE.ApeState.Registered;
            }
        }
        /// <summary>
        /// Entered after a registration failure with an exception. While active, a registration
        /// capsule on the shared timer retries _Register at the configured interval in minutes.
        /// </summary>
        protected class TryingToRegisterState : ApeStateBase
        {
            public TryingToRegisterState(Ape ape)
                : base(ape, ZentaTor.APE.ApeState.TryingToRegister)
            {
            }
            /// <summary>
            /// Registered on activation and removed on deactivation, so retries run only while this
            /// state is current.
            /// </summary>
            protected override void StateActivated()
            {
                MultipleCounterTimer.GetTimer(this.Ape.GetType()).RegisterCapsule(
                          Ape._RegistrationCapsule,
                          new MultipleCounterTimerCounter(TimeSpan.FromMinutes(ApeConst.ReRegistrationIntervalMinutes)));
            }
            protected override void StateDeactivated()
            {
                MultipleCounterTimer.GetTimer(this.Ape.GetType()).UnregisterCapsule(Ape._RegistrationCapsule);
            }
            public override void HandleRegistrationSuccess()
            {
                ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.Registered], RegistrationError.Success, string.Empty);
            }

            /// <summary>
            /// A further exception re-enters this same state, which fires the event but does not
            /// rerun activation. SIP errors only raise the event, with 401 and 407 reported as
            /// WrongCredentials.
            /// </summary>
            public override void HandleRegistrationFailure(System.Exception exception, int sip_error_code, string sip_error_text)
            {
                if (exception != null)
                {
                    ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.TryingToRegister], RegistrationError.NetworkUnavailable, string.Empty);
                }
                else
                {
                    if (sip_error_code == 401 || sip_error_code == 407)
                    {
                        Ape._FireRegistrationActivityEvent(ZentaTor.APE.ApeState.UnRegistered, ZentaTor.APE.ApeState.UnRegistered, RegistrationError.WrongCredentials, string.Empty);
                    }
                    else
                    {
                        Ape._FireRegistrationActivityEvent(ZentaTor.APE.ApeState.UnRegistered, ZentaTor.APE.ApeState.UnRegistered, RegistrationError.UnknownPermanentError, sip_error_text);
                    }
                }
            }
            public override bool Register(int timeout_ms)
            {
                Ape._DoRegister(timeout_ms);
                return Ape.State == ZentaTor.APE.ApeState.Registered;
            }
            /// <summary>
            /// Moves straight to UnRegistered without sending anything; deactivation removes the
            /// retry capsule.
            /// </summary>
            public override void Unregister(int timeout_ms)
            {
                ChangeStateTo(StateContainer[ZentaTor.APE.ApeState.UnRegistered], RegistrationError.Success, string.Empty);
            }
        }
        /// <summary>
        /// Holds one instance of each state per Ape. Indexing with any other ApeState value throws
        /// KeyNotFoundException from the dictionary.
        /// </summary>
        protected class ApeStateContainer
        {
            private Dictionary<ApeState, ApeStateBase> _States = new Dictionary<ApeState, ApeStateBase>();
            public ApeStateContainer(Ape ape)
            {
                this._States.Add(ApeState.UnRegistered, new UnRegisteredState(ape));
                this._States.Add(ApeState.Registered, new RegisteredState(ape));
                this._States.Add(ApeState.TryingToRegister, new TryingToRegisterState(ape));
            }
            public ApeStateBase this[ApeState state] { get { return _States[state]; } }
        }
        private ApeStateContainer _StateContainer;
        #region private fields

        // UserName, AuthName, and Password needed for account registration

        private string _UserName;
        private string _AuthName;
        private string _Password;
        private bool _bindToAllNics;
        private string _UnresolvedDomain;
        private ushort _UnresolvedRemotePort;
        private string _Proxy;
        private bool _allowIncomingCalls;

        private ISipProfile _profile;

        private ApeStateBase _CurrentState;
        #endregion

        /// <summary>
        /// Raised from ChangeStateTo on every transition, and directly by the failure handlers for
        /// errors that keep the current state.
        /// </summary>
        private void _FireRegistrationActivityEvent(ApeState old_ape_state, ApeState new_ape_state, RegistrationError registration_error, string error_text)
        {
            if (RegistrationActivity != null)
            {
                RegistrationActivity(old_ape_state, new_ape_state, registration_error, error_text);
            }
        }

        #region Voice Mail
        private VoiceMailSubscriber _VoiceMailSubscriber;
        #endregion
        #region Subscriptions
        private SharedList<Subscription> _Subscriptions;
        #endregion

        #region Publications
        PresenceEventPublisher _presenceEventPublisher;
        #endregion
        public System.Net.IPEndPoint AdHocSIPProxy;

        /// <summary>
        /// The handler is detached before removal so the list and event no longer reference the
        /// ended subscription.
        /// </summary>
        void _Subscription_Terminated(object sender, EventArgs e)
        {
            if (sender is Subscription)
            {
                ((Subscription)sender).Terminated -= _Subscription_Terminated;
                _Subscriptions.Remove((Subscription)sender);
            }
        }
    }//class Ape
}//namespace ZentaTor.APE
