/*
 * Keeps a message-summary (message-waiting) subscription for the user and reports voicemail counts
 * through Ape.FireVoiceMailEvent. Subscribe and Unsubscribe queue _Subscribe on the dispatcher's
 * sender queue and wait for it. Depending on the profile's VoicemailSubscriptionMode, _Subscribe
 * registers the flow as a criterion for unsolicited NOTIFYs and sends the SUBSCRIBE; after a 2xx
 * it schedules a one-shot renewal on the periodic timer. _State and the current _Dialog are shared
 * between these calls, and _ReplaceDialog swaps in a fresh dialog after a failure or an
 * unsubscribe. Every incoming message-summary NOTIFY is parsed, and every incoming request is
 * answered with 200 OK.
 */
using System;
using Independentsoft.Sip;
using Independentsoft.Sip.Methods;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.CallManagement;

namespace ZentaTor.APE.Flows.VoiceMail
{
    public class VoiceMailSubscriber : Flow, ISipMessageSelectionCriterion
    {
        public const int ExpiresSeconds = 3600;
        /// <summary>
        /// Default renewal delay of 1800 s, used when the 2xx carries no usable Expires header.
        /// </summary>
        public const int RenewAfterSeconds = ExpiresSeconds / 2;
        private enum SubscriberState { Unsubscribed, Subscribed }
        private SubscriberState _State = SubscriberState.Unsubscribed;

        private SipDialog _Dialog = new SipDialog();
        /// <summary>
        /// True until a SUBSCRIBE has been sent on the current _Dialog; _Subscribe uses it to tell
        /// a lost subscription from a first attempt.
        /// </summary>
        private bool _DialogIsNew = true;

        private Subscribe _ConstructSubscribe(int expires)
        {
            Subscribe subscribe = new Subscribe();

            // With no MWIExtension, the user subscribes to its own address; otherwise the request
            // URI and To name the extension while From stays the user.
            if (String.IsNullOrEmpty(this.Ape.MWIExtension))
            {
                subscribe.Uri = "sip:" + this.Ape.UserName + "@" + this.Ape.UnresolvedDomain;
                subscribe.From = new ContactInfo("sip:" + this.Ape.UserName + "@" + this.Ape.UnresolvedDomain);
                subscribe.To = new ContactInfo("sip:" + this.Ape.UserName + "@" + this.Ape.UnresolvedDomain);
            }
            else
            {
                subscribe.Uri = "sip:" + this.Ape.MWIExtension + "@" + this.Ape.UnresolvedDomain;
                subscribe.From = new ContactInfo("sip:" + this.Ape.UserName + "@" + this.Ape.UnresolvedDomain);
                subscribe.To = new ContactInfo("sip:" + this.Ape.MWIExtension + "@" + this.Ape.UnresolvedDomain);
            }
            
            subscribe.Expires = expires;
            subscribe.Event = "message-summary";
            subscribe.Contact = this.Ape.TransactionLayer.CreateLocalContact();

            return subscribe;
        }

        private MethodInvocationResult _200Ok(ICallbackCapsuleArgs args)
        {
            RequestArgs requestArgs = args as RequestArgs;
            this.Ape.TransactionLayer.SendResponse200_OK(requestArgs.Request);
            return new MethodInvocationResult();
        }

        private void _ReplaceDialog()
        {
            // The old dialog stops being matched and the new one is registered, so messages for an
            // abandoned subscription no longer reach this flow.
            WithdrawRequest(_Dialog);
            WithdrawResponse(_Dialog);

            _Dialog = new SipDialog();
            _DialogIsNew = true;

            RequireRequest(_Dialog);
            RequireResponse(_Dialog);
        }

        private MethodInvocationResult _Subscribe(ICallbackCapsuleArgs args)
        {
            //Accept unsolicited NOTIFY
            if ((this.Ape.Profile.VoicemailSubscriptionMode & VoicemailSubscriptionMode.AcceptUnsolicitedNotify) != 0)
            {
                // Registering the flow itself lets IsMet decide which out-of-dialog NOTIFYs are
                // accepted.
                RequireRequest(this);
            }

            //Subscribe for MWI, if allowed
            if ((this.Ape.Profile.VoicemailSubscriptionMode & VoicemailSubscriptionMode.Subscription) != 0)
            {
                SubscribeCallbackArgs subscribeArgs = args as SubscribeCallbackArgs;

                Subscribe subscribe = _ConstructSubscribe(subscribeArgs.Expires);

                // for possible de-subscription
                subscribeArgs.Dialog.SetRequest(subscribe, SipCallDirection.Outgoing);

                // True when a SUBSCRIBE has already been sent on
                // _Dialog, so the 481 branch below only re-subscribes after an established
                // subscription was lost.
                bool subscribeAlreadySent = !_DialogIsNew;
                // Only args carrying the current _Dialog mark it as used; a timer renewal or
                // unsubscribe holding an older dialog leaves the new dialog's flag alone.
                if (subscribeArgs.Dialog.Equals(_Dialog))
                {
                    _DialogIsNew = false;
                }

                Response response = this.Ape.TransactionLayer.SendRequest(subscribe, subscribeArgs.Dialog.RouteSet).WaitForFinalTaskResponse();
                if (response == null)
                {
                    // A missing final response becomes a TimeoutException, leaving _State
                    // unchanged.
                    throw new Independentsoft.Sip.TimeoutException();
                }
                
                // for possible de-subscription
                subscribeArgs.Dialog.ToTag = response.To.Tag;

                // Any status of 400 or more ends the subscription and swaps in a fresh dialog so
                // the next attempt starts over; codes from 300 to 399 change nothing here.
                if (response.StatusCode >= 400)
                {
                    _State = SubscriberState.Unsubscribed;
                    _ReplaceDialog();

                    if (response.StatusCode == 405 || response.StatusCode == 404)
                    {
                        //Do nothing
                    }
                    else if (response.StatusCode == 481)
                    {
                        if (subscribeAlreadySent && subscribeArgs.Expires != 0)
                        {
                            // Subscribe(0) queues a new 3600-second SUBSCRIBE on the fresh dialog
                            // without waiting; 0 is the timeout, not Expires.
                            Subscribe(0);
                        }
                    }
                }
                else if (response.StatusCode >= 200 && response.StatusCode <= 299)
                {
                    if (subscribeArgs.Expires == 0)
                    {
                        _State = SubscriberState.Unsubscribed;
                    }
                    else
                    {
                        _State = SubscriberState.Subscribed;

                        int renewAfter = VoiceMailSubscriber.RenewAfterSeconds;

                        // try to use suggested resubscription period
                        int suggestedExpires;
                        // For example, Expires 600 gives renewal after 540 s, and Expires 45
                        // after 22 s.
                        if (!String.IsNullOrEmpty(response.Header[StandardHeader.Expires]) &&
                            Int32.TryParse(response.Header[StandardHeader.Expires], out suggestedExpires) &&
                            suggestedExpires > 0)
                        {
                            // 60 seconds before expiration, or half way through a grant of two minutes or less
                            renewAfter = suggestedExpires > 120 ? suggestedExpires - 60 : Math.Max(1, suggestedExpires / 2);
                        }

                        // The renewal reuses this dialog and always asks for ExpiresSeconds;
                        // because the capsule is identified by this flow, Unsubscribe and Dispose
                        // can cancel it.
                        OneShotTimerCapsule capsule = new OneShotTimerCapsule(_Subscribe, new SubscribeCallbackArgs(VoiceMailSubscriber.ExpiresSeconds, subscribeArgs.Dialog), null, this);
                        this.Ape.PeriodicCallsTimer.RegisterCapsule(capsule, new MultipleCounterTimerCounter(new TimeSpan(0, 0, renewAfter)));
                    }
                }

            }
            return new MethodInvocationResult();
        }

        bool ISipMessageSelectionCriterion.IsMet(Request request)
        {
            // Accepts only out-of-dialog NOTIFYs (no To tag) with event message-summary and
            // content type application/simple-message-summary, both compared ignoring case.
            if (request.Method == SipMethod.Notify && String.IsNullOrEmpty(request.To.Tag))
            {
                String contentType = request.Header[StandardHeader.ContentType];
                String eventid = request.Header[StandardHeader.Event];

                if (String.Equals(eventid, "message-summary", StringComparison.OrdinalIgnoreCase) && String.Equals(contentType, "application/simple-message-summary", StringComparison.OrdinalIgnoreCase))
                {
                    if (String.IsNullOrEmpty(request.To.Address) == false && String.IsNullOrEmpty(request.From.Address) == false)
                    {
                        string userAtDomain = this.Ape.UserName + "@" + this.Ape.UnresolvedDomain;
                        userAtDomain = userAtDomain.ToLowerInvariant();

                        // Matches when To and From both contain user@domain. Otherwise, a From of
                        // sip:mwi@D matches if To contains sip:U@D, where U is the user name.
                        if (request.To.Address.ToLowerInvariant().Contains(userAtDomain) && request.From.Address.ToLowerInvariant().Contains(userAtDomain))
                        {
                            return true;
                        }
                        else if(request.From.Address.ToLowerInvariant().Contains("sip:mwi@"))
                        {
                            string replace = request.From.Address.Replace("sip:mwi@", "sip:" + this.Ape.UserName + "@");

                            replace = replace.ToLowerInvariant();
                            if (request.To.Address.ToLowerInvariant().Contains(replace))
                            {
                                return true;
                            }                            
                        }
                    }                    
                }
            }
            return false;
        }

        bool ISipMessageSelectionCriterion.IsMet(Response response)
        {
            // This criterion never claims responses.
            return false;
        }

        protected override void OnRequest(Request request)
        {
            String eventid = request.Header[StandardHeader.Event];
            if (request.Method == SipMethod.Notify && String.IsNullOrEmpty(eventid) == false && eventid.ToLower() == "message-summary")
            {
                String body = request.Body;
                if (String.IsNullOrEmpty(body) == false)
                {
                    // The first line must mention messages-waiting; later lines look like
                    // Voice-Message: 2/8 (0/2). For that line, the text after the colon is trimmed
                    // to 2/8 (0/2) and split on spaces, and 2/8 then gives newCount 2 and
                    // savedCount 8.
                    String[] lines = body.Split(new String[]{"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length > 0 && lines[0].ToLower().Contains("messages-waiting"))
                    {
                        // awaiting is true when the first line contains yes anywhere, compared in
                        // lower case.
                        bool awaiting = lines[0].ToLower().Contains("yes");
                        bool found = false;
                        foreach (String line in lines)
                        {
                            if (line.ToString().ToLower().Contains("voice-message"))
                            {
                                String[] argument = line.Split(new String[]{":"}, StringSplitOptions.RemoveEmptyEntries);
                                if (argument.Length < 2)
                                {
                                    continue;
                                }
                                found = true;
                                String no_tabs = argument[1].Trim();
                                int urgentUnreadCount = 0;
                                int urgentOldCount = 0;
                                argument = no_tabs.Split(new String[]{" "},StringSplitOptions.RemoveEmptyEntries);
                                if (argument.Length > 1)
                                {
                                    // For the parenthesised pair "(0/2)" this gives urgentUnreadCount 0
                                    // and urgentOldCount 2. Counts that are missing or fail to parse
                                    // stay 0.
                                    String[] urgent_counts = argument[1].Split(new String[]{"/"},StringSplitOptions.RemoveEmptyEntries);
                                    if (urgent_counts.Length > 1)
                                    {
                                        urgent_counts[0] = urgent_counts[0].TrimStart("(".ToCharArray());
                                        urgent_counts[1] = urgent_counts[1].TrimEnd(")".ToCharArray());
                                        Int32.TryParse(urgent_counts[0], out urgentUnreadCount);
                                        Int32.TryParse(urgent_counts[1], out urgentOldCount);
                                    }
                                }
                                argument = argument.Length > 0 ? argument[0].Split(new String[]{"/"}, StringSplitOptions.RemoveEmptyEntries) : new String[0];

                                int newCount = 0;
                                if (argument.Length > 0)
                                {
                                    Int32.TryParse(argument[0], out newCount);
                                }
                                int savedCount = 0;
                                if (argument.Length > 1)
                                {
                                    Int32.TryParse(argument[1], out savedCount);
                                }
                                // One event is fired per voice-message line, so a body with
                                // several such lines fires several events.
                                this.Ape.FireVoiceMailEvent(awaiting, newCount, savedCount, urgentUnreadCount, urgentOldCount);
                            }

                        }
                        if (found == false)
                        {
                            // A messages-waiting body with no voice-message line that has a
                            // colon-separated value reports -1 for every count.
                            this.Ape.FireVoiceMailEvent(awaiting, -1, -1, -1, -1);
                        }
                    }
                    else
                    {
                        // A body whose first line does not mention messages-waiting, or an empty
                        // body, reports no messages and zero counts.
                        this.Ape.FireVoiceMailEvent(false, 0, 0, 0, 0);
                    }
                }
                else
                    this.Ape.FireVoiceMailEvent(false, 0, 0, 0, 0);
            }

            //Confirm NOTIFY
            {
                // Every request reaching OnRequest is confirmed, whether it is message-summary or
                // not.
                CallbackCapsule capsule = new CallbackCapsule(_200Ok, new RequestArgs(request), null);
                this.Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }
        }

        public bool Subscribe(int timeout_ms)
        {
            // Always asks for ExpiresSeconds on the current dialog.
            CallbackCapsule capsule = new CallbackCapsule(_Subscribe, new SubscribeCallbackArgs(VoiceMailSubscriber.ExpiresSeconds, _Dialog), null);
            this.Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);

            capsule.CallCompletedEvent.WaitOne(timeout_ms, false);
            // The wait result is ignored; success is whatever _State holds when the wait ends, so
            // a timeout before the 2xx returns false.
            return _State == SubscriberState.Subscribed;
        }

        public void Unsubscribe(int timeout_ms)
        {
            if (_State != SubscriberState.Unsubscribed)
            {
                // The renewal timer is cancelled first so it cannot resubscribe after the
                // un-SUBSCRIBE.
                this.Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier(this);

                CallbackCapsule capsule = new CallbackCapsule(_Subscribe, new SubscribeCallbackArgs(0, _Dialog), null);
                this.Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);

                // State and dialog are reset at once, before the queued capsule runs. The
                // capsule's args still hold the old dialog, so the un-SUBSCRIBE is sent on it and
                // its outcome cannot mark the new dialog as used.
                _State = SubscriberState.Unsubscribed;
                _ReplaceDialog();

                capsule.CallCompletedEvent.WaitOne(timeout_ms, false);
            }
        }

        public override void Dispose()
        {
            // Cancels the renewal, then withdraws both the dialog criterion and the flow's own
            // criterion before base disposal.
            this.Ape.PeriodicCallsTimer.UnregisterCapsuleByIdentifier(this);

            WithdrawRequest(_Dialog);
            WithdrawResponse(_Dialog);
            WithdrawRequest(this);
            WithdrawResponse(this);

            base.Dispose();
        }

        public VoiceMailSubscriber(Ape ape)
            : base(ape)
        {
            // The first dialog is registered at construction, so responses and NOTIFYs on it reach
            // the flow from the first SUBSCRIBE onward.
            RequireRequest(_Dialog);
            RequireResponse(_Dialog);
        }
    }
}
