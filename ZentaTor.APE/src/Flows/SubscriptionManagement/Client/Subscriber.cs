/*
 * Keeps a SIP subscription to one remote extension alive through a three-state machine:
 * Unsubscribed, TrySubscribing and Subscribed. The public calls go straight to the current state
 * object. SUBSCRIBE requests are built per remote dialog tag and queued on the APE sender queue. A
 * callback sends each one, blocks for the final response and reports acceptance or failure to
 * whichever state is then current. Unsubscribed waits 20 seconds for a NOTIFY, TrySubscribing
 * retries on a timer, and Subscribed renews on a timer and falls back when renewals fail or every
 * remote dialog ends. All three states read and replace the dialog, the last error and a shared
 * timer identifier held on the Subscriber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using ZentaTor.APE.Misc;
using ZentaTor.LogUtils;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Client
{
    /// <summary>
    /// ELC Presence Client - Subscriber as defined in RFC 3265
    /// </summary>
    public abstract class Subscriber : Flow
    {
        #region Public API

        /// <summary>
        /// Returns the last unsubscribtion reason.
        /// </summary>
        public string LastError { get { return _LastError; } }

        /// <summary>
        /// Returns the current ELCSubscriber state.
        /// </summary>
        public SubscriberState State { get { return (CurrentState as StateBase).StateReflection; } }

        /// <summary>
        /// Returns the time the client should wait in case of subscription failure before making another subscription attempt.
        /// </summary>
        public TimeSpan SubscriptionAttemptInterval { get { return _SubscriptionAttemptInterval; } set { if (value.TotalSeconds >= 1.0) _SubscriptionAttemptInterval = value; } }

        /// <summary>
        /// Gets the last subscription state.
        /// Required for UnavailableWithoutException state.
        /// </summary>
        internal SubscriberState LastStateActivated { get { return _LastStateActivated; } }

        /// <summary>
        /// Determines whether to try and reestablish the subscription 
        /// after an attempt failed due to SIP-stack issue (not an internal failure).
        /// </summary>
        public bool AttemptToSubscribeUponFailure { get { return _AttemptToSubscribeUponFailure; } set { _AttemptToSubscribeUponFailure = value; } }

        /// <summary>
        /// Determines whether to try and subscribe if the subscription has been terminated somehow.
        /// </summary>
        public bool SubscribeImmediatelyIfTerminated { get { return _SubscribeImmediatelyIfTerminated; } set { _SubscribeImmediatelyIfTerminated = value; } }

        /// <summary>
        /// Gets/Sets the time interval after which the subscription should be automatically renewed.
        /// </summary>
        public TimeSpan ReSubscriptionInterval
        {
            get { return _ReSubscriptionInterval; }
            set
            {
                // Subscribed builds its renewal timer from this value when it activates, so a
                // value set while Subscribed is dropped, not stored for later.
                if (State == SubscriberState.Subscribed)
                    return;

                _ReSubscriptionInterval = value;
            }
        }

        public string RemoteExtension { get { return _RemoteExtension; } }

        /// <summary>
        /// Subscribes to the remote extension if the Subscriber is in Unsubscribed state.
        /// </summary>
        public void Subscribe()
        {
            (CurrentState as StateBase).Subscribe();
        }

        /// <summary>
        /// Causes a resubscription to the remote extension.
        /// </summary>
        public virtual void ForceResubscribe()
        { (CurrentState as StateBase).ForceResubscribe(); }

        /// <summary>
        /// Terminates the subscription to the remote extension.
        /// </summary>
        public void Terminate()
        { (CurrentState as StateBase).Terminate(); }

        /// <summary>
        /// Raised when the state of the client has changed.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Raised after each incoming NOTIFY has been handled, and also after a SUBSCRIBE fails
        /// once LastError has been updated.
        /// </summary>
        public event EventHandler NotificationReceived;

        public abstract void AcceptVisitor(ISubscriberVisitor subscriber_visitor);

        #endregion

        /// <summary>
        /// Delay between retries in TrySubscribing. The setter ignores anything under one second,
        /// so this one-minute default stays until a value of at least one second is set.
        /// </summary>
        private TimeSpan _SubscriptionAttemptInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Read by Unsubscribed: when set, a failed or unanswered first attempt moves to
        /// TrySubscribing instead of staying Unsubscribed.
        /// </summary>
        private bool _AttemptToSubscribeUponFailure;
        /// <summary>
        /// Holds the status code and description of a failing response, "Timeout" when the send
        /// threw, or a text set by a state. It is cleared when a SUBSCRIBE is accepted and when
        /// Subscribed activates.
        /// </summary>
        private string _LastError = string.Empty;
        /// <summary>
        /// Target of every SUBSCRIBE. _CreateSubscribeRequest replaces a null value with an empty
        /// string and keeps it.
        /// </summary>
        private string _RemoteExtension;
        /// <summary>
        /// Current dialog. It is registered through RequireRequest and RequireResponse, and
        /// released through the matching Withdraw calls before it is replaced or dropped.
        /// Unsubscribed and TrySubscribing create a fresh one for every new attempt.
        /// </summary>
        private SubscriberSipDialog _Dialog;
        /// <summary>
        /// Zero turns off the periodic renewal in Subscribed. Renewal then comes from the expiry
        /// timer that _SendSubscribe starts after an accepted SUBSCRIBE.
        /// </summary>
        private TimeSpan _ReSubscriptionInterval;
        /// <summary>
        /// Read by TrySubscribing on activation to decide whether to run one attempt at once, in
        /// addition to the periodic ones.
        /// </summary>
        private bool _SubscribeImmediatelyIfTerminated;
        /// <summary>
        /// Holds one instance of each state, created once. State-local fields such as the
        /// pending-attempt flag therefore persist across visits.
        /// </summary>
        private StateContainer _StateContainer;
        /// <summary>
        /// OnStateChanged sets this after every transition. It starts as Unsubscribed to match the
        /// initial state, which is entered without ChangeState.
        /// </summary>
        private SubscriberState _LastStateActivated = SubscriberState.Unsubscribed;

        public Subscriber(Ape ape, string remote_extension)
            : base(ape)
        {
            // The profile gives whole seconds; a profile value of 0 disables the periodic renewal.
            _ReSubscriptionInterval = TimeSpan.FromSeconds(ape.Profile.ResubscriptionIntervalSeconds);
            _RemoteExtension = remote_extension;
            _StateContainer = new StateContainer(this);
            // Assigned directly rather than through ChangeState, so no StateChanged event is
            // raised and LastStateActivated keeps its initial value.
            CurrentState = _StateContainer[SubscriberState.Unsubscribed];
        }

        public override void Dispose()
        {
            // Terminate is skipped in Unsubscribed, where it would raise StateChanged. The timers
            // (the renewal, and a pending attempt's NOTIFY timeout, which shares its identifier)
            // and the dialog are still released below in every state.
            if (State != SubscriberState.Unsubscribed)
                Terminate();

            Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier(_RenewSubscriptionCapsuleID);
            if (_Dialog != null)
            {
                WithdrawRequest(_Dialog);
                WithdrawResponse(_Dialog);
            }

            base.Dispose();
        }

        #region StateBase

        /// <summary>
        /// Holds the behaviour shared by all three states: queuing and sending SUBSCRIBE requests,
        /// answering incoming requests, and the hooks that report sent or failed requests and
        /// NOTIFY. Subscribe sends requests, Terminate sends unsubscribes and ForceResubscribe does
        /// nothing. Each state overrides what differs.
        /// </summary>
        protected class StateBase : FlowState
        {
            /// <summary>
            /// The enum value that Subscriber.State reports while this object is the current state.
            /// </summary>
            private SubscriberState _StateReflection;

            /// <summary>
            /// Sends the SUBSCRIBE message.
            /// </summary>
            /// <param name="args"></param>
            private MethodInvocationResult _SendSubscribe(ICallbackCapsuleArgs args)
            {
                // SendSubscribeRequest queues this callback paired with SendRequestArgs.
                SendRequestArgs a = args as SendRequestArgs;

                try
                {
                    // Blocks the sender queue's thread until a final response arrives. Any
                    // exception from the send or the wait lands in the catch and counts as a
                    // failure with no response.
                    var response = Ape.TransactionLayer.SendRequest(a.Request, a.RouteSet).WaitForFinalTaskResponse();

                    // Status codes of 400 and above are failures; anything lower is treated as
                    // acceptance.
                    if (response.StatusCode >= 400)
                    {
                        //If more than one dialogs exist and this is not the last one,
                        //I just need to remove a dialog.
                        if (SubscriberContext._Dialog.RemoteTags.Length > 1)
                        {
                            SubscriberContext._Dialog.RemoveRemoteTag(response.To.Tag);
                        }
                        else
                        {
                            // A failure of the last or only dialog goes to the current state's
                            // hook, which picks the transition. The hooks in Subscribed and
                            // Unsubscribed test the request's Expires header to tell a failed
                            // unsubscribe from a failed subscribe.
                            OnSubscribeRequestFailed(a.Request, response);
                        }
                    }
                    else
                    {
                        //Store the remote tag.
                        SubscriberContext._Dialog.SetRemoteTag(response.To.Tag, response.Header[SipHeaderField.Contact].SIPContactToUri());
                        // The state hook runs after the tag is stored. TrySubscribing moves to
                        // Subscribed here, and Subscribed moves to Unsubscribed when the accepted
                        // request carried Expires 0.
                        OnSubscribeRequestSent(a.Request);

                        // An expiry-based renewal is scheduled only for a subscribe with a
                        // non-zero Expires, and only when the periodic renewal of Subscribed is
                        // off. This keeps the two renewal paths from both running.
                        if (a.Request is global::Independentsoft.Sip.Methods.Subscribe &&
                            (a.Request as global::Independentsoft.Sip.Methods.Subscribe).Expires != 0 &&
                            SubscriberContext.ReSubscriptionInterval == TimeSpan.Zero)
                        {
                            StartExpiryTimer(response);
                        }
                    }
                }
                catch
                {
                    //If more than one dialogs exist and this is not the last one,
                    //I just need to remove a dialog.
                    if (SubscriberContext._Dialog.RemoteTags.Length > 1)
                    {
                        SubscriberContext._Dialog.RemoveRemoteTag(a.Request.To.Tag);
                    }
                    else
                    {
                        // The send threw, so there is no response; passing null makes the base
                        // hook record "Timeout".
                        OnSubscribeRequestFailed(a.Request, null);
                    }
                }

                return new MethodInvocationResult();
            }

            /// <summary>
            /// Sends 482 Loop Detected for the received request.
            /// </summary>
            /// <param name="args"></param>
            private MethodInvocationResult _Send482LoopDetected(ICallbackCapsuleArgs args)
            {
                // Answers a SUBSCRIBE that arrived on this flow, which OnRequest treats as this
                // subscriber's own request looped back.
                Ape.TransactionLayer.SendResponse482_LoopDetected((args as RequestArgs).Request);

                return new MethodInvocationResult();
            }

            /// <summary>
            /// Sends 200 OK for the received request.
            /// </summary>
            /// <param name="args"></param>
            private MethodInvocationResult _Send200Ok(ICallbackCapsuleArgs args)
            {
                Independentsoft.Sip.Request r = (args as RequestArgs).Request;

                Independentsoft.Sip.Responses.OK response = Ape.TransactionLayer.CreateResponseToRequest(typeof(global::Independentsoft.Sip.Responses.OK), r) as global::Independentsoft.Sip.Responses.OK;

                Ape.TransactionLayer.SendResponse(response);

                return new MethodInvocationResult();
            }

            /// <summary>
            /// Fired by the expiry timer. It calls the state that is current when the timer fires,
            /// not the one that started it.
            /// </summary>
            private MethodInvocationResult _SubscriptionAboutToExpire(ICallbackCapsuleArgs args)
            {
                (SubscriberContext.CurrentState as StateBase).OnSubscriptionAboutToExpire();
                
                return new MethodInvocationResult();
            }

            private void StartExpiryTimer(Independentsoft.Sip.Response response)
            {
                // Used when the response's Expires header is missing, unparsable or not positive.
                int timerIntervalSec = 60;
                int expiryIntervalSec;

                // For example, Expires 3600 gives a 3540 s timer and Expires 45 a 22 s one. A
                // missing or unparsable value falls back to a fixed 60 s.
                if (!string.IsNullOrEmpty(response.Header[SipHeaderField.Expires]) && int.TryParse(response.Header[SipHeaderField.Expires], out expiryIntervalSec) && expiryIntervalSec > 0)
                    timerIntervalSec = expiryIntervalSec > 120 ? expiryIntervalSec - 60 : Math.Max(1, expiryIntervalSec / 2);//Attempt to renew the subscription one minute before it expires, or half way through a short one.

                // Tagged with the shared renewal identifier, so UnregisterCapsuleByIdentifier in
                // Terminate and Dispose removes it along with any pending NOTIFY timeout.
                OneShotTimerCapsule capsule = new OneShotTimerCapsule(_SubscriptionAboutToExpire, null, null, SubscriberContext._RenewSubscriptionCapsuleID);
                
                Ape.PeriodicCallsTimer.RegisterCapsule(capsule, new MultipleCounterTimerCounter(new TimeSpan(0, 0, timerIntervalSec)));
            }

            /// <summary>
            /// An accepted request clears the previous error. The state overrides call this after
            /// any transition they make.
            /// </summary>
            protected virtual void OnSubscribeRequestSent(Independentsoft.Sip.Request subscribe)
            {
                (Flow as Subscriber)._LastError = string.Empty;
            }

            /// <summary>
            /// Invoked when the subscription is about to expire, but is still running.
            /// </summary>
            protected virtual void OnSubscriptionAboutToExpire()
            {
                // Renewal applies only while subscribed, so an expiry timer that fires after the
                // state has been left does nothing.
                if ((Flow as Subscriber).State == SubscriberState.Subscribed)
                    ForceResubscribe();
            }

            /// <summary>
            /// The state overrides change state first and call this afterwards. By the time
            /// NotificationReceived is raised here, State already shows the new state and LastError
            /// holds the status line, or "Timeout" when the response is null.
            /// </summary>
            protected virtual void OnSubscribeRequestFailed(Independentsoft.Sip.Request subscribe, Independentsoft.Sip.Response response)
            {
                if (response != null)
                    (Flow as Subscriber)._LastError = response.StatusCode + " " + response.Description;
                else
                    (Flow as Subscriber)._LastError = "Timeout";
                
                ((Subscriber)Flow)._FireNotificationReceivedEvent();
            }

            protected virtual void SendSubscribeRequest(global::Independentsoft.Sip.Methods.Subscribe subscribe, SipTransactionLayer.RecordRoute routeSet)
            {
                // Unsubscribes (Expires 0) go out regardless of registration. Any other SUBSCRIBE
                // is dropped while APE is not Registered, with no hook called, so only the 20 s
                // NOTIFY timeout or the retry timer moves the state on.
                if (Ape.State == ApeState.Registered || subscribe.Expires == 0)
                {
                    // Only queues the send, so this returns at once. The outcome arrives later
                    // through the hooks of whichever state is current by then.
                    Ape.SipMessageDispatcher.SenderQueue.PushBack(
                        new CallbackCapsule(_SendSubscribe, new SendRequestArgs(subscribe, routeSet), null));
                }
            }

            protected void Send482LoopDetected(Independentsoft.Sip.Request request)
            {
                Ape.SipMessageDispatcher.SenderQueue.PushBack(
                    new CallbackCapsule(_Send482LoopDetected, new RequestArgs(request), null));
            }

            protected virtual void OnNotify(Independentsoft.Sip.Request request)
            { }

            protected void Send200Ok(Independentsoft.Sip.Request request)
            {
                Ape.SipMessageDispatcher.SenderQueue.PushBack(
                    new CallbackCapsule(_Send200Ok, new RequestArgs(request), null)); 
            }

            protected Subscriber SubscriberContext
            {
                get { return Flow as Subscriber; }
            }

            public override void ChangeState(FlowState new_state)
            {
                // The old state is read before base.ChangeState so OnStateChanged receives both
                // values. LastStateActivated changes only after the base call returns.
                SubscriberState tmp = (Flow as Subscriber).State;

                base.ChangeState(new_state);

                (Flow as Subscriber).OnStateChanged(tmp, (Flow as Subscriber).State);
                (Flow as Subscriber)._FireStateChangedEvent();
            }

            #region Interface

            public virtual void Subscribe()
            {
                // Yields one request per known remote tag, or a single initial request when the
                // dialog has none. The states that start a new attempt replace the dialog first,
                // so they take the initial path.
                Independentsoft.Sip.Methods.Subscribe[] m = (Flow as Subscriber).GenerateSubscribeRequests();
                foreach (Independentsoft.Sip.Methods.Subscribe s in m)
                {
                    SendSubscribeRequest(s, (Flow as Subscriber)._Dialog.RouteSet);
                }
            }

            /// <summary>
            /// Only Subscribed overrides this to resend; the other states ignore a forced
            /// resubscribe.
            /// </summary>
            public virtual void ForceResubscribe()
            { }

            public virtual void Terminate()
            {
                // Through the shared identifier, this stops both the expiry-based renewal and a
                // pending NOTIFY timeout before the unsubscribes are queued.
                Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier((Flow as Subscriber)._RenewSubscriptionCapsuleID);

                Independentsoft.Sip.Methods.Subscribe[] m = (Flow as Subscriber).GenerateSubscribeRequests();
                foreach (Independentsoft.Sip.Methods.Subscribe s in m)
                {
                    // Expires 0 marks each request as an unsubscribe. SendSubscribeRequest lets
                    // these through without registration, and the success and failure hooks test
                    // the header for "0".
                    s.Expires = 0;
                    SendSubscribeRequest(s, (Flow as Subscriber)._Dialog.RouteSet);
                }
            }

            public override void OnRequest(Independentsoft.Sip.Request request)
            {
                //Is this our locally initiated request that has looped back?
                if (request.Method == Independentsoft.Sip.SipMethod.Subscribe)
                {
                    Send482LoopDetected(request);
                    return;
                }

                // Every request other than SUBSCRIBE, whether NOTIFY or not, is answered with 200
                // OK before any further handling.
                Send200Ok(request);

                // The NOTIFY's From tag is the remote dialog tag. Storing it with its Contact lets
                // later refreshes and unsubscribes address that dialog directly.
                if (request.Method == Independentsoft.Sip.SipMethod.Notify)
                {
                    ((Subscriber)Flow)._Dialog.SetRemoteTag(request.From.Tag, request.Header[SipHeaderField.Contact].SIPContactToUri());
                    // The state hook runs before the subclass hook and the event. When
                    // Unsubscribed switches to Subscribed on this NOTIFY, both already see State
                    // as Subscribed.
                    OnNotify(request);
                    (Flow as Subscriber).OnNotify(request);
                    (Flow as Subscriber)._FireNotificationReceivedEvent();
                }
            }

            #endregion

            public SubscriberState StateReflection { get { return _StateReflection; } }

            public StateBase(Subscriber subscriber, SubscriberState state_reflection) : base(subscriber) { _StateReflection = state_reflection; }
        }

        /// <summary>
        /// Identity-only key shared by the expiry timer and Unsubscribed's NOTIFY timeout, so one
        /// UnregisterCapsuleByIdentifier call removes whichever is registered. Field initializers
        /// run before the constructor body, so the key exists when the Unsubscribed state captures
        /// it during construction.
        /// </summary>
        private object _RenewSubscriptionCapsuleID = new object();

        /// <summary>
        /// Reads _Dialog.CallId, so a dialog must exist before any request is generated.
        /// </summary>
        private Independentsoft.Sip.Methods.Subscribe _CreateSubscribeRequest()
        {
            Independentsoft.Sip.Methods.Subscribe subscribe = new Independentsoft.Sip.Methods.Subscribe();

            if (_RemoteExtension == null)
                _RemoteExtension = string.Empty;

            string uri;
            // Examples: "1001" becomes "sip:1001@" followed by UnresolvedDomain, "1001@host"
            // becomes "sip:1001@host", and "sip:1001@host" is kept as is.
            if (_RemoteExtension.Contains("@"))
                uri = _RemoteExtension;
            else
                uri = _RemoteExtension + "@" + Ape.UnresolvedDomain;

            if (!uri.StartsWith("sip:"))
                uri = "sip:" + uri;

            subscribe.Uri = uri;
            subscribe.Contact = Ape.TransactionLayer.CreateLocalContact();
            subscribe.To = new Independentsoft.Sip.ContactInfo("<" + uri + ">");
            subscribe.From = new Independentsoft.Sip.ContactInfo("sip:" + Ape.UserName + "@" + Ape.UnresolvedDomain);
            subscribe.CallID = _Dialog.CallId;
            // Every generated SUBSCRIBE asks for one hour. Terminate overrides this with 0, and
            // StartExpiryTimer works from the value granted in the response.
            subscribe.Expires = 3600;
            subscribe.Header[SipHeaderField.UserAgent] = Ape.TransactionLayer.UserAgent;

            return subscribe;
        }

        private void _FireStateChangedEvent()
        {
            if (StateChanged != null)
                StateChanged(this, EventArgs.Empty);
        }

        private void _FireNotificationReceivedEvent()
        {
            if (NotificationReceived != null)
                NotificationReceived(this, EventArgs.Empty);
        }

        /// <summary>
        /// LastStateActivated depends on this running, and TrySubscribing reads that value on
        /// activation, so overrides must call the base.
        /// </summary>
        protected virtual void OnStateChanged(SubscriberState oldState, SubscriberState newState)
        { _LastStateActivated = newState; }

        protected virtual Independentsoft.Sip.Methods.Subscribe[] GenerateSubscribeRequests()
        {
            List<Independentsoft.Sip.Methods.Subscribe> requests = new List<Independentsoft.Sip.Methods.Subscribe>();

            // Example: after a forked SUBSCRIBE has stored two remote tags, this yields two
            // requests. They share the Call-ID and local From tag, and each has its own To tag
            // and, when a Contact was stored, that Contact as request URI.
            if (_Dialog.RemoteTags.Length > 0)
            {
                //One request per remote dialog.
                foreach (KeyValuePair<string, string> remoteTag in _Dialog.RemoteTags)
                {
                    Independentsoft.Sip.Methods.Subscribe subscribe = _CreateSubscribeRequest();
                    if (!string.IsNullOrEmpty(remoteTag.Value))
                        subscribe.Uri = remoteTag.Value;

                    // From and To are rebuilt from their addresses, then given the dialog's local
                    // tag and this branch's remote tag.
                    Independentsoft.Sip.ContactInfo from = new Independentsoft.Sip.ContactInfo("<" + subscribe.From.Address + ">");
                    from.Tag = _Dialog.FromTag;
                    Independentsoft.Sip.ContactInfo to = new Independentsoft.Sip.ContactInfo("<" + subscribe.To.Address + ">");
                    to.Tag = remoteTag.Key;

                    subscribe.From = from;
                    subscribe.To = to;
                    requests.Add(subscribe);
                }
            }
            else
            {
                Independentsoft.Sip.Methods.Subscribe subscribe = _CreateSubscribeRequest();
                // The request is registered with the dialog as an outgoing one. The dialog
                // supplies the Call-ID, and later supplies the From tag for requests sent within
                // it.
                _Dialog.SetRequest(subscribe, CallManagement.SipCallDirection.Outgoing);
                requests.Add(subscribe);
            }

            return requests.ToArray();
        }

        /// <summary>
        /// Hook for subclasses to read NOTIFY content. It runs after the current state's own NOTIFY
        /// handling and before NotificationReceived.
        /// </summary>
        protected virtual void OnNotify(Independentsoft.Sip.Request notify)
        { }

        #endregion

        #region Subscribed

        /// <summary>
        /// Active subscription. It renews on the periodic timer when ReSubscriptionInterval is
        /// non-zero, or through the expiry timer, and resends on ForceResubscribe. It leaves for
        /// TrySubscribing when a renewal fails or the last remote dialog reports terminated. It
        /// leaves for Unsubscribed when an unsubscribe is accepted or fails.
        /// </summary>
        protected class Subscribed : StateBase
        {
            private CallbackCapsule _ReSubscribeCapsule;

            /// <summary>
            /// Callback that is called upon expiration of the resubscription timer.
            /// </summary>
            /// <param name="args"></param>
            private MethodInvocationResult _ReSubscribe(ICallbackCapsuleArgs args)
            {
                // Calls the StateBase version because this state's own Subscribe does nothing.
                // That sends a request to every known remote tag within the current dialog.
                base.Subscribe();
                return new MethodInvocationResult();
            }

            #region StateBase callbacks

            protected override void OnSubscribeRequestFailed(Independentsoft.Sip.Request subscribe, Independentsoft.Sip.Response response)
            {
                // A failed unsubscribe still ends in Unsubscribed; any other failure that reaches
                // this hook starts retrying.
                if (subscribe.Header[SipHeaderField.Expires] != "0")
                    ChangeState((Flow as Subscriber)._StateContainer[SubscriberState.TrySubscribing]);
                else
                    ChangeState((Flow as Subscriber)._StateContainer[SubscriberState.Unsubscribed]);

                base.OnSubscribeRequestFailed(subscribe, response);
            }

            protected override void OnSubscribeRequestSent(Independentsoft.Sip.Request subscribe)
            {
                //In case the subscription is being terminated
                if (subscribe.Header[SipHeaderField.Expires] == "0")
                {
                    ((Subscriber)Flow)._LastError = "Terminated";
                    ChangeState((Flow as Subscriber)._StateContainer[SubscriberState.Unsubscribed]);
                }

                base.OnSubscribeRequestSent(subscribe);
            }

            #endregion

            #region Interface

            public override void Subscribe() { }

            /// <summary>
            /// Public Subscribe does nothing while subscribed. Only ForceResubscribe refreshes, and
            /// it reuses the current dialog and its tags.
            /// </summary>
            public override void ForceResubscribe() { base.Subscribe(); }

            public override void OnStateActivated()
            {
                //Create a timer to re-send the subscription request after a set time.
                if ((Flow as Subscriber).ReSubscriptionInterval != TimeSpan.Zero)
                {
                    // Registered on each activation and unregistered on each deactivation, so
                    // periodic renewal runs only while this state is current.
                    MultipleCounterTimerCounter c = new MultipleCounterTimerCounter((Flow as Subscriber)._ReSubscriptionInterval);
                    Ape.PeriodicCallsTimer.RegisterCapsule(_ReSubscribeCapsule, c);
                }

                (Flow as Subscriber)._LastError = string.Empty;
            }

            public override void OnStateDeactivated()
            {
                Subscriber s = Flow as Subscriber;
                if (s._Dialog != null)
                {
                    // The dialog is released whenever Subscribed is left; the next attempt creates
                    // a fresh one.
                    s.WithdrawRequest(s._Dialog);
                    s.WithdrawResponse(s._Dialog);
                }

                Ape.PeriodicCallsTimer.UnregisterCapsule(_ReSubscribeCapsule);
            }

            /// <summary>
            /// Called from within the context of the thread executing this state's methods.
            /// </summary>
            /// <param name="request"></param>
            public override void OnRequest(global::Independentsoft.Sip.Request request)
            {
                if (request.Method == Independentsoft.Sip.SipMethod.Notify)
                {
                    string state = request.Header[SipHeaderField.SubscriptionState];
                    // The header is matched on a lower-cased substring, so a value such as
                    // "Terminated;reason=timeout" also counts.
                    if (!string.IsNullOrEmpty(state) && state.ToLower().Contains("terminated"))
                    {
                        //A remote UA's dialog has been terminated.
                        ((Subscriber)Flow)._Dialog.RemoveRemoteTag(request.From.Tag);
                        ApplicationLog<ApeLogCategories>.WriteEntry("Tag: " + request.From.Tag + " was removed. Remote tag count: " + ((Subscriber)Flow)._Dialog.RemoteTags.Length, LogDetailLevel.Details, ApeLogCategories.SUBSCRIBER, 5555, EventLogEntryType.Warning);
                        if (((Subscriber)Flow)._Dialog.RemoteTags.Length == 0)
                        {
                            // Only the last dialog ending drops the subscription. An error text
                            // already recorded is kept rather than replaced.
                            if(string.IsNullOrEmpty(((Subscriber)Flow)._LastError))
                                ((Subscriber)Flow)._LastError = "Remote UA went offline";
                            ChangeState((Flow as Subscriber)._StateContainer[SubscriberState.TrySubscribing]);
                        }
                    }
                }

                // The base handler still runs for a terminating NOTIFY. It queues the 200 OK and
                // records the tag again after the removal.
                base.OnRequest(request);
            }

            #endregion

            public Subscribed(Subscriber subscriber)
                : base(subscriber, SubscriberState.Subscribed)
            {
                _ReSubscribeCapsule = new CallbackCapsule(_ReSubscribe, null, null);
            }
        }

        #endregion

        #region Unsubscribed

        /// <summary>
        /// Idle state and first attempt. Subscribe starts a new dialog, sends SUBSCRIBE and waits
        /// 20 seconds for an active NOTIFY, which moves the machine to Subscribed. A timeout
        /// unsubscribes and a failure does not. Either one moves to TrySubscribing when
        /// AttemptToSubscribeUponFailure is set.
        /// </summary>
        protected class Unsubscribed : StateBase
        {
            private CallbackCapsule _NotifyTimerCapsule;
            /// <summary>
            /// True from Subscribe until the attempt completes, times out, fails or is terminated.
            /// It blocks a second attempt and marks a NOTIFY as the answer to this subscriber's own
            /// SUBSCRIBE.
            /// </summary>
            private bool _SubscribeSent;

            /// <summary>
            /// Callback that is invoked by Notify timer.
            /// </summary>
            /// <param name="args"></param>
            /// <returns></returns>
            private MethodInvocationResult _NotifyTimeout(ICallbackCapsuleArgs args)
            {//At this point, this callback expects the thread executing this fsm to be suspended!

                Subscriber sub = Flow as Subscriber;

                // OnNotify and Terminate lock the same state object. The timeout and a NOTIFY for
                // one attempt therefore run one after the other, never interleaved.
                lock (this)
                {
                    // A NOTIFY that came first has already switched to Subscribed, so a late
                    // timeout does nothing.
                    if (sub.State == SubscriberState.Unsubscribed)
                    {
                        // Calls the StateBase version, which queues Expires 0 for the attempt and
                        // unregisters this one-shot by its shared identifier. This state's own
                        // Terminate is bypassed, so no extra StateChanged is raised.
                        base.Terminate();

                        if (sub._AttemptToSubscribeUponFailure)
                        {
                            ChangeState(sub._StateContainer[SubscriberState.TrySubscribing]);
                        }

                        _SubscribeSent = false;
                    }
                }

                return new MethodInvocationResult();
            }

            #region StateBase callbacks

            protected override void OnSubscribeRequestFailed(Independentsoft.Sip.Request subscribe, Independentsoft.Sip.Response response)
            {
                // A failed unsubscribe changes nothing here. A failed subscribe ends the attempt
                // so Subscribe can start another. The 20 s timer stays registered, and when it
                // fires it acts only if State is still Unsubscribed.
                if (subscribe.Header[SipHeaderField.Expires] != "0")
                {
                    Subscriber sub = Flow as Subscriber;

                    if (sub._AttemptToSubscribeUponFailure)
                    {
                        ChangeState(sub._StateContainer[SubscriberState.TrySubscribing]);
                    }

                    _SubscribeSent = false;
                }

                base.OnSubscribeRequestFailed(subscribe, response);
            }

            protected override void OnNotify(global::Independentsoft.Sip.Request request)
            {
                Subscriber sub = Flow as Subscriber;

                lock (this)
                {
                    string state = request.Header[SipHeaderField.SubscriptionState];
                    // An empty header or one containing "active" completes the attempt. "pending"
                    // and "terminated" leave it waiting for the timeout.
                    if (string.IsNullOrEmpty(state) || state.ToLower().Contains("active"))//active, pending or terminated. Should be active in this state, but it doesn't hurt to check it.
                    {
                        if (_SubscribeSent)//If this is my SUBSCRIBE request
                        {
                            // The timeout is removed before the transition so it does not fire
                            // after Subscribed is entered.
                            Ape.PeriodicCallsTimer.UnregisterCapsule(_NotifyTimerCapsule);
                            ChangeState(sub._StateContainer[SubscriberState.Subscribed]);
                        }
                    }
                }
            }

            #endregion

            #region Interface

            public override void Subscribe()
            {
                // A repeated Subscribe while an attempt is pending does nothing.
                if (_SubscribeSent == false)
                {
                    Subscriber s = Flow as Subscriber;
                    if (s._Dialog != null)
                    {
                        s.WithdrawRequest(s._Dialog);
                        s.WithdrawResponse(s._Dialog);
                    }

                    // Each attempt gets a new dialog, so GenerateSubscribeRequests sends a fresh
                    // initial request instead of reusing old remote tags.
                    SubscriberSipDialog dialog = new SubscriberSipDialog();
                    s._Dialog = dialog;
                    s.RequireRequest(dialog);
                    s.RequireResponse(dialog);

                    _SubscribeSent = true;

                    // Starts the 20 s wait for the first NOTIFY, which _NotifyTimeout ends if
                    // nothing arrives.
                    Ape.PeriodicCallsTimer.RegisterCapsule(_NotifyTimerCapsule, new MultipleCounterTimerCounter(TimeSpan.FromSeconds(20)));

                    // The send is queued after the timer is registered, so a NOTIFY that arrives
                    // quickly finds the timer there to remove.
                    base.Subscribe();
                }
            }

            /// <summary>
            /// Every entry into this state, including a return from the other states, allows a new
            /// attempt.
            /// </summary>
            public override void OnStateActivated() { _SubscribeSent = false; }

            public override void Terminate()
            {
                // A pending attempt is withdrawn as the timeout does, so a late NOTIFY no longer
                // completes it; base.Terminate also drops its timer, which shares the renewal
                // identifier.
                lock (this)
                {
                    if (_SubscribeSent)
                    {
                        base.Terminate();
                        _SubscribeSent = false;
                    }
                }
                (Flow as Subscriber)._FireStateChangedEvent();
            }

            #endregion

            public Unsubscribed(Subscriber subscriber)
                : base(subscriber, SubscriberState.Unsubscribed)
            {
                // A one-shot tagged with the Subscriber's shared renewal identifier, so
                // StateBase.Terminate and Dispose also remove it.
                _NotifyTimerCapsule = new OneShotTimerCapsule(_NotifyTimeout, null, null, subscriber._RenewSubscriptionCapsuleID);
            }
        }

        #endregion

        #region TrySubscribingState

        /// <summary>
        /// Retry state. Every SubscriptionAttemptInterval it starts a new dialog and sends
        /// SUBSCRIBE, and it moves to Subscribed as soon as one is accepted. Failures only update
        /// LastError, and the retries continue. Terminate moves to Unsubscribed without sending an
        /// unsubscribe.
        /// </summary>
        protected class TrySubscribing : StateBase
        {
            private CallbackCapsule _SubscriptionAttemptCapsule;

            private MethodInvocationResult _AttemptToSubscribe(ICallbackCapsuleArgs args)
            {
                Subscriber s = Flow as Subscriber;
                if (s._Dialog != null)
                {
                    s.WithdrawRequest(s._Dialog);
                    s.WithdrawResponse(s._Dialog);
                }

                // The previous dialog is released and replaced on every attempt.
                SubscriberSipDialog dialog = new SubscriberSipDialog();
                s._Dialog = dialog;
                s.RequireRequest(dialog);
                s.RequireResponse(dialog);

                // StateBase.Subscribe is called directly because this state's own Subscribe does
                // nothing.
                base.Subscribe();

                return new MethodInvocationResult();
            }

            #region StateBase callbacks

            protected override void OnSubscribeRequestSent(Independentsoft.Sip.Request subscribe)
            {
                // Unlike Unsubscribed, no NOTIFY is awaited here; an accepted SUBSCRIBE is enough.
                ChangeState((Flow as Subscriber)._StateContainer[SubscriberState.Subscribed]);

                base.OnSubscribeRequestSent(subscribe);
            }

            #endregion

            #region Interface

            public override void Terminate()
            {
                // No unsubscribe is sent. Leaving the state stops the retry timer, and
                // OnStateDeactivated releases the dialog.
                ChangeState((Flow as Subscriber)._StateContainer[SubscriberState.Unsubscribed]);
            }

            public override void OnStateActivated()
            {
                // LastStateActivated holds the state recorded by the most recent OnStateChanged.
                // When that is Subscribed and SubscribeImmediatelyIfTerminated is set, a
                // zero-delay one-shot starts an attempt at once, besides the periodic ones.
                if(SubscriberContext.SubscribeImmediatelyIfTerminated && SubscriberContext.LastStateActivated == SubscriberState.Subscribed)
                    Ape.PeriodicCallsTimer.RegisterCapsule(new OneShotTimerCapsule(_AttemptToSubscribe, null, null), new MultipleCounterTimerCounter(TimeSpan.Zero));

                Ape.PeriodicCallsTimer.RegisterCapsule(_SubscriptionAttemptCapsule, new MultipleCounterTimerCounter(SubscriberContext.SubscriptionAttemptInterval));
            }

            public override void OnStateDeactivated()
            {
                Subscriber s = Flow as Subscriber;
                // When State already reads Subscribed, the dialog of the accepted attempt is kept
                // for that state; otherwise it is released.
                if (s.State != SubscriberState.Subscribed && s._Dialog != null)
                {
                    s.WithdrawRequest(s._Dialog);
                    s.WithdrawResponse(s._Dialog);
                }

                Ape.PeriodicCallsTimer.UnregisterCapsule(_SubscriptionAttemptCapsule);
            }

            /// <summary>
            /// Subscribe is ignored here; only the timers start retries.
            /// </summary>
            public override void Subscribe() { }

            #endregion

            public TrySubscribing(Subscriber subscriber) : base(subscriber, SubscriberState.TrySubscribing) { _SubscriptionAttemptCapsule = new CallbackCapsule(_AttemptToSubscribe, null, null); }
        }

        #endregion

        #region StateContainer

        protected class StateContainer : StateContainerBase<SubscriberState, StateBase>
        {
            /// <summary>
            /// Every ChangeState target is looked up here, so each state object is reused on every
            /// visit for the life of the subscriber.
            /// </summary>
            public StateContainer(Subscriber subscriber)
            {
                AddState(SubscriberState.Subscribed, new Subscribed(subscriber));
                AddState(SubscriberState.TrySubscribing, new TrySubscribing(subscriber));
                AddState(SubscriberState.Unsubscribed, new Unsubscribed(subscriber));
            }
        }

        #endregion
    }
}
