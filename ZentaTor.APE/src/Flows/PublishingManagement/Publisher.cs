using System;
using System.Diagnostics;
using Independentsoft.Sip;
using ZentaTor.LogUtils;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.PublishingManagement
{
    /// <summary>
    /// Publishes one event state of the entity (RFC 3903). The first PUBLISH carries the whole
    /// state; the SIP-ETag of its 2xx is then quoted in SIP-If-Match by the refreshes (no body),
    /// by the modifications (new body) and by the removal (Expires 0). A 412 starts over with an
    /// initial PUBLISH; 405, 489 and 501 stop publishing for good.
    /// All the work runs on the sender queue, one PUBLISH at a time. Each run publishes what is
    /// wanted at that moment, so runs that overtake each other still end in the last wanted state:
    /// published while Publish was called last and the agent is registered, removed otherwise.
    /// Stray responses to these PUBLISHes (same Call-ID and From tag) are claimed and dropped.
    /// </summary>
    public abstract class Publisher : Flow
    {
        /// <summary>
        /// Requested lifetime of the publication, in seconds.
        /// </summary>
        public const int ExpiresSeconds = 3600;

        private const string SipETagHeader = "SIP-ETag";
        private const string SipIfMatchHeader = "SIP-If-Match";

        private readonly object _SyncRoot = new object();
        private readonly PublisherResponseCriterion _Criterion = new PublisherResponseCriterion();
        private PublisherState _State = PublisherState.Initial;
        private string _ETag;
        private string _PublishedBody;
        private volatile bool _Publishing;
        private volatile bool _Terminated;

        protected abstract string Entity { get; }
        protected abstract string EventType { get; }
        protected abstract string ContentType { get; }
        protected abstract string Body { get; }

        /// <summary>
        /// Publishes the current Body: an initial PUBLISH, or a modification when already
        /// published and the body has changed. Ignored after Terminate.
        /// </summary>
        public void Publish()
        {
            if (_Terminated)
            {
                return;
            }
            _Publishing = true;
            _Lodge(_Update);
        }

        /// <summary>
        /// Stops the refreshes and removes the publication (Expires 0) when there is one.
        /// </summary>
        public void Unpublish()
        {
            _Publishing = false;
            Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier(this);
            _Lodge(_Update);
        }

        /// <summary>
        /// Unpublishes; later Publish calls are ignored.
        /// </summary>
        public virtual void Terminate()
        {
            _Terminated = true;
            Unpublish();
        }

        public override void Dispose()
        {
            if (!_Terminated)
            {
                Terminate();
            }
            WithdrawResponse(_Criterion);
            base.Dispose();
        }

        private void _Lodge(CallbackCapsuleCallback callback)
        {
            Ape.SipMessageDispatcher.SenderQueue.PushBack(new CallbackCapsule(callback, null, null));
        }

        private bool _Wanted
        {
            get { return _Publishing && !_Terminated && Ape.State == ApeState.Registered; }
        }

        #region Sender queue work

        private MethodInvocationResult _Update(ICallbackCapsuleArgs args)
        {
            lock (_SyncRoot)
            {
                try
                {
                    if (!_Wanted)
                    {
                        _Remove();
                    }
                    else if (_State != PublisherState.NotSupported)
                    {
                        string body = Body;
                        // An unchanged body needs no modification; the refreshes keep it alive.
                        if (_ETag == null || body != _PublishedBody)
                        {
                            _Send(body);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    _Fail(PublisherState.Error, e.Message);
                }
            }
            return new MethodInvocationResult();
        }

        private MethodInvocationResult _Refresh(ICallbackCapsuleArgs args)
        {
            lock (_SyncRoot)
            {
                try
                {
                    if (!_Wanted)
                    {
                        _Remove();
                    }
                    else if (_ETag != null && _State == PublisherState.Published)
                    {
                        _Send(null);
                    }
                }
                catch (System.Exception e)
                {
                    _Fail(PublisherState.Error, e.Message);
                }
            }
            return new MethodInvocationResult();
        }

        private MethodInvocationResult _RefreshTimerFired(ICallbackCapsuleArgs args)
        {
            // The PUBLISH waits for its answer, so it goes to the sender queue rather than
            // holding up the timer.
            _Lodge(_Refresh);
            return new MethodInvocationResult();
        }

        #endregion

        #region PUBLISH

        /// <summary>
        /// Sends body (null for a refresh) with the ETag held, if any, and follows the answer:
        /// 412 drops the ETag and sends the whole state again.
        /// </summary>
        private void _Send(string body)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Response response = _SendPublish(ExpiresSeconds, body);
                if (response == null)
                {
                    _Fail(PublisherState.Error, "no final response");
                    return;
                }

                int code = response.StatusCode;
                if (code >= 200 && code < 300)
                {
                    string etag = response.Header[SipETagHeader];
                    if (!string.IsNullOrEmpty(etag))
                    {
                        _ETag = etag;
                    }
                    else if (_ETag == null)
                    {
                        ApplicationLog<ApeLogCategories>.WriteEntry(
                            "PUBLISH for " + EventType + " accepted without a SIP-ETag.",
                            LogDetailLevel.Details, ApeLogCategories.FlowsPresenceClient, 0, EventLogEntryType.Warning);
                    }
                    if (body != null)
                    {
                        _PublishedBody = body;
                    }
                    _State = PublisherState.Published;
                    _ScheduleRefresh(response);
                    return;
                }

                if (code == 412)
                {
                    // The server no longer knows the ETag: start over with the whole state.
                    _ETag = null;
                    _PublishedBody = null;
                    if (body == null)
                    {
                        body = Body;
                    }
                }
                else if (code == 405 || code == 489 || code == 501)
                {
                    _ETag = null;
                    _PublishedBody = null;
                    _Fail(PublisherState.NotSupported, code + " " + response.Description);
                    return;
                }
                else
                {
                    _Fail(PublisherState.Error, code + " " + response.Description);
                    return;
                }
            }
            _Fail(PublisherState.Error, "gave up after 3 attempts");
        }

        /// <summary>
        /// Removes the publication the ETag names, if any. NotSupported stays.
        /// </summary>
        private void _Remove()
        {
            Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier(this);
            if (_ETag != null)
            {
                Response response = _SendPublish(0, null);
                if (response == null || response.StatusCode >= 300)
                {
                    ApplicationLog<ApeLogCategories>.WriteEntry(
                        "Removing the " + EventType + " publication failed: " +
                        (response == null ? "no final response" : response.StatusCode + " " + response.Description),
                        LogDetailLevel.Details, ApeLogCategories.FlowsPresenceClient, 0, EventLogEntryType.Warning);
                }
            }
            _ETag = null;
            _PublishedBody = null;
            if (_State != PublisherState.NotSupported)
            {
                _State = PublisherState.Initial;
            }
        }

        private void _Fail(PublisherState state, string reason)
        {
            Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier(this);
            // The next Publish sends the state again.
            _PublishedBody = null;
            _State = state;
            ApplicationLog<ApeLogCategories>.WriteEntry(
                "PUBLISH for " + EventType + " failed (" + reason + "), publisher state " + state + ".",
                LogDetailLevel.Details, ApeLogCategories.FlowsPresenceClient, 0, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Refreshes a minute before the granted Expires, or half way through a short one.
        /// </summary>
        private void _ScheduleRefresh(Response response)
        {
            int granted;
            if (!int.TryParse(response.Header[StandardHeader.Expires], out granted) || granted <= 0)
            {
                granted = ExpiresSeconds;
            }
            int refresh_after = granted > 120 ? granted - 60 : Math.Max(1, granted / 2);

            Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier(this);
            OneShotTimerCapsule capsule = new OneShotTimerCapsule(_RefreshTimerFired, null, null, this);
            Ape.PeriodicCallsTimer.RegisterCapsule(capsule, new MultipleCounterTimerCounter(TimeSpan.FromSeconds(refresh_after)));
        }

        private Response _SendPublish(int expires, string body)
        {
            string entity = Entity;

            Independentsoft.Sip.Methods.Publish publish = new Independentsoft.Sip.Methods.Publish();
            publish.Uri = new ContactInfo(entity).Address;
            publish.From = new ContactInfo(entity);
            publish.To = new ContactInfo(entity);
            _Criterion.SetRequest(publish);
            publish.Event = EventType;
            publish.Expires = expires;
            if (_ETag != null)
            {
                publish.Header.Set(SipIfMatchHeader, _ETag);
            }
            if (body != null)
            {
                publish.ContentType = ContentType;
                publish.Body = body;
            }

            return Ape.TransactionLayer.SendRequest(publish, null).WaitForFinalTaskResponse();
        }

        #endregion

        protected Publisher(Ape ape)
            : base(ape)
        {
            RequireResponse(_Criterion);
        }
    }
}
