/*
 * Tracks the calls on one monitored SIP line through a dialog-event subscription, as a state
 * machine whose state objects live in a container keyed by PresenceSipLineState. The public
 * Subscribe and Unsubscribe first check that the Ape is registered, then hand off to the current
 * state. That state queues a SUBSCRIBE capsule on the dispatcher's sender queue and blocks on a
 * ManualResetEvent until a state change or a confirmed refresh releases it. Incoming NOTIFY
 * requests drive the transitions and feed their dialog-info XML into a shared list of
 * PresenceSipCall objects. All states share one DialogCriterion holding the Call-ID and tags, and
 * every state change raises ActivityEvent.
 */
using System;
using System.Threading;
using System.Xml;
using System.Collections.Generic;
using Independentsoft.Sip;
using Independentsoft.Sip.Methods;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.ThreadingClassLibrary;
using ZentaTor.APE.Flows.SubscriptionManagement.Client;
using ZentaTor.LogUtils;


namespace ZentaTor.APE.Flows.Presence
{
    /// <summary>
    /// A Flow whose current state object decides how Subscribe, Unsubscribe and incoming requests
    /// are handled; the line itself holds only the id, the state container and the call list.
    /// </summary>
    public class PresenceSipLine : Flow
    {
        #region Nested types


        /// <summary>
        /// Common base for the line's states: holds the PresenceSipLineState value the line reports
        /// while this object is current, and the call-list update used by the subscriber states.
        /// </summary>
        protected class PresenceSipLineStateBase : FlowState
        {
            private PresenceSipLineState _LineState;

            /// <summary>
            /// The defaults refuse the operation by returning false, so a state that does not
            /// override Subscribe or Unsubscribe rejects it without sending anything.
            /// </summary>
            public virtual bool Subscribe(int timeout_ms)
            {
                return false;
            }

            public virtual bool Unsubscribe(int timeout_ms)
            {
                return false;
            }

            /// <summary>
            /// Updates call collection according to the data contained in <paramref name="notify"/> parameter.
            /// If <paramref name="notify"/> is null updates all calls to null call status.
            /// </summary>
            /// <param name="notify">Incoming NOTIFY Request.</param>
            protected void UpdateCallCollection(Request notify)
            {
                // A null notify clears the whole call list (the else branch). A non-null one is
                // processed only when its content type mentions both xml and dialog-info and it
                // has a body; otherwise it is ignored.
                if (notify != null)
                {
                    String contentType = notify.ContentType;

                    if (String.IsNullOrEmpty(contentType) == false)
                    {
                        String body = notify.Body;

                        if (contentType.ToLower().Contains("xml") && contentType.ToLower().Contains("dialog-info") && !String.IsNullOrEmpty(body))
                        {
                            XmlDocument document = new XmlDocument();
                            // LoadXml throws XmlException on a malformed body; this method does
                            // not catch it, so it reaches the caller.
                            document.LoadXml(body);
                            XmlElement dialogInfo = document["dialog-info"];
                            if (dialogInfo == null) // Not a dialog-info+xml document!
                            {
                                return;
                            }
                            else
                            {
                                // copy to preserve thread safety                                
                                PresenceSipCall[] sipCalls = null;
                                // Iterating the snapshot lets calls be removed from _Calls inside
                                // the loops below.
                                List<PresenceSipCall> sipCallList = Line._Calls.Copy();
                                sipCalls = sipCallList.ToArray();

                                XmlElement dialogTag = dialogInfo["dialog"];
                                // Only the first dialog element is checked. When it carries a
                                // direction attribute, the document is treated as describing a
                                // call; otherwise it is taken to mean no calls remain, and the
                                // list is emptied.
                                if (dialogTag != null && dialogTag.Attributes["direction"] != null)
                                {
                                    bool update = false;

                                    foreach (PresenceSipCall call in sipCalls)
                                    {
                                        // UpdateCall reports whether the call matched this
                                        // document. The |= operator keeps every call updated
                                        // rather than stopping at the first match, and terminated
                                        // calls are dropped from the list at once.
                                        update |= call.UpdateCall(document);
                                        if (call.CallState == SipCallState.Terminated)
                                        {
                                            Line._Calls.Remove(call);
                                        }
                                    }

                                    // No existing call claimed the document, so a new call is
                                    // built from the same document and added.
                                    if (!update)
                                    {
                                        PresenceSipCall call = new PresenceSipCall(document, Line);
                                        Line._Calls.Add(call);
                                    }
                                }
                                else
                                {
                                    //Clear all calls
                                    foreach (PresenceSipCall call in sipCalls)
                                    {
                                        // Each call gets a null update before it leaves the list,
                                        // the same treatment as in the null-notify branch below.
                                        call.UpdateCall(null);
                                        Line._Calls.Remove(call);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // copy to preserve thread safety
                    PresenceSipCall[] sipCalls = null;                                
                    List<PresenceSipCall> sipCallList = Line._Calls.Copy();
                    sipCalls = sipCallList.ToArray();

                    foreach (PresenceSipCall call in sipCalls)
                    {
                        call.UpdateCall(null);
                        Line._Calls.Remove(call); 
                    }
                }
            }

            /// <summary>
            /// Casts the owning flow; this holds because every state is constructed with its
            /// PresenceSipLine.
            /// </summary>
            public PresenceSipLine Line { get { return (PresenceSipLine)this.Flow; } }
            public PresenceSipLineState State { get { return _LineState; } }

            /// <summary>
            /// Every transition raises the line's ActivityEvent after the base change has run.
            /// </summary>
            public override void ChangeState(FlowState new_state)
            {
                base.ChangeState(new_state);
                Line._FireActivityEvent();
            }

            public PresenceSipLineStateBase(PresenceSipLine line, PresenceSipLineState line_state)
                : base(line)
            {
                _LineState = line_state;
            }

        }


        /// <summary>
        /// Shared by the subscriber states: builds and sends SUBSCRIBE requests on the sender queue
        /// and interprets NOTIFYs and final responses. Each state object has its own event, expires
        /// value and capsule. A caller blocked in DoSubscribe or DoUnsubscribe is released when
        /// this object changes state or a refresh succeeds.
        /// </summary>
        protected class SubscriberStateBase : PresenceSipLineStateBase
        {
            private ManualResetEvent _SubscriptionConfirmedEvent = new ManualResetEvent(false);
            private Response _Response;
            private Request _Request;
            /// <summary>
            /// Expires value for the next SUBSCRIBE: 3600 to subscribe, 0 to unsubscribe. It is
            /// read by _Subscribe only when the queued capsule runs, so it must be set before
            /// queuing.
            /// </summary>
            private int _Expires = 3600;
            private bool _NewDialog = true;
            /// <summary>
            /// Built once in the constructor and re-queued for each subscribe or unsubscribe; it
            /// runs _Subscribe with no args and routes failures to _CapsuleFailure.
            /// </summary>
            private CallbackCapsule _GenerateSubscribeCapsule;


            private Subscribe _ConstructSubscribe(int expires, bool new_dialog)
            {
                // Whether a fresh dialog is started is decided here from the line state. Only
                // while Unsubscribed are a new Call-ID and From tag generated and the To tag
                // cleared; otherwise the stored tags are reused, so refreshes and unsubscribes
                // stay in the established dialog.
                new_dialog = (Line.State == PresenceSipLineState.Unsubscribed);

                Subscribe subscribe = new Subscribe();

                ContactInfo To_URI = new ContactInfo("sip:" + Line._LineID + "@" + Line.Ape.UnresolvedDomain);
                ContactInfo From_URI = new ContactInfo("sip:" + Line.Ape.UserName + "@" + Line.Ape.UnresolvedDomain);

                if (new_dialog)
                {
                    // The Call-ID combines a unique id with the subscriber and line names, and is
                    // stored in the shared DialogCriterion so later messages can be matched
                    // against it.
                    Line.StateContainer.DialogCriterion.CallID = this.Ape.TransactionLayer.GenerateUniqueCallID()+"-Subscription-from-"+this.Ape.UserName+"-to-"+Line.LineId;
                    Line.StateContainer.DialogCriterion.FromTag = this.Ape.TransactionLayer.GenerateUniqueTag();
                    Line.StateContainer.DialogCriterion.ToTag = String.Empty;
                }
                else
                {
                    To_URI.Tag = Line.StateContainer.DialogCriterion.ToTag;
                }
                From_URI.Tag = Line.StateContainer.DialogCriterion.FromTag;	
                
                subscribe.CallID = Line.StateContainer.DialogCriterion.CallID;
                subscribe.Uri = "sip:" + Line._LineID + "@" + Line.Ape.UnresolvedDomain;
                subscribe.From = From_URI;
                subscribe.To = To_URI;
                subscribe.Expires = expires;
                // Event dialog with Accept dialog-info+xml asks for the dialog-event bodies that
                // UpdateCallCollection parses.
                subscribe.Event = "dialog";
                subscribe.Accept = "application/dialog-info+xml";
                subscribe.Contact = this.Ape.TransactionLayer.CreateLocalContact();

                return subscribe;
            }


            private MethodInvocationResult _Subscribe(ICallbackCapsuleArgs args)
            {
                Subscribe subscribe = _ConstructSubscribe(_Expires, _NewDialog);

                ApplicationLog<ApeLogCategories>.WriteEntry("Thread : " + Thread.CurrentThread.ManagedThreadId + ";\n" + "Subscribing to line: " + this.Line.LineId + ".\n", LogDetailLevel.Debug, ApeLogCategories.FlowsPresenceClient, 0, System.Diagnostics.EventLogEntryType.Information);

                // The criteria are registered before sending, so the response and the NOTIFYs that
                // follow it are delivered to this flow.
                Line.RequireRequest(Line.StateContainer.DialogCriterion);
                Line.RequireResponse(Line.StateContainer.DialogCriterion);
                // Blocks this sender-queue thread until the final response arrives.
                _Response = this.Ape.TransactionLayer.SendRequest(subscribe, null).WaitForFinalTaskResponse();
                // The To tag from the final response completes the dialog id; later SUBSCRIBEs put
                // it on To once the line is no longer Unsubscribed.
                Line.StateContainer.DialogCriterion.ToTag = _Response.To.Tag;
                // OnResponse moves to FailedSubscribe on a status of 300 or more, and that change
                // also releases the waiter.
                OnResponse(_Response);
                // A successful refresh of a live subscription changes no state, so the waiting
                // caller is released here.
                if (_Expires > 0 && _Response.StatusCode < 300 && Line.State == PresenceSipLineState.Subscribed)
                {
                    _SubscriptionConfirmedEvent.Set();
                }

                return new MethodInvocationResult();
            }

            private MethodInvocationResult _200Ok(ICallbackCapsuleArgs args)
            {
                // Every incoming request is answered 200 OK from the sender queue, whatever its
                // content.
                this.Ape.TransactionLayer.SendResponse200_OK((args as RequestArgs).Request);
                return new MethodInvocationResult();
            }

            /// <summary>
            /// Runs when a queued capsule fails: it stops matching this dialog and moves to
            /// FailedSubscribe, whose ChangeState releases any waiter.
            /// </summary>
            private void _CapsuleFailure(MethodInvocationResult result)
            {
                Line.WithdrawRequest(Line.StateContainer.DialogCriterion);
                Line.WithdrawResponse(Line.StateContainer.DialogCriterion);
                ChangeState(Line.StateContainer[PresenceSipLineState.FailedSubscribe]);
            }

            /// <summary>
            /// Subscribes client on the line.
            /// </summary>
            /// <param name="timeout_ms">Time out for the subcription request. Value of <code>Timeout.Infinite</code> supposes no timeout. <see cref="ManualResetEvent.WaitOne(Int32)" /></param>
            /// <returns>Returns true if subscription succeeded otherwise false.</returns>
            protected bool DoSubscribe(int timeout_ms)
            {
                // Resetting the event before queuing keeps an earlier Set from ending this wait
                // before the new SUBSCRIBE is handled.
                _Expires = 3600;
                _NewDialog = true;
                _SubscriptionConfirmedEvent.Reset();
                this.Ape.SipMessageDispatcher.SenderQueue.PushBack(_GenerateSubscribeCapsule);
                // The wait result is not used; success is read from the line state. A timeout
                // therefore still returns true if the activating NOTIFY arrived meanwhile, and
                // false if it has not arrived yet.
                _SubscriptionConfirmedEvent.WaitOne(timeout_ms, false);
                return Line.State == PresenceSipLineState.Subscribed;
            }

            /// <summary>
            /// Unsubscribes client from the line.
            /// </summary>
            /// <param name="timeout_ms">Time out for the subcription request. Value of <code>Timeout.Infinite</code> supposes no timeout. <see cref="ManualResetEvent.WaitOne(Int32)" /></param>
            /// <returns>Returns true if unsubscription succeeded otherwise false.</returns>
            protected bool DoUnsubscribe(int timeout_ms)
            {
                // Expires 0 ends the subscription. The line reaches Unsubscribed when a NOTIFY
                // without an active Subscription-State arrives, which is what this wait looks for.
                _Expires = 0;
                _SubscriptionConfirmedEvent.Reset();
                this.Ape.SipMessageDispatcher.SenderQueue.PushBack(_GenerateSubscribeCapsule);
                _SubscriptionConfirmedEvent.WaitOne(timeout_ms, false);
                return Line.State == PresenceSipLineState.Unsubscribed;
            }

            /// <summary>
            /// Notify event handler.
            /// </summary>
            /// <param name="request"></param>
            public override void OnRequest(Request request)
            {
                _Request = request;

                // The 200 OK is queued before the request is inspected, so every request gets one,
                // including non-NOTIFY requests and those that end the subscription.
                CallbackCapsule capsule = new CallbackCapsule(_200Ok, new RequestArgs(request), this._CapsuleFailure);
                this.Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);

                if (request.Method == SipMethod.Notify)
                {
                    // Subscription-State decides the transition. From Unsubscribed, active
                    // confirms the subscription. From Subscribed, active carries a call update and
                    // anything else ends it. A missing header counts as failure. Contains is used,
                    // so a value such as active;expires=3600 matches.
                    String subscription_state = request.Header[StandardHeader.SubscriptionState];
                    if (!String.IsNullOrEmpty(subscription_state))
                    {
                        if (Line.State == PresenceSipLineState.Unsubscribed)
                        {
                            if (subscription_state.ToLower().Contains("active"))
                            {
                                // The call list is filled before the state change, so listeners of
                                // the activity event raised by ChangeState see the first NOTIFY's
                                // calls.
                                UpdateCallCollection(request);
                                ChangeState(Line.StateContainer[PresenceSipLineState.Subscribed]);
                            }
                            else
                            {
                                Line.WithdrawRequest(Line.StateContainer.DialogCriterion);
                                Line.WithdrawResponse(Line.StateContainer.DialogCriterion);
                                ChangeState(Line.StateContainer[PresenceSipLineState.FailedSubscribe]);
                            }
                        }
                        else
                        {
                            if (subscription_state.ToLower().Contains("active"))
                            {
                                UpdateCallCollection(request);
                                // No state change happens here, so the activity event is raised
                                // directly.
                                Line._FireActivityEvent();
                            }
                            else
                            {
                                // A NOTIFY such as terminated ends the subscription; this is the
                                // transition DoUnsubscribe waits for.
                                Line.WithdrawRequest(Line.StateContainer.DialogCriterion);
                                Line.WithdrawResponse(Line.StateContainer.DialogCriterion);
                                ChangeState(Line.StateContainer[PresenceSipLineState.Unsubscribed]);
                            }
                        }
                    }
                    else
                    {
                        Line.WithdrawRequest(Line.StateContainer.DialogCriterion);
                        Line.WithdrawResponse(Line.StateContainer.DialogCriterion);
                        ChangeState(Line.StateContainer[PresenceSipLineState.FailedSubscribe]);
                    }
                }
            }

            /// <summary>
            /// SUBSCRIBE response event handler.
            /// </summary>
            /// <param name="response"></param>
            public override void OnResponse(Response response)
            {
                // Checks the stored _Response rather than the parameter; _Subscribe sets that
                // field and then passes the same object.
                if (_Response != null)
                {
                    if (_Response.StatusCode >= 300)
                    {
                        Line.WithdrawRequest(Line.StateContainer.DialogCriterion);
                        Line.WithdrawResponse(Line.StateContainer.DialogCriterion);
                        ChangeState(Line.StateContainer[PresenceSipLineState.FailedSubscribe]);
                    }
                }

                base.OnResponse(response);
            }

            /// <summary>
            /// State change event handler.
            /// </summary>
            /// <param name="new_state">New state.</param>
            public override void ChangeState(FlowState new_state)
            {
                base.ChangeState(new_state);
                // Setting the event after every transition releases a DoSubscribe or DoUnsubscribe
                // waiter on this object, whether the new state is success or failure.
                _SubscriptionConfirmedEvent.Set();
            }

            public SubscriberStateBase(PresenceSipLine line, PresenceSipLineState state)
                : base(line, state)
            {
                _GenerateSubscribeCapsule = new CallbackCapsule(this._Subscribe, null, this._CapsuleFailure);
            }
        }


        protected class UnsubscribedState : SubscriberStateBase
        {
            public override bool Subscribe(int timeout_ms)
            {
                bool result = this.DoSubscribe(timeout_ms);

                Line.StateContainer.ScheduleForResubscription();

                return result;
            }

            public UnsubscribedState(PresenceSipLine line)
                : base(line, PresenceSipLineState.Unsubscribed)
            {

            }
        }


        /// <summary>
        /// Holds one state object per PresenceSipLineState key and the DialogCriterion they all
        /// share, so the Call-ID and tags survive state changes.
        /// </summary>
        protected class PresenceSipLineStateContainer : StateContainerBase<PresenceSipLineState, PresenceSipLineStateBase>
        {
            public DialogCriterion DialogCriterion
            {
                get { return _DialogCriterion; }
            }

            private DialogCriterion _DialogCriterion = new DialogCriterion();

            private PresenceSipLine _Line;
            private CallbackCapsule _ReSubscriptionCapsule;

            private MethodInvocationResult _ReSubscribe(ICallbackCapsuleArgs args)
            {
                // A timeout of 0 keeps the timer thread from blocking, and true lets a failed line
                // try again.
                _Line.Subscribe(0, true);
                return new MethodInvocationResult();
            }

            private void _CapsuleError(MethodInvocationResult error)
            {
                ApplicationLog<ApeLogCategories>.WriteEntry(error.ToString(), LogDetailLevel.Debug, ApeLogCategories.FlowsSubscriptionManagementClient, 0, System.Diagnostics.EventLogEntryType.Error);
                // On error the resubscription capsule is removed from the periodic timer.
                _Line.Ape.PeriodicCallsTimer.UnregisterCapsule(_ReSubscriptionCapsule);
            }

            public void ScheduleForResubscription()
            { 
            }

            public void StopResubscriptions()
            {
            }

            public PresenceSipLineStateContainer(PresenceSipLine line)
            {
                _Line = line;
                // FailedSubscribe is backed by its own UnsubscribedState object, so Subscribe is
                // also accepted from a failed line.
                AddState(PresenceSipLineState.FailedSubscribe, new UnsubscribedState(line));
                AddState(PresenceSipLineState.Unsubscribed, new UnsubscribedState(line));
                AddState(PresenceSipLineState.Subscribed, new SubscribedState(line));
                _ReSubscriptionCapsule = new CallbackCapsule(_ReSubscribe, null, _CapsuleError);
            }
        }


        protected class SubscribedState : SubscriberStateBase
        {
            public override bool Unsubscribe(int timeout_ms)
            {
                Line.StateContainer.StopResubscriptions();

                return DoUnsubscribe(timeout_ms);
            }

            public override bool Subscribe(int timeout_ms)
            {
                return DoSubscribe(timeout_ms);
            }

            public override void ChangeState(FlowState new_state)
            {
                // Do this before ANY ChangeState calls in order to avoid ChangeState(unsubscribed) recursion in case of block presence method was called!
                Line.WithdrawResponse(Line.StateContainer.DialogCriterion);
                Line.WithdrawRequest(Line.StateContainer.DialogCriterion);
                // Leaving Subscribed always empties the call list, whatever the next state is.
                UpdateCallCollection(null);

                base.ChangeState(new_state);
            }

            public SubscribedState(PresenceSipLine line)
                : base(line, PresenceSipLineState.Subscribed)
            {
            }
        }


        #endregion


        #region Properties
        
        /// <summary>
        /// Gets unique identifier of the monitored line. 
        /// </summary>
        public string LineId { get { return _LineID; } }

        private string _LineID = null;


        /// <summary>
        /// Provides internal states container linked to this.
        /// </summary>
        protected PresenceSipLineStateContainer StateContainer { get { return _StateContainer; } }

        private PresenceSipLineStateContainer _StateContainer;


        /// <summary>
        /// Provides collection of calls registered on the line.
        /// </summary>
        public PresenceSipCall[] Calls
        {
            // Returns a fresh array copied from the shared list, so callers can iterate it while
            // NOTIFYs change the line.
            get 
            {
                List<PresenceSipCall> calls = _Calls.Copy();
                return calls.ToArray(); 
            }
        }

        /// <summary>
        /// Changed by NOTIFY handling through UpdateCallCollection and read elsewhere only through
        /// snapshots.
        /// </summary>
        private SharedList<PresenceSipCall> _Calls = new SharedList<PresenceSipCall>();

        
        /// <summary>
        /// Gets PresenceSipLine state. 
        /// </summary>
        public PresenceSipLineState LineState 
        {
            // LineState and State both return the value stored in the current state object.
            get { return ((PresenceSipLineStateBase)CurrentState).State; }
        }


        /// <summary>
        /// Gets PresenceSipLineState.
        /// </summary>
        public PresenceSipLineState State { get { return ((PresenceSipLineStateBase)CurrentState).State; } }



        /// <summary>
        /// Occurs when the line activity changes.
        /// </summary>
        public event EventHandler<PresenceActivityEventArgs> ActivityEvent
        {
            // Lock-free add: combine the current handler chain with value and swap it in with
            // CompareExchange, retrying if another thread changed ae in between.
            add
            {
                EventHandler<PresenceActivityEventArgs> prev_ae;
                EventHandler<PresenceActivityEventArgs> curr_ae;
                do
                {
                    prev_ae = ae;
                    curr_ae = (EventHandler<PresenceActivityEventArgs>) Delegate.Combine(prev_ae, value);
                } while ((object)Interlocked.CompareExchange(ref ae, curr_ae, prev_ae) != (object)prev_ae);
            }
            // The same retry loop, using Delegate.Remove.
            remove
            {
                EventHandler<PresenceActivityEventArgs> prev_ae;
                EventHandler<PresenceActivityEventArgs> curr_ae;
                do
                {
                    prev_ae = ae;
                    curr_ae = (EventHandler<PresenceActivityEventArgs>)Delegate.Remove(prev_ae, value);
                } while ((object)Interlocked.CompareExchange(ref ae, curr_ae, prev_ae) != (object)prev_ae);
            }
        }
        private EventHandler<PresenceActivityEventArgs> ae;

        #endregion

        #region Methods

        /// <summary>
        /// Initializes internal states ans sets this line going to monitor the line.
        /// </summary>
        /// <param name="ape">Instance of Ape to bind this to.</param>
        /// <param name="line_id">UUID (should be used URI) of the line to monitor.</param>
        public PresenceSipLine(Ape ape, string line_id)
            : base(ape)
        {
            _LineID = line_id;
            _StateContainer = new PresenceSipLineStateContainer(this);
            // A new line starts Unsubscribed; nothing is sent until Subscribe is called.
            CurrentState = StateContainer[PresenceSipLineState.Unsubscribed];
        }

        /// <summary>
        /// Fires ActivityEvent.
        /// </summary>
        private void _FireActivityEvent()
        {
            // Handlers run synchronously on the thread that changed state or handled the NOTIFY.
            if (ae != null)
            {
                ae(this, new PresenceActivityEventArgs(this));
            }
        }

        /// <summary>
        /// Unsubscribes client from the line.
        /// </summary>
        /// <param name="timeout_ms">Timeout for a SUBSCRIBE request. Value of <code>Timeout.Infinite</code> supposes no timeout.</param>
        /// <returns>Returns whether unsubscription succeeded or not.</returns>
        public bool Unsubscribe(int timeout_ms)
        { 
            // Short-circuits: when the Ape is not registered, the state is never consulted and
            // false is returned. From Unsubscribed, the base Unsubscribe also returns false.
            return Ape.State == ApeState.Registered && ((PresenceSipLineStateBase)CurrentState).Unsubscribe(timeout_ms);
        }


        /// <summary>
        /// Subscribes client on the line.
        /// </summary>
        /// <param name="timeout_ms">Timeout for a SUBSCRIBE request. Value of <code>Timeout.Infinite</code> supposes no timeout.</param>
        /// <returns>Returns whether subscription succeeded or not.</returns>
        public bool Subscribe(int timeout_ms, bool subscribe_if_previousely_failed)
        {
            // Only a registered Ape may subscribe; otherwise false is returned and no request is
            // sent.
            if (Ape.State == ApeState.Registered)
            {
                if (subscribe_if_previousely_failed)
                {
                    // With the retry flag set, a line in FailedSubscribe or
                    // SubscriptionInterrupted is first moved to the Unsubscribed state object
                    // before subscribing.
                    if ((this.LineState == PresenceSipLineState.FailedSubscribe ||
                         this.LineState == PresenceSipLineState.SubscriptionInterrupted))
                    {
                        CurrentState.ChangeState(StateContainer[PresenceSipLineState.Unsubscribed]);
                    }
                }
                return ((PresenceSipLineStateBase)CurrentState).Subscribe(timeout_ms);
            }
            return false;
        }

        public override string ToString()
        {
            if (this.State == PresenceSipLineState.Subscribed)
            {
                PresenceSipCall[] calls = Calls;
                if (calls.Length > 0)
                {
                    // Shows the last call in the snapshot.
                    return calls[calls.Length - 1].ToString();
                }
                else
                {
                    return "No active calls";
                }
            }
            else
            {
                return "Line is not subscribed";
            }
        }

        #endregion

    }
}
