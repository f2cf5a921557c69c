/*
 * Models one phone call or a conference for the engine, translating state changes of the
 * underlying SipCall into PeteCall states and telling COM-visible handlers about state,
 * capability, conference-membership and remote-number changes. A conference master holds child
 * PeteCalls, listens to their internal state events and takes their common state; it mixes their
 * audio by adding each child's RTP token to the RTP of the call at the head of its list.
 * Capabilities are computed on demand from the call state, conference role, mute state and whether
 * the engine is Idle. Commands such as hold, answer or hang up are nested invokables that run on
 * the engine dispatcher and report completion from the next state change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.RealTimeProtocol;
using ZentaTor.LogUtils;
using ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel;
using ZentaTor.PhoneEasyTelephonyEngine.Threading;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Text;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    /// <summary>
    /// Represents a private call or a conference
    /// </summary>
    [Guid("5826D5CA-0B74-4804-8B98-274317346208")]
    [ComVisible(true)]
    public class PeteCall :
        IPeteCall,
        IPeteCapabilityQueryable,
        IPeteCallDiagnostics
    {
        /// <summary>
        /// Shared across all instances; the first PeteCall created gets Id 0 and each later one
        /// gets the next integer.
        /// </summary>
        private static int _idCounter = 0;
        /// <summary>
        /// Lock object that serialises access to the shared id counter when calls are constructed
        /// on different threads.
        /// </summary>
        private static Object _idCounterCritSection = new Object();
        /// <summary>
        /// Assigned by a field initializer, so each instance draws its id before the constructor
        /// body runs.
        /// </summary>
        private int _id = _generateId();
        private static int _generateId()
        {
            int ret;

            // The lock makes the read and increment one step, so two instances created at once
            // never get the same id.
            lock (_idCounterCritSection)
            {
                ret = _idCounter++;
            }

            return ret;
        }

        /// <summary>
        /// Maps SipCall states to PeteCall states; a SipCall state without an entry makes the
        /// indexer lookups in HandleApeCallStateChange and the ApeCall setter throw
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<SipCallState, PeteCallState> _callStateMap;
        /// <summary>
        /// Capabilities for states whose answer does not depend on direction; Ringing and
        /// Terminated have no entry and are settled in _getCapabilitiesFromPeteCall.
        /// </summary>
        private static Dictionary<PeteCallState, PeteCapabilities> _stateCapabilitiesMap;
        /// <summary>
        /// Children of a conference master, in join order; index 0 is the head whose RTP mixes in
        /// every other child's token.
        /// </summary>
        private List<PeteCall> _calls;
        private SipCall _apeCall;
        /// <summary>
        /// Set only while this call is a child of a conference; a non-null value blanks this call's
        /// capabilities and is cleared on removal.
        /// </summary>
        private IPeteCall _confMaster;
        private PeteCallDirection _direction;
        private PeteCallState _state;
        private Pete _pete;
        /// <summary>
        /// Taken in the constructor and used only for a conference master's duration, since a
        /// master has no SipCall to ask.
        /// </summary>
        private DateTime _callStartTime;

        private IPeteCallStateChangeEvent _stateChangeHandler;
        private IIsInConferenceChangeEvent _isInConferenceChangeEventHandler;
        private IConferenceMasterUpdateEvent _confMasterUpdateEventHandler;
        private IPeteCapabilitiesChangeEvent _capabilitiesChangeEventHandler;
        private IRemoteNumberChangedEvent _remoteNumberChangedEventHandler;
        /// <summary>
        /// Internal subscribers are the conference master (for its children) and the invokables
        /// waiting for the outcome of a command.
        /// </summary>
        internal event EventHandler<PeteCallStateChangeEventArgs> StateChangeInternal;

        /// <summary>
        /// Last raw (URL-encoded) remote number seen; used so that handlers are told only when the
        /// number really changes.
        /// </summary>
        private string _RemoteNumber="";

        static PeteCall()
        {
            // Early is the SipCall term for a call not yet answered, which the engine calls
            // Ringing; Dialtone has no SipCall counterpart because a dialtone call has no SipCall.
            _callStateMap = new Dictionary<SipCallState, PeteCallState>();
            _callStateMap.Add(SipCallState.Active, PeteCallState.Active);
            _callStateMap.Add(SipCallState.Early, PeteCallState.Ringing);
            _callStateMap.Add(SipCallState.Held, PeteCallState.Held);
            _callStateMap.Add(SipCallState.Terminated, PeteCallState.Terminated);

            _stateCapabilitiesMap = new Dictionary<PeteCallState, PeteCapabilities>();
            // An active call offers hang up, blind transfer, hold, DTMF and conferencing; mute or
            // unmute is added later from the live RTP state.
            _stateCapabilitiesMap.Add(
                PeteCallState.Active,
                PeteCapabilities.Hangup |
                PeteCapabilities.BlindTransfer |
                PeteCapabilities.Hold |
                PeteCapabilities.SendDtmf |
                PeteCapabilities.Conference);
            // A dialtone call can only dial or be dropped.
            _stateCapabilitiesMap.Add(
                PeteCallState.Dialtone,
                PeteCapabilities.Dial | PeteCapabilities.Hangup);
            // A held call can be transferred either way, resumed or conferenced, but not hung up
            // through this table.
            _stateCapabilitiesMap.Add(
                PeteCallState.Held,
                PeteCapabilities.BlindTransfer |
                PeteCapabilities.ConsultativeTransfer |
                PeteCapabilities.Unhold |
                PeteCapabilities.Conference);
        }

        private void _logInfo(string msg)
        {
            _logThread(msg, EventLogEntryType.Information);
        }
        /// <summary>
        /// Appends the managed thread id and name to every entry, so log readers can see whether a
        /// call was touched off the dispatcher thread.
        /// </summary>
        private void _logThread(string msg, EventLogEntryType event_type)
        {
            string txt = String.Format("{0} on thread {1} {2}",
                msg, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);
            ApplicationLog<PeteLogCategories>.WriteEntry(txt, LogDetailLevel.DetailedSummary,
                PeteLogCategories.Call, 0, event_type);
        }

        /// <summary>
        /// A conference master is only accepted as Active or Held because _getCapabilities throws
        /// for any other non-Terminated master state.
        /// </summary>
        public PeteCall(PeteCallDirection direction, PeteCallState state, Pete pete)
        {
            if (direction == PeteCallDirection.ConferenceMaster
                && state != PeteCallState.Active
                && state != PeteCallState.Held)
            {
                throw new Bug("Conference master can only be in Active or Held states!");
            }
            _direction = direction;
            _pete = pete;
            // Engine state changes re-run the capability query, because every capability is
            // withheld unless the engine is Idle; the subscription is dropped in Close and when
            // the SipCall terminates.
            _pete.StateChangedInternal += new EventHandler<PeteStateChangedEventArgs>(_handlePeteStateChange);
            _state = state;
            _calls = new List<PeteCall>();
            _callStartTime = DateTime.Now;
        }

        private void _fireIsInConferenceChange(bool new_value)
        {
            // Copying the handler to a local first means a concurrent reassignment cannot turn it
            // null between the check and the call.
            IIsInConferenceChangeEvent handler = _isInConferenceChangeEventHandler;

            if (handler != null)
            {
                handler.HandleIsInConferenceChange(new_value);
            }
        }

        /// <summary>
        /// Internal listeners run before the COM handler, so a conference master has already
        /// updated itself from this child when external code hears of the change.
        /// </summary>
        private void _fireStateChange(PeteCallState old_state, PeteCallState new_state)
        {
            this._logInfo("_fireStateChange old_state: " + old_state + ", new_state: " + new_state);
            if (this.StateChangeInternal != null)
            {
                this.StateChangeInternal(this, new PeteCallStateChangeEventArgs(old_state, new_state));
            }
            IPeteCallStateChangeEvent handler = _stateChangeHandler;
            if (handler != null)
            {

                handler.HandleStateChange(old_state, new_state);
            }
        }

        private void _fireConferenceUpdated()
        {
            IConferenceMasterUpdateEvent handler = _confMasterUpdateEventHandler;
            if (handler != null)
            {
                handler.HandleConferenceUpdate();
            }
        }

        private delegate void WriteCallState(StringBuilder sb, PeteCall call, string indent);

        /// <summary>
        /// Capabilities are only computed when someone listens, so a call with no handler never
        /// runs the query.
        /// </summary>
        private void _fireCapabilitiesChange()
        {
            IPeteCapabilitiesChangeEvent handler = _capabilitiesChangeEventHandler;
            if (handler != null)
            {
                PeteCapabilities cap = _getCapabilities();
                this._logInfo("_fireCapabilitiesChange " + cap);
                handler.HandleCapabilitiesChanged(cap);
            }
        }

        /// <summary>
        /// Compares the raw value against the stored one, so repeated notifications of the same
        /// number are swallowed; handlers receive the URL-decoded form, for example "%2B4912" is
        /// passed on as "+4912".
        /// </summary>
        private void _fireRemoteNumberChange(string new_number)
        {
            if (new_number != this._RemoteNumber)
            {
                this._RemoteNumber = new_number;
                var handler = this._remoteNumberChangedEventHandler;
                if (handler != null)
                {
                    handler.HandleRemoteNumberChanged(HttpUtility.UrlDecode(this._RemoteNumber));
                }
            }
        }

        /// <summary>
        /// Engine state does not change this call's state, only whether anything is offered, so
        /// only the capabilities are re-announced.
        /// </summary>
        private void _handlePeteStateChange(object sender, PeteStateChangedEventArgs e)
        {
            _fireCapabilitiesChange();
        }

        /// <summary>
        /// Result: Empty for a conference child, for any call while the engine is busy, and for a
        /// master with no children; a master's set comes from its own state plus its children's
        /// mute states; any other call uses the state table.
        /// </summary>
        private PeteCapabilities _getCapabilities()
        {
            PeteCapabilities cap = PeteCapabilities.Empty;

            // Calls inside a conference report no capabilities. Only the master acts for them, and
            // nothing is offered unless the engine is Idle (no command sequence running).
            if (!(_confMaster != null) && _pete.State == PeteState.Idle)
            {
                // Example: an Active master with children A muted and B unmuted gives Hangup |
                // Hold | Unmute | Mute, since one child can be unmuted and another muted.
                if (_direction == PeteCallDirection.ConferenceMaster)
                {
                    if (_calls.Count > 0)
                    {
                        if (_state == PeteCallState.Active)
                        {
                            cap = PeteCapabilities.Hangup | PeteCapabilities.Hold;
                        }
                        else if (_state == PeteCallState.Held)
                        {
                            cap = PeteCapabilities.Unhold;
                        }
                        else if (_state == PeteCallState.Terminated)
                        {
                            //--- do nothing
                        }
                        else
                        {
                            // Masters are only built as Active or Held and only take states shared
                            // by all children, so reaching this branch throws a Bug exception.
                            throw new Bug("The conmaster is in invalid state: " + _state + ". This needs to be fixed!");
                        }

                        // any_child_muted starts false and all_children_muted starts true, so with
                        // all children muted only Unmute is added and with none muted only Mute.
                        bool any_child_muted = false;
                        bool all_children_muted = true;
                        foreach (PeteCall child in _calls)
                        {
                            any_child_muted = any_child_muted || child.Muted;
                            all_children_muted = all_children_muted && child.Muted;
                        }
                        if (any_child_muted)
                        {
                            cap |= PeteCapabilities.Unmute;
                        }
                        if (!all_children_muted)
                        {
                            cap |= PeteCapabilities.Mute;
                        }
                    }
                }
                else
                {
                    cap = _getCapabilitiesFromPeteCall(this);
                }
            }

            return cap;
        }
        /// <summary>
        /// Table states give their fixed set; Ringing depends on direction (incoming may be
        /// answered or diverted, outgoing may be dropped or sent DTMF); every other state yields
        /// Empty.
        /// </summary>
        private static PeteCapabilities _getCapabilitiesFromPeteCall(PeteCall call)
        {
            PeteCapabilities cap = PeteCapabilities.Empty;

            // TryGetValue resets cap to its default when it fails, so every branch below assigns
            // cap explicitly.
            if (!_stateCapabilitiesMap.TryGetValue(call._state, out cap))
            {
                PeteCallState peteCallState = call._state;
                if (peteCallState == PeteCallState.Ringing)
                {
                    PeteCallDirection peteCallDirection = call._direction;
                    if (peteCallDirection == PeteCallDirection.ConferenceMaster)
                    {
                        throw new Bug("Conference master PeteCall is in ringing state - this is wrong!");
                    }
                    else if (peteCallDirection == PeteCallDirection.Incoming)
                    {
                        cap = PeteCapabilities.Divert | PeteCapabilities.Answer;
                    }
                    else if (peteCallDirection == PeteCallDirection.Outgoing)
                    {
                        cap = PeteCapabilities.Hangup | PeteCapabilities.SendDtmf;
                    }
                }
                else
                {
                    cap = PeteCapabilities.Empty;
                }
            }

            //--- adjust caps that depend on 'muted' value
            if (call.State == PeteCallState.Active)
            {
                // Only an active call can change its mute state; a held call reports neither Mute
                // nor Unmute.
                cap |= (call.Muted) ? PeteCapabilities.Unmute : PeteCapabilities.Mute;
            }

            return cap;
        }

        #region Logic
        #region PeteCallStateChange handles

        /// <summary>
        /// Subscribed to each child's StateChangeInternal in AddPeteCall; a terminated child leaves
        /// the conference, otherwise the master follows once all children agree.
        /// </summary>
        private void _handlePeteCallStateChange(object sender, PeteCallStateChangeEventArgs e)
        {
            if (e.NewState == PeteCallState.Terminated)
            {
                // Removing the last child closes the master, so a conference ends when its final
                // member hangs up.
                this.RemovePeteCall(sender as PeteCall);
            }
            else if (_calls.Count == 0)
            {
                throw new Bug("This event should not be despatched at this time!");
            }
            else
            {
                // Example: children A and B both Active; A goes Held, the states differ and the
                // master stays Active; when B goes Held too, the master becomes Held and fires its
                // events.
                bool all_children_same_state = true;
                PeteCallState new_call_state = _calls[0].State;
                foreach (PeteCall call in _calls)
                {
                    all_children_same_state = all_children_same_state && (call.State == new_call_state);
                }

                if (all_children_same_state)
                {
                    PeteCallState old_state = _state;
                    _state = new_call_state;

                    _fireStateChange(old_state, _state);
                    _fireCapabilitiesChange();
                }
            }
        }

        /// <summary>
        /// Tears down a master or a dialtone call: detaches from the engine, releases every child,
        /// then reports Terminated.
        /// </summary>
        public void Close()
        {
            _pete.StateChangedInternal -= _handlePeteStateChange;
            // Iterates over a copy because _removeChildCall removes entries from _calls while the
            // loop runs.
            foreach (PeteCall call in _calls.ToArray())
            {
                _removeChildCall(call);
            }
            PeteCallState old_state = _state;
            this._state = PeteCallState.Terminated;

            _fireStateChange(old_state, PeteCallState.Terminated);
            _fireCapabilitiesChange();
        }

        #endregion
        #region Conferencing

        /// <summary>
        /// Rejects null, calls that already belong to a conference and other masters, so a child
        /// has exactly one master and conferences never nest.
        /// </summary>
        public void AddPeteCall(PeteCall call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null!");
            }
            if (call._confMaster != null)
            {
                throw new ArgumentException("call is already in a conference!");
            }
            if (call._direction == PeteCallDirection.ConferenceMaster)
            {
                throw new ArgumentException("call is a conference master itself!");
            }

            // The call is appended before _join so that the count in _join already includes it and
            // the head at index 0 is known.
            _calls.Add(call);
            call._confMaster = this;
            call.StateChangeInternal += _handlePeteCallStateChange;
            _join(call);

            // The child reports itself as in conference and re-announces capabilities, which are
            // now Empty because _confMaster is set; the master then reports the new membership and
            // its own capabilities.
            call._fireIsInConferenceChange(true);
            call._fireCapabilitiesChange();
            this._fireConferenceUpdated();
            this._fireCapabilitiesChange();
        }

        /// <summary>
        /// Mixing starts only with the second child: the first call added becomes the head and has
        /// nothing to join.
        /// </summary>
        private void _join(PeteCall call)
        {
            if (_calls.Count > 1)
            {
                // Example: with children [A, B, C] after adding C, C's RTP token is read and A's
                // RTP is told to conference it, so A carries both B and C.
                SipCall master = _calls[0]._apeCall;
                SipCall slave = call._apeCall;

                //--- get token of the new call
                uint token = 0;
                slave.AccessRtp(delegate(Rtp rtp)
                {
                    token = rtp.Token;
                });

                //--- add the token to the first call in the conference
                master.AccessRtp(delegate(Rtp rtp)
                {
                    rtp.Conference(token);
                });
            }
        }

        /// <summary>
        /// Throws for null or for a call that is not a child; otherwise detaches it and either
        /// closes the master or refreshes its capabilities.
        /// </summary>
        public void RemovePeteCall(PeteCall call)
        {
            if (call == null)
            {
                throw new ArgumentNullException("call == null");
            }
            if (!_calls.Contains(call))
            {
                throw new InvalidOperationException("call is not in the list!");
            }

            _removeChildCall(call);

            if (_calls.Count == 0)
            {
                Close();
            }
            else
            {
                _fireCapabilitiesChange();
            }
        }

        /// <summary>
        /// Works for both RemovePeteCall and Close; the check below must run before the call is
        /// taken out of _calls, since it needs the call's position.
        /// </summary>
        private void _removeChildCall(PeteCall call)
        {
            //--- previous is in the middle or at the end of the list
            bool rejoin = false;

            // The head of the list is the call whose RTP holds every other member's token.
            // Removing it while others remain means the remaining calls must be detached from it
            // and re-attached to the new head; a single remaining call is only detached.
            if (_calls.Count > 1 && _calls.IndexOf(call) == 0)
            {
                //--- previous is at the head of the conference list
                rejoin = true;
            }

            // The list is shortened before _exclude runs, because _exclude treats the new
            // _calls[0] as the head and walks only the remaining children.
            _calls.Remove(call);
            call._confMaster = null;
            call.StateChangeInternal -= _handlePeteCallStateChange;
            _exclude(call, rejoin); //--- this has to happen after RemoveChild

            call._fireIsInConferenceChange(false);
            // Only the master's conference-updated event fires here; capability changes are left
            // to the caller.
            _fireConferenceUpdated();
        }

        /// <summary>
        /// With children [A, B, C]: removing B splits B's token from A; removing A splits B and C
        /// from A and then joins C into B, the new head.
        /// </summary>
        private void _exclude(PeteCall call, bool re_join)
        {
            // If no call is left, there is no mixing to undo. A single remaining head still holds
            // the removed call's token, so it is split as well.
            if (_calls.Count > 0)
            {
                if (re_join)
                {
                    //--- get out from the chain
                    SipCall old_head = call._apeCall;
                    // Rejoin path: each remaining call's token is withdrawn from the removed head.
                    // The remaining calls, from index 1 on, are then conferenced into the new head
                    // at index 0.
                    foreach (PeteCall peteCall in _calls)
                    {
                        // Every remaining call, including the new head, is unconferenced from the
                        // old head, so the removed call carries no other member's audio
                        // afterwards.
                        _split(old_head, peteCall._apeCall);
                    }
                    // Starts at 1 because index 0 is the new head, and _join mixes each later
                    // child into _calls[0].
                    for (int i = 1; i < _calls.Count; i++)
                    {
                        _join(_calls[i]);
                    }
                }
                else
                {
                    // Not the head: only the head holds this call's token, so one split undoes the
                    // mix.
                    _split(_calls[0]._apeCall, call._apeCall);
                }
            }
        }

        /// <summary>
        /// Mirror of _join for one pair: reads the slave's RTP token and asks the master's RTP to
        /// drop it.
        /// </summary>
        private void _split(SipCall master, SipCall slave)
        {
            uint token = 0;
            slave.AccessRtp(delegate(Rtp rtp)
            {
                token = rtp.Token;
            });

            master.AccessRtp(delegate(Rtp rtp)
            {
                rtp.Unconference(token);
            });
        }

        #endregion

        #endregion

        /// <summary>
        /// Called for a call that owns a SipCall; a master has no SipCall, so a call with children
        /// here throws.
        /// </summary>
        internal void HandleApeCallStateChange()
        {
            if (_calls.Count > 0)
            {
                throw new Bug("Ape call state change was despatched on a conference master - this is wrong!");
            }

            // A terminated call no longer needs engine state updates, so the subscription made in
            // the constructor is dropped here.
            PeteCallState new_pete_call_state = _callStateMap[_apeCall.State];
            if (new_pete_call_state == PeteCallState.Terminated)
            {
                _pete.StateChangedInternal -= _handlePeteStateChange;
            }
            // Events fire only on a real change, so repeated SipCall notifications of the same
            // state are silent.
            if (new_pete_call_state != _state)
            {
                PeteCallState old_peteCallState = _state;
                _state = new_pete_call_state;
                _fireStateChange(old_peteCallState, new_pete_call_state);
                _fireCapabilitiesChange();
            }
        }

        public SipCall ApeCall
        {
            get { return _apeCall; }
            // Refuses masters and null; when a new SipCall replaces an old one, the remote-number
            // handler moves with it, so only the current SipCall reports numbers.
            set
            {
                if (_direction == PeteCallDirection.ConferenceMaster)
                {
                    throw new Bug("ApeCall cannot be assigned to a conference master!");
                }
                if (value == null)
                {
                    throw new Bug("A null reference cannot be assigned to ApeCall!");
                }
                //--- remove handler
                if (_apeCall != null)
                {
                    _apeCall.RemoteNumberChanged -= _fireRemoteNumberChange;
                }
                _apeCall = value;
                //--- add handler
                _apeCall.RemoteNumberChanged += new RemoteNumberIdChangedHandler(_fireRemoteNumberChange);

                PeteCallState old_state = this._state;
                // The state is taken from the new SipCall at once. Early maps to Ringing.
                this._state = _callStateMap[this._apeCall.State];
                // The state change is reported with Dialtone as the old state, followed by the
                // capability change and the remote number taken from the new SipCall.
                if (this._state != old_state)
                {
                    this._fireStateChange(PeteCallState.Dialtone, this._state);
                    this._fireCapabilitiesChange();
                    this._fireRemoteNumberChange(this._apeCall.RemoteLineId);
                }
            }
        }

        /// <summary>
        /// True only for a call with neither a SipCall nor children, that is a dialtone call
        /// waiting for a number; a master with children is never a dialtone call.
        /// </summary>
        public bool IsDialtoneCall
        {
            get
            {
                return _apeCall == null && _calls.Count == 0;
            }
        }


        /// <summary>
        /// Builds a readable dump of this call and, for a master, its children, with the work done
        /// on the engine dispatcher thread while the caller blocks.
        /// </summary>
        string IPeteCallDiagnostics.GetStateSnapshotAsText()
        {
            StringBuilder result = new StringBuilder();
            WriteCallState writeCallState = delegate(StringBuilder sb, PeteCall call, string indent)
            {
                sb.AppendFormat("{0}{1} Call to {2}, {3}; Duration: {4} sec; Muted: {5}; IsInConference: {6}\n", indent, call.State, call.RemoteNumber, call.Direction, call.CallDurationSeconds, call.Muted, call.IsInConference);
                sb.AppendFormat("{0}\tCurrent capabilities: {1}\n", indent, call.QueryCapabilities());
                if (call._apeCall == null)
                {
                    sb.AppendFormat("{0}\t_apeCall == null\n", indent);
                }
                else
                {
                    sb.AppendFormat("{0}\t_apeCall.State == {1}\n", indent, call._apeCall.State);
                }
            };

            // The caller waits on this event until the dispatcher delegate has filled the builder,
            // bounded by PeteTimeouts.GetStateSnapshotWait.
            AutoResetEvent sync_event = new AutoResetEvent(false);
            _pete.Dispatcher.BeginInvoke(delegate()
            {
                writeCallState(result, this, string.Empty);
                if (_calls.Count > 0)
                {
                    // A call with children is expected to be a master; any other direction is
                    // flagged in the dump text.
                    if (this.Direction != PeteCallDirection.ConferenceMaster)
                    {
                        result.AppendLine("\tERROR! Wrong Direction!");
                    }
                    result.AppendLine("\tCalls in the conference:");
                    for (int i = 0; i < _calls.Count; i++)
                    {
                        writeCallState(result, _calls[i], "\t");
                    }
                }
                sync_event.Set();
            });
            sync_event.WaitOne(PeteTimeouts.GetStateSnapshotWait);

            return result.ToString();
        }

        public AnswerMode AutoAnswerRequest
        {
            get
            {
                // A call without a SipCall, such as a master or dialtone call, reports
                // NoneSpecified.
                return (_apeCall == null) ? AnswerMode.NoneSpecified : _apeCall.AutoAnswerRequest;
            }
        }

        public IPeteCallDiagnostics Diagnostics
        {
            get { return this; }
        }

        public int Id
        {
            get { return _id; }
        }

        public PeteCallState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Base for commands on a call: Invoke posts OnInvoke to the engine dispatcher, and
        /// subclasses report the outcome through FireInvocationTerminated, which is posted to the
        /// dispatcher as well.
        /// </summary>
        internal abstract class InvokableBase :
            IAsyncInvokable
        {
            private string _name;
            private PeteCall _call;
            private Pete _pete;

            private EventHandler<AsyncInvocationResultEventArgs> _invocationTerminatedHandler;
            public event EventHandler<AsyncInvocationResultEventArgs> InvocationTerminated
            {
                // Synchronized makes add and remove lock on the invokable, so handlers combined
                // from several threads are not lost.
                [MethodImpl(MethodImplOptions.Synchronized)]
                add
                {
                    _invocationTerminatedHandler = (EventHandler<AsyncInvocationResultEventArgs>)System.Delegate.Combine(_invocationTerminatedHandler, value);
                }
                [MethodImpl(MethodImplOptions.Synchronized)]
                remove
                {
                    _invocationTerminatedHandler = (EventHandler<AsyncInvocationResultEventArgs>)System.Delegate.Remove(_invocationTerminatedHandler, value);
                }
            }

            public string Name
            {
                get { return _name; }
            }

            protected abstract void OnInvoke();
            /// <summary>
            /// Completion is delivered through the dispatcher, so a result reported from inside
            /// OnInvoke reaches subscribers after OnInvoke has returned; the event argument is the
            /// negation of success.
            /// </summary>
            protected void FireInvocationTerminated(bool success)
            {
                _pete.Dispatcher.BeginInvoke(delegate()
                {
                    if (_invocationTerminatedHandler != null)
                    {
                        _invocationTerminatedHandler(this, new AsyncInvocationResultEventArgs(!success));
                    }
                });
            }

            public void Invoke()
            {
                Pete.Dispatcher.BeginInvoke(OnInvoke);
            }

            public Pete Pete
            {
                get { return _pete; }
            }

            public PeteCall Call
            {
                get { return _call; }
            }

            /// <summary>
            /// Call, engine and a non-empty name are required; the ArgumentNullException messages
            /// name which one was missing.
            /// </summary>
            public InvokableBase(PeteCall call, Pete pete, string name)
            {
                if (call == null)
                {
                    throw new ArgumentNullException("call is null!");
                }
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name is null!");
                }
                if (pete == null)
                {
                    throw new ArgumentNullException("pete is null!");
                }
                _name = name;
                _call = call;
                _pete = pete;
            }
        }

        /// <summary>
        /// Diverts a ringing incoming call; success means the next state change of the call is
        /// Terminated.
        /// </summary>
        internal class DivertInvokable :
            InvokableBase
        {
            private string _remoteNumber;

            /// <summary>
            /// Unsubscribes on the first change, so only the state that follows the divert decides
            /// the result.
            /// </summary>
            private void _handleStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                this.Call.StateChangeInternal -= _handleStateChange;
                if (e.NewState == PeteCallState.Terminated)
                {
                    this.FireInvocationTerminated(true);
                }
                else
                {
                    this.FireInvocationTerminated(false);
                }
            }

            protected override void OnInvoke()
            {
                // Subscribing before the state check lets the same handler see the outcome of the
                // Divert call below.
                this.Call.StateChangeInternal += _handleStateChange;
                var current_state = this.Call.State;
                // A call that ended in the meantime cannot be diverted, so failure is reported at
                // once without touching the SipCall.
                if (current_state == PeteCallState.Terminated)
                {
                    this.Call.StateChangeInternal -= _handleStateChange;
                    this.FireInvocationTerminated(false);
                }
                else
                {
                    this.Call.ApeCall.Divert(0, _remoteNumber);
                }
            }

            public DivertInvokable(PeteCall call, Pete pete, string remote_number)
                : base(call, pete, "DivertInvokable")
            {
                // Terminated is accepted so that OnInvoke can report failure instead of throwing;
                // otherwise the call must be incoming and Ringing.
                if (
                    (call.State != PeteCallState.Ringing ||
                     call.Direction != PeteCallDirection.Incoming) &&
                    call.State != PeteCallState.Terminated
                    )
                {
                    throw new Bug(string.Concat(new string[] { "Attempt to divert on call which is in the invalid state. State: ", call.State.ToString(), "; direction: ", call.Direction.ToString() }));
                }
                if (remote_number == null)
                {
                    throw new ArgumentNullException("remote_number == null!");
                }
                if (remote_number == "")
                {
                    throw new ArgumentException("remote_number == String.Empty!");
                }
                _remoteNumber = remote_number;
            }
        }

        /// <summary>
        /// Holds an active call; success means the next state change is to Held.
        /// </summary>
        internal class HoldInvokable :
            InvokableBase
        {
            private void _handleCallStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                Call.StateChangeInternal -= _handleCallStateChange;
                FireInvocationTerminated(e.NewState == PeteCallState.Held);
            }

            protected override void OnInvoke()
            {
                Call.StateChangeInternal += _handleCallStateChange;
                PeteCallState current_state = Call.State;
                // Nothing is sent unless the call is Active; a call already Held counts as
                // success, any other state as failure.
                if (current_state != PeteCallState.Active)
                {
                    Call.StateChangeInternal -= _handleCallStateChange;
                    FireInvocationTerminated(current_state == PeteCallState.Held);
                }
                else
                {
                    Call._apeCall.Hold(0);
                }
            }

            public HoldInvokable(PeteCall call, Pete pete)
                : base(call, pete, "HoldInvokable")
            {
                // A dialtone call has no SipCall to hold, so construction is refused.
                if (call.IsDialtoneCall)
                {
                    throw new Bug("HoldInvokable was created on a dialtone call!");
                }
            }
        }

        /// <summary>
        /// Ends a call of any kind; success means the next state is Terminated.
        /// </summary>
        internal class HangupInvokable :
            InvokableBase
        {
            private void _handleCallStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                Call.StateChangeInternal -= _handleCallStateChange;
                FireInvocationTerminated(e.NewState == PeteCallState.Terminated);
            }

            protected override void OnInvoke()
            {
                Call.StateChangeInternal += _handleCallStateChange;
                PeteCallState current_state = Call.State;
                // A call that is already Terminated counts as success immediately.
                if (current_state == PeteCallState.Terminated)
                {
                    Call.StateChangeInternal -= _handleCallStateChange;
                    FireInvocationTerminated(current_state == PeteCallState.Terminated);
                }
                else if (current_state == PeteCallState.Dialtone)
                {
                    // A dialtone call has no SipCall, so Close ends it locally; Close fires
                    // Terminated through StateChangeInternal, which reaches the handler above and
                    // reports success.
                    Call.Close();
                }
                else
                {
                    Call._apeCall.HangUp(0);
                }
            }

            public HangupInvokable(PeteCall call, Pete pete)
                : base(call, pete, "HangupInvokable")
            {
            }
        }

        /// <summary>
        /// Hands a held call to another number; success is reported as soon as the transfer request
        /// is issued, without waiting for a state change.
        /// </summary>
        internal class BlindTransferInvokable :
            InvokableBase
        {
            private string _remoteNumber;

            protected override void OnInvoke()
            {
                PeteCallState current_state = Call.State;
                if (current_state == PeteCallState.Terminated)
                {
                    FireInvocationTerminated(false);
                }
                else if(current_state == PeteCallState.Held)
                {
                    Call.ApeCall.BlindTransfer(0, this._remoteNumber);
                    FireInvocationTerminated(true);
                }
                else
                {
                    // An Active or Ringing call reaching this point throws; the call must already
                    // be Held when OnInvoke runs.
                    throw new Bug("BlindTransferInvokable invoked on a " + current_state + " call!");
                }
            }

            public BlindTransferInvokable(PeteCall call, Pete pete, string remote_number)
                : base(call, pete, "BlindTransferInvokable")
            {
                // Terminated is accepted so that the invocation can report failure instead of
                // throwing; Active because Pete.BlindTransfer holds the call in the step before.
                if (call.State != PeteCallState.Held && call.State != PeteCallState.Active &&
                    call.State != PeteCallState.Terminated)
                {
                    throw new Bug(string.Concat(new string[] { "Attempt to blind transfer on call which is in the invalid state. State: ", call.State.ToString(), "; direction: ", call.Direction.ToString() }));
                }
                if (remote_number == null)
                {
                    throw new ArgumentNullException("remote_number == null!");
                }
                if (remote_number == "")
                {
                    throw new ArgumentException("remote_number == String.Empty!");
                }
                _remoteNumber = remote_number;
            }
        }

        /// <summary>
        /// Resumes a held call; success means the next state change is to Active.
        /// </summary>
        internal class UnholdInvokable :
            InvokableBase
        {
            private void _handleCallStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                Call.StateChangeInternal -= _handleCallStateChange;
                FireInvocationTerminated(e.NewState == PeteCallState.Active);
            }

            protected override void OnInvoke()
            {
                Call.StateChangeInternal += _handleCallStateChange;
                PeteCallState current_state = Call.State;
                // Only a Held call is resumed; an Active call counts as success, any other state
                // as failure.
                if (current_state != PeteCallState.Held)
                {
                    Call.StateChangeInternal -= _handleCallStateChange;
                    FireInvocationTerminated(current_state == PeteCallState.Active);
                }
                else
                {
                    Call._apeCall.UnHold(0);
                }
            }

            public UnholdInvokable(PeteCall call, Pete pete)
                : base(call, pete, "UnholdInvokable")
            {
                if (call.IsDialtoneCall)
                {
                    throw new Bug("UnholdInvokable was created on a dialtone call!");
                }
            }
        }

        /// <summary>
        /// Answers a ringing incoming call; success means the next state change is to Active.
        /// </summary>
        internal class AnswerInvokable :
            InvokableBase
        {
            private void _handleCallStateChange(object sender, PeteCallStateChangeEventArgs e)
            {
                Call.StateChangeInternal -= _handleCallStateChange;
                FireInvocationTerminated(e.NewState == PeteCallState.Active);
            }

            protected override void OnInvoke()
            {
                Call.StateChangeInternal += _handleCallStateChange;
                PeteCallState current_state = Call.State;
                if (current_state == PeteCallState.Terminated)
                {
                    Call.StateChangeInternal -= _handleCallStateChange;
                    FireInvocationTerminated(false);
                }
                else
                {
                    Call._apeCall.Answer(0);
                }
            }

            public AnswerInvokable(PeteCall call, Pete pete)
                : base(call, pete, "AnswerInvokable")
            {
                // Same state rule as DivertInvokable: incoming and Ringing, or Terminated so that
                // OnInvoke can report failure.
                if (
                    call.State != PeteCallState.Terminated &&
                    (call.State != PeteCallState.Ringing ||
                     call.Direction != PeteCallDirection.Incoming))
                {
                    throw new Bug(string.Concat(new string[] { "Attempt to answer on call which is in the invalid state. State: ", call.State.ToString(), "; direction: ", call.Direction.ToString() }));
                }
            }
        }

        /// <summary>
        /// Computed fresh on each query from the current state, children and engine state; nothing
        /// is cached.
        /// </summary>
        public PeteCapabilities QueryCapabilities()
        {
            return _getCapabilities();
        }

        public IPeteCallStateChangeEvent StateChange
        {
            get
            {
                return _stateChangeHandler;
            }
            set
            {
                _stateChangeHandler = value;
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

        public IConferenceMasterUpdateEvent ConferenceMasterUpdate
        {
            get
            {
                return _confMasterUpdateEventHandler;
            }
            set
            {
                _confMasterUpdateEventHandler = value;
            }
        }

        public PeteCallDirection Direction
        {
            get { return _direction; }
        }

        public int CallCount
        {
            get { return _calls.Count; }
        }

        /// <summary>
        /// Valid indexes are 0 to CallCount - 1; with no children every index throws
        /// ArgumentException.
        /// </summary>
        public IPeteCall GetCall(int i)
        {
            if ((i < 0) || (i > _calls.Count - 1))
            {
                throw new ArgumentException(i + " is not a valid index!");
            }

            return _calls[i];
        }

        public bool IsInConference
        {
            get { return _confMaster != null; }
        }

        public IPeteCall ConferenceMaster
        {
            get { return _confMaster; }
        }

        public IIsInConferenceChangeEvent IsInConferenceChange
        {
            get
            {
                return _isInConferenceChangeEventHandler;
            }
            set
            {
                _isInConferenceChangeEventHandler = value;
            }
        }

        /// <summary>
        /// Without a SipCall a master shows "Conference" and other calls " - "; with a SipCall the
        /// URL-decoded remote line id is returned.
        /// </summary>
        public string RemoteNumber
        {
            get
            {
                string result = " - ";
                if (this._direction == PeteCallDirection.ConferenceMaster)
                {
                    result = "Conference";
                }
                SipCall call=this._apeCall; 
                if (call != null)
                {
                    result = HttpUtility.UrlDecode(call.RemoteLineId);
                }

                return result;
            }
        }
        public string RemoteCallerAlias
        {
            get
            {
                string result=string.Empty;

                SipCall call = this._apeCall; 
                if (call != null)
                {
                    result = call.RemoteName;
                }

                return result;
            }
        }
        public string ToName
        {
            get
            {
                string result = string.Empty;

                SipCall call = this._apeCall;
                if (call != null)
                {
                    result = call.ToName;
                }

                return result;
            }
        }

        public string Cs2000RemotePartyId
        {
            get
            {
                string result = string.Empty;

                SipCall call = this._apeCall;
                if (call != null)
                {
                    result = call.Cs2000RemotePartyId;
                }

                return result;
            }
        }

        public IRemoteNumberChangedEvent RemoteNumberChanged
        {
            get
            {
                return _remoteNumberChangedEventHandler;
            }
            set
            {
                _remoteNumberChangedEventHandler = value;
            }
        }

        /// <summary>
        /// A master counts wall-clock time since construction; other calls use the SipCall
        /// duration, truncated to whole seconds, so 65.9 seconds gives 65, and a call without a
        /// SipCall gives 0.
        /// </summary>
        public int CallDurationSeconds
        {
            get
            {
                int seconds = 0;
                if (this._direction == PeteCallDirection.ConferenceMaster)
                {
                    TimeSpan diff = DateTime.Now - this._callStartTime;
                    seconds=(int)diff.TotalSeconds;
                }
                else
                {
                    SipCall call = this._apeCall;
                    if (call != null)
                    {
                        seconds = (int)call.Duration.TotalSeconds;
                    }
                }

                return seconds;
            }
        }

        /// <summary>
        /// For a master, true as soon as any child is muted, so a partly muted conference reads as
        /// muted; for a single call it is read from its RTP.
        /// </summary>
        public bool Muted
        {
            get
            {
                bool result = false;
                if (this._direction == PeteCallDirection.ConferenceMaster)
                {
                    foreach (IPeteCall child in this._calls)
                    {
                        result |= child.Muted;
                        if (result)
                        {
                            break;
                        }
                    }
                }
                else if (this.ApeCall != null)
                {
                    this.ApeCall.AccessRtp(delegate(Rtp rtp)
                    {
                        result = rtp.Muted;
                    });
                }
                return result;
            }
            set
            {
                // Each child's setter fires its own capability change, and the master then
                // announces its own recomputed set.
                if (this._direction == PeteCallDirection.ConferenceMaster)
                {
                    foreach (IPeteCall child in this._calls)
                    {
                        child.Muted = value;
                    }
                    this._fireCapabilitiesChange();
                }
                else if (this.ApeCall != null)
                {
                    // The capability change is fired only when AccessRtp returns true.
                    if (this.ApeCall.AccessRtp(delegate(Rtp rtp)
                    {
                        rtp.Muted = value;
                    }))
                    {
                        this._fireCapabilitiesChange();
                    }
                }
            }
        }
    }
}
