/*
 * Runs the server side of one SIP event subscription, from the SUBSCRIBE that creates it to its
 * termination. The constructor caches the SUBSCRIBE, makes a local tag and dialog, starts an
 * expiry timer, claims the dialog's requests and responses, and queues a 200 OK and, if the
 * granted time is above zero, a first NOTIFY. Every send is wrapped in a CallbackCapsule and
 * pushed onto the dispatcher's sender queue, so the private callbacks run there and read the
 * cached request, tag and dialog. Later SUBSCRIBEs refresh or end the subscription. Expiry, a
 * failed NOTIFY or an explicit call all go through Terminate.
 */
using System;
using System.Threading;
using ZentaTor.LogUtils;
using Independentsoft.Sip;
using Independentsoft.Sip.Methods;
using Independentsoft.Sip.Responses;
using ZentaTor.APE.Exception;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server
{
    /// <summary>
    /// Subclasses set the subscription limits through the virtual length methods and can replace
    /// NOTIFY building and sending.
    /// </summary>
    public abstract class Subscription : Flow
    {
        // members that initialized only once in ctor
        private EventPackage _EventPackage;

        // members that are written by 1 thread and many can read concurrently
        private SipDialog _Dialog;
        /// <summary>
        /// The timer capsule that fires _expiresCallback once the counter runs out. It is set to
        /// null when the subscription expires or terminates.
        /// </summary>
        private CallbackCapsule _ExpiresCapsule;
        private MultipleCounterTimerCounter _ExpiresCounter;
        /// <summary>
        /// Goes from false to true only once, inside Terminate under lock(this). This guarantees
        /// the teardown runs a single time.
        /// </summary>
        private Boolean _IsTerminated;

        // members used only in threads that use ape dispatcher => doesn's have to be sync
        private Request _cachedSubscribe; // cached SUBSCRIBE request
        /// <summary>
        /// The local tag, made once in the constructor. It goes into the To header of every 200/202
        /// response and into each NOTIFY, so the subscriber always sees one dialog.
        /// </summary>
        private String _cachedToTag;      // cached "local tag"

        /// <summary>
        /// Backing delegate for Terminated. It is changed only through the compare-exchange loops
        /// in the add and remove accessors.
        /// </summary>
        private EventHandler terminatedEvent;        

        /// <summary>
        /// The upper bound that GetSubscriptionExpiresTimeout clamps a requested expiry to. Here it
        /// is one hour.
        /// </summary>
        protected virtual TimeSpan MaxSubscriptionLength()
        {
            return new TimeSpan(1, 0, 0);
        }

        /// <summary>
        /// Used when the Expires header is missing, unparsable or negative. Here it is one hour.
        /// </summary>
        protected virtual TimeSpan DefaultSubscriptionLength()
        {
            return new TimeSpan(1, 0, 0);
        }

        protected virtual Notify GenerateNotifyRequest()
        {
            // Builds the NOTIFY from the cached SUBSCRIBE and the dialog. It passes the
            // subscriber's From address and the dialog FromTag together with the SUBSCRIBE's To
            // address and the cached local tag. It also passes the time left, an "active" state
            // and the lower-cased package name.
            Notify notify = (Notify)Ape.TransactionLayer.CreateRequest_Notify(
                _cachedSubscribe.From.Address,
                _cachedSubscribe.From.ToString(),
                _Dialog.FromTag,
                "<" + _cachedSubscribe.To.Address + ">",
                _cachedToTag,
                _Dialog.CallId,
                this.Expires,
                "active", //when Noify used for dialog event - we must have different values for this param!!!
                this.EventPackage.ToString().ToLower(),
                SubscriptionFactory.AllowEvents
            );
            return notify;
        }

        // public
        public EventPackage EventPackage
        { 
            get { return _EventPackage; }
        }

        public TimeSpan Expires
        {
            // Returns the time left on the expiry counter, or zero once the counter has been
            // cleared by expiry or termination.
            get 
            { 
                if(_ExpiresCounter == null)
                {
                    return new TimeSpan(0);
                }

                return _ExpiresCounter.TimeLeft;
            }

            set
            {
                // Does nothing after expiry or termination, because the counter is then null, and
                // does nothing for a negative value. Otherwise the capsule is moved onto a new
                // counter, so the countdown restarts from the given value.
                if(_ExpiresCounter != null && value.TotalSeconds >= 0)
                {
                    Ape.PeriodicCallsTimer.UnregisterCapsule(_ExpiresCapsule);
                    _ExpiresCounter = new MultipleCounterTimerCounter(value);
                    Ape.PeriodicCallsTimer.RegisterCapsule(_ExpiresCapsule, _ExpiresCounter);
                }
            }
        }

        public Boolean IsTerminated
        {
            get { return _IsTerminated; }
        }

        public event EventHandler Terminated
        {
            // Lock-free add. It combines with the delegate it last read and retries if another
            // thread replaced the field before the exchange.
            add
            {
                EventHandler current = terminatedEvent;
                EventHandler o;
                do
                {
                    o = current;
                    EventHandler n = (EventHandler)Delegate.Combine(o, value);
                    current = Interlocked.CompareExchange(ref terminatedEvent, n, o);
                } while(!object.ReferenceEquals(current, o));
            }
            // Lock-free remove, using the same retry loop as add.
            remove
            {
                EventHandler current = terminatedEvent;
                EventHandler o;
                do
                {
                    o = current;
                    EventHandler n = (EventHandler)Delegate.Remove(o, value);
                    current = Interlocked.CompareExchange(ref terminatedEvent, n, o);
                } while(!object.ReferenceEquals(current, o));
            }
        }

        // protected
        protected void Send202_Accepted()
        {
            // Always answers the cached SUBSCRIBE, not a later one.
            CallbackCapsule capsule = new CallbackCapsule(
                this._202AcceptedCallback,
                new RequestArgs(this._cachedSubscribe),
                null);
            Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
        }

        /// <summary>
        /// The callback reads Expires only when the dispatcher runs it, not at queue time.
        /// </summary>
        protected void Send200_OK(Request request)
        {
            CallbackCapsule capsule = new CallbackCapsule(
                this._200OkCallback,
                new RequestArgs(request),
                null);
            Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
        }

        protected void Send482_LoopDetected(Request request)
        {
            CallbackCapsule capsule = new CallbackCapsule(
                this._482LoopDetectedCallback,
                new RequestArgs(request),
                null);
            Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
        }

        /// <summary>
        /// Clamps the parsed expiry to MaxSubscriptionLength and falls back to the default on a
        /// parse failure or a negative result. For example, "7200" gives 2h, which is clamped to
        /// 1h. "-5" is not above the max but is negative, so it gives the default of 1h. "0" stays
        /// zero.
        /// </summary>
        protected virtual TimeSpan GetSubscriptionExpiresTimeout(String requestedExpiry)
        {
            TimeSpan expireyTimeSpan, result;
            Boolean ok = ParseExpiryHeader(requestedExpiry, out expireyTimeSpan);
            
            if(ok)
            {
                result = expireyTimeSpan <= this.MaxSubscriptionLength() ? expireyTimeSpan : this.MaxSubscriptionLength(); // not greater than max
                if(result.TotalSeconds < 0)
                {
                    result = this.DefaultSubscriptionLength();
                }
            }
            else
            {
                result = this.DefaultSubscriptionLength();
            }

            return result;
        }

        /// <summary>
        /// Returns false only when the header is neither an integer nor a date that either parse
        /// accepts. A null header fails all three parses and so returns false.
        /// </summary>
        public static Boolean ParseExpiryHeader(String expireyHeader, out TimeSpan expireyTimeSpan)
        {
            Boolean ok = true;
            expireyTimeSpan = new TimeSpan();

            Int32 int32;
            if(Int32.TryParse(expireyHeader, out int32))
            {
                // A plain integer is a number of seconds, so "3600" gives one hour.
                expireyTimeSpan = TimeSpan.FromSeconds(int32);
            }
            else
            {
                DateTime cutOffTime = DateTime.MinValue;
                try
                {
                    // If that is not an integer, the header is tried as an RFC 1123 date and then
                    // in the general DateTime format.
                    cutOffTime = DateTime.ParseExact(expireyHeader, "r", System.Globalization.DateTimeFormatInfo.CurrentInfo);
                }
                catch
                {
                    try
                    {
                        cutOffTime = DateTime.Parse(expireyHeader); // RFC 850 & ANSI C
                    }
                    catch
                    {
                        ok = false;
                    }
                }

                if(ok)
                {
                    // A date is turned into the time left until it, and a date already past gives
                    // zero rather than a negative span.
                    expireyTimeSpan = cutOffTime > DateTime.Now ? (cutOffTime - DateTime.Now) : TimeSpan.Zero;
                }
            }

            return ok;
        }

        protected override void OnResponse(Response response)
        {
            // Only a To tag equal to the cached local tag is recorded on the dialog. A different
            // tag is logged and ignored.
            if(!String.IsNullOrEmpty(response.To.Tag))
            {
                if(response.To.Tag == this._cachedToTag)
                {
                    _Dialog.ToTag = response.To.Tag;
                }
                else
                {
                    ApplicationLog<ApeLogCategories>.WriteEntry(
                        "E976: " + response.To.Tag + " vs cached: " + _cachedToTag, 
                        LogDetailLevel.Major, 
                        ApeLogCategories.ApeModule, 
                        0, 
                        System.Diagnostics.EventLogEntryType.Warning);
                }
            }
        }

        /// <summary>
        /// Clears the timer fields before terminating, so Terminate finds no capsule to unregister.
        /// The zero timeout means the timer thread does not wait for the teardown.
        /// </summary>
        private MethodInvocationResult _expiresCallback(ICallbackCapsuleArgs args)
        {
            _ExpiresCapsule = null; 
            _ExpiresCounter = null;
            this.Terminate(new TimeSpan(0)); // no need to send notifcation on expires

            return new MethodInvocationResult();
        }

        private MethodInvocationResult _terminateCallback(ICallbackCapsuleArgs args)
        {
            // Sends a final NOTIFY with state terminated and Expires 0, and blocks on the
            // dispatcher until the final response arrives.
            Notify notify = GenerateNotifyRequest();
            notify.SubscriptionState = "terminated;reason=noresource";
            notify.Header[StandardHeader.Expires] = "0";
            Ape.TransactionLayer.SendRequest(notify, _Dialog.RouteSet).WaitForFinalTaskResponse();

            // clean up from transaction layer
            this.WithdrawRequest(this._Dialog);
            this.WithdrawResponse(this._Dialog);

            this.Dispose(); // clean up this flow

            // Listeners get null event args.
            if(terminatedEvent != null)
            {
                terminatedEvent(this, null);
            }

            return new MethodInvocationResult();
        }        

        protected override void OnRequest(Request request)
        {
            switch(request.Method)
            {
                // An OPTIONS inside the dialog is answered with 482. Any method other than OPTIONS
                // and SUBSCRIBE gets no reply here.
                case SipMethod.Options:
                    this.Send482_LoopDetected(request);
                    return;
                case SipMethod.Subscribe:
                    // The 200 OK is queued before the expiry is updated. A refresh without a To
                    // tag gets the 200 OK but leaves the timer and dialog unchanged.
                    this.Send200_OK(request);

                    if(String.IsNullOrEmpty(request.To.Tag))
                    {
                        return;
                    }
                    _Dialog.ToTag = request.To.Tag;

                    TimeSpan expireyTimeSpan;
                    if(!ParseExpiryHeader(request.Header[StandardHeader.Expires], out expireyTimeSpan))
                    {
                        expireyTimeSpan = this.DefaultSubscriptionLength();
                    }

                    // A SUBSCRIBE whose expiry truncates to zero seconds ends the subscription,
                    // for example "0" or a date already past.
                    if(Math.Truncate(expireyTimeSpan.TotalSeconds) == 0) // unSUBSCRIBE
                    {
                    	this.Terminate(new TimeSpan(0)); // no need to send notifcation on expires==0
                    }
                    else
                    {
                        // A refresh parses the header a second time to get the clamped value. An
                        // unparsable header gives the default length.
                        this.Expires = this.GetSubscriptionExpiresTimeout(request.Header[StandardHeader.Expires]);
                        this.SendNotification();
                    }

                    return;
            }
        }

        private MethodInvocationResult _sendRequestCallback(ICallbackCapsuleArgs args)
        {
            try
            {
                Response r = Ape.TransactionLayer.SendRequest(((SendRequestArgs)args).Request, ((SendRequestArgs)args).RouteSet).WaitForFinalTaskResponse();                
                // A missing final response, a non-2xx response or any exception while sending ends
                // the subscription. Terminate is called with a zero timeout, so this callback does
                // not block waiting for the teardown it queues.
                if(r == null || r.StatusCode >= 300)
                {
                    ApplicationLog<ApeLogCategories>.WriteEntry("Terminating " + _EventPackage + " subscription: " + _cachedSubscribe.From + ". Response: " + (r == null ? "none" : r.StatusCode + " " + r.Description), 
                        LogDetailLevel.Major, ApeLogCategories.ApeModule, 100, System.Diagnostics.EventLogEntryType.Information);
                    Terminate(new TimeSpan(0));
                }
            }
            catch(System.Exception e)
            {
                ApplicationLog<ApeLogCategories>.WriteEntry("Terminating " + _EventPackage + " subscription: " + _cachedSubscribe.From + ". Exception: " + e, 
                    LogDetailLevel.Major, ApeLogCategories.ApeModule, 100, System.Diagnostics.EventLogEntryType.Information);
                Terminate(new TimeSpan(0));
            }

            return new MethodInvocationResult();
        }

        /// <summary>
        /// Queues the send, so it returns before the NOTIFY is answered. The reply is handled in
        /// _sendRequestCallback.
        /// </summary>
        public virtual void SendNotification()
        {
            Notify notify    = GenerateNotifyRequest();
            CallbackCapsule c = new CallbackCapsule(this._sendRequestCallback, new SendRequestArgs(notify, _Dialog.RouteSet), null);
            Ape.SipMessageDispatcher.SenderQueue.PushBack(c);
        }

        private MethodInvocationResult _202AcceptedCallback(ICallbackCapsuleArgs args)
        {
            Request request     = ((RequestArgs)args).Request;
            // The To header is rebuilt with the cached local tag. Expires carries the whole
            // seconds left, so 3599.7s is sent as "3599".
            Response response   = Ape.TransactionLayer.CreateResponseToRequest(typeof(Accepted), request);
            ContactInfo to      = new ContactInfo(request.To.ToString());
            to.Tag              = _cachedToTag;
            response.To         = to;
            response.Header[StandardHeader.Expires] = Math.Truncate(Expires.TotalSeconds).ToString();
            Ape.TransactionLayer.SendResponse(response);

            return new MethodInvocationResult();
        }

        private MethodInvocationResult _200OkCallback(ICallbackCapsuleArgs args)
        {
            Request request     = ((RequestArgs)args).Request;
            Response response   = Ape.TransactionLayer.CreateResponseToRequest(typeof(OK), request);
            ContactInfo to      = new ContactInfo(request.To.ToString());
            to.Tag              = _cachedToTag;
            response.To         = to;
            response.Header[StandardHeader.Expires] = Math.Truncate(Expires.TotalSeconds).ToString();
            Ape.TransactionLayer.SendResponse(response);

            return new MethodInvocationResult();
        }

        private MethodInvocationResult _482LoopDetectedCallback(ICallbackCapsuleArgs args)
        {
            // Uses the stack's own 482 helper, so the To tag is not overridden here.
            Ape.TransactionLayer.SendResponse482_LoopDetected((args as RequestArgs).Request);
            return new MethodInvocationResult();
        }

        public virtual Boolean Terminate(TimeSpan timeout)
        {
            Boolean result = false;
            // Only the first caller flips _IsTerminated and gets result true. Later or concurrent
            // callers return false without queuing anything.
            lock(this)
            {
                if(!_IsTerminated)
                {
                    _IsTerminated = true;
                    result = true;
                }
            }

            if(result) // only single thread (terminator) will execute below code
            {
                // clean up from ape timer
                if(_ExpiresCapsule != null)
                {
                    // Unregisters the capsule from the same timer the constructor registered it
                    // with.
                    MultipleCounterTimer.GetTimer(Ape.GetType()).UnregisterCapsule(_ExpiresCapsule);
                    _ExpiresCapsule = null;
                }
                _ExpiresCounter = null; 

                CallbackCapsule c = new CallbackCapsule(this._terminateCallback, null, null);
                Ape.SipMessageDispatcher.SenderQueue.PushBack(c);
                // Waits up to timeout for _terminateCallback to finish. With a zero timeout it
                // does not block and returns the event's current state.
                return c.CallCompletedEvent.WaitOne(timeout, false);
            }

            return result;
        }

        // ctors
        internal Subscription(Ape ape, EventPackage event_package, Request subscribe) : base(ape)
        {
            // Cached fields must be set before the dialog is built and anything is queued, because
            // the callbacks read them.
            if(subscribe == null)
            {
                throw new ApeException("subscribe request null in Subscription ctor");
            }

            if(ape == null)
            {
                throw new ApeException("Ape null in Subscription ctor");
            }

            _EventPackage  = event_package;
            _cachedSubscribe = subscribe;
            _cachedToTag     = Ape.TransactionLayer.GenerateUniqueTag();

            _Dialog = new SipDialog(subscribe);

            // A SUBSCRIBE without a Call-ID or From tag cannot identify a dialog, so it is
            // rejected before any timer or registration is made.
            if(String.IsNullOrEmpty(_Dialog.CallId) || String.IsNullOrEmpty(_Dialog.FromTag))
            {
                throw new ApeException("subscribe request missing CallId or FromTag: " + subscribe);
            }

            // The counter must exist before the 200 OK and NOTIFY are queued, because their
            // callbacks read Expires from it.
            _ExpiresCounter = new MultipleCounterTimerCounter(this.GetSubscriptionExpiresTimeout(subscribe.Header[StandardHeader.Expires]));
            _ExpiresCapsule = new OneShotTimerCapsule(this._expiresCallback, null, null);
            MultipleCounterTimer.GetTimer(Ape.GetType()).RegisterCapsule(_ExpiresCapsule, _ExpiresCounter);

            this.RequireRequest(_Dialog);
            this.RequireResponse(_Dialog);

            this.Send200_OK(subscribe);
            // A granted time of zero seconds, such as Expires "0" or a past date, gets the 200 OK
            // but no NOTIFY.
            if(((Int32)_ExpiresCounter.Timeout.TotalSeconds) > 0) // don't send notify for unSubscribe
            {
                SendNotification();
            }
        }
    }
}
