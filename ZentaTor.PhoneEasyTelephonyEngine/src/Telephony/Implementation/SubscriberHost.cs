/*
 * Keeps a per-type table of wanted subscription URLs and, while an Ape is attached, one live
 * subscriber for each, turning their notifications into BLF update events. Every change to the
 * table and lists runs as work posted to the dispatcher, so public calls check arguments on the
 * caller's thread and return before the change happens. SetApe attaches the Ape and subscribes
 * once it is Registered, and AddSubscriber and RemoveSubscriber edit the table and live list
 * together. Shutdown goes through the IAsyncInvokable side and signals InvocationTerminated when
 * the last subscriber reports Unsubscribed, after which SetApe may be called again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZentaTor.PhoneEasyTelephonyEngine.Threading;
using ZentaTor.APE.Flows.SubscriptionManagement.Client;
using ZentaTor.APE.Flows.SubscriptionManagement.Client.DialogEventPackage;
using ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage;
using System.Threading;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    internal class SubscriberHost : AsynchronousModel.IAsyncInvokable, ISubscriberVisitor, ISubscriberHostDiagnostics
    {
        /// <summary>
        /// Formats one subscriber as a line of the diagnostic snapshot: its ToString, remote
        /// extension and state.
        /// </summary>
        delegate void WriteSubscriberInfo(StringBuilder sb, ZentaTor.APE.Flows.SubscriptionManagement.Client.Subscriber s);

        /// <summary>
        /// Null until SetApe, and again once shutdown completes or the Ape reports UnRegistered;
        /// while it is non-null SetApe refuses another Ape.
        /// </summary>
        private APE.Ape _ape;
        /// <summary>
        /// Queue for all state changes; handlers and public methods post their work here rather
        /// than changing the lists directly.
        /// </summary>
        private Dispatcher _peteDispatcher;
        /// <summary>
        /// Wanted subscriptions per type, kept whether or not an Ape is attached; they outlive
        /// shutdown and are replayed by SetApe or by the Registered state change.
        /// </summary>
        private Dictionary<SubscriptionType, List<string>> _urlsByType;
        /// <summary>
        /// Live subscribers; _addNewSubscriber keeps at most one per URL and type pair.
        /// </summary>
        private List<APE.Flows.SubscriptionManagement.Client.Subscriber> _subscribers;
        /// <summary>
        /// Subscribers already asked to terminate but not yet reported Unsubscribed; they stay
        /// here until their state change arrives.
        /// </summary>
        private List<APE.Flows.SubscriptionManagement.Client.Subscriber> _cleanup;
        /// <summary>
        /// Maps a concrete subscriber class to its SubscriptionType; the constructor adds three
        /// entries, and indexing with any other class throws KeyNotFoundException.
        /// </summary>
        private Dictionary<Type, SubscriptionType> _subscriberTypeMap;
        /// <summary>
        /// True from an Invoke that found subscribers until the last one reports Unsubscribed or
        /// the Ape goes UnRegistered; while set, AddSubscriber and RemoveSubscriber only edit the
        /// wanted table.
        /// </summary>
        private bool _isShuttingDown;
        /// <summary>
        /// Backing delegate for the explicit InvocationTerminated event, so the dispatcher work
        /// below can raise it.
        /// </summary>
        private EventHandler<AsynchronousModel.AsyncInvocationResultEventArgs> _invokableEventHandler;


        /// <summary>
        /// Linear search of the live list only, so a subscriber waiting in clean-up is not found.
        /// Both the exact RemoteExtension string and the mapped type must match, so "200" as Dialog
        /// and "200" as Presence are separate entries. Returns null when nothing matches.
        /// </summary>
        private Subscriber _getSubscriber(string url, SubscriptionType type)
        {
            Subscriber result = null;
            foreach(Subscriber s in _subscribers)
                if(s.RemoteExtension == url && _subscriberTypeMap[s.GetType()] == type)
                {
                    result = s;
                    break;
                }
            return result;
        }


        private void _handleSubscriberNotify(object sender, EventArgs e)
        {
            // Posts the visit to the dispatcher; passing this host as the visitor lets the
            // subscriber call back the Visit overload for its own type.
            this._peteDispatcher.BeginInvoke(delegate()
                {
                    ((Subscriber)sender).AcceptVisitor(this);
                });
        }

        /// <summary>
        /// Used when the Ape becomes UnRegistered under live subscribers; disposes and clears both
        /// lists without waiting for Unsubscribed and signals shutdown completion only if a
        /// shutdown was under way.
        /// </summary>
        private void _disposeOfSubscribersWholesaleAndFireEvents()
        {
            foreach(Subscriber s in _subscribers)
            {
                s.Dispose();
            }

            foreach(Subscriber cs in _cleanup)
            {
                cs.Dispose();
            }
            _subscribers.Clear();
            _cleanup.Clear();

            // The true argument marks a completion caused by an UnRegistered Ape, while the normal
            // shutdown paths pass false.
            if(_invokableEventHandler != null && _isShuttingDown)
            {
                _invokableEventHandler(this, new AsynchronousModel.AsyncInvocationResultEventArgs(true));
            }
        }

        private void _handleApeStateChange(
            APE.ApeState old_ape_state,
            APE.ApeState new_ape_state,
            APE.RegistrationError registration_error,
            string error_text)
        {
            // Only UnRegistered and Registered are acted on; other states fall out of the switch.
            this._peteDispatcher.BeginInvoke(delegate()
                {
                    switch(new_ape_state)
                    {
                        case ZentaTor.APE.ApeState.UnRegistered:
                            _disposeOfSubscribersWholesaleAndFireEvents();
                            _ape.RegistrationActivity -= new ZentaTor.APE.RegistrationActivityEventHandler(_handleApeStateChange);
                            _ape = null;
                            _isShuttingDown = false;
                            // The Bug is thrown after the clean-up above, so the host is already
                            // back in its no-Ape state. It is raised on any UnRegistered, even
                            // when both lists were empty.
                            throw new Bug("Seems like Ape got un-registered before all subscribers properly terminated - may be a bug! Watch it!");

                        case ZentaTor.APE.ApeState.Registered:
                            // Rebuilds every wanted subscription; _addNewSubscriber skips ones
                            // that already exist, so a repeated Registered does not duplicate
                            // them.
                            foreach(SubscriptionType type in _urlsByType.Keys)
                                foreach(string url in _urlsByType[type])
                                    _addNewSubscriber(url, type);
                            break;
                    }
                });
        }


        private void _handleSubscriberStateChanged(object sender, EventArgs e)
        {
            // Posted to the dispatcher like the other handlers, so the list changes here are
            // queued with theirs.
            this._peteDispatcher.BeginInvoke(delegate()
                {
                    APE.Flows.SubscriptionManagement.Client.Subscriber subscriber = (APE.Flows.SubscriptionManagement.Client.Subscriber)sender;

                    // Only Unsubscribed is acted on; other transitions are ignored here.
                    if(subscriber.State == SubscriberState.Unsubscribed)
                    {
                        // Unhooking with fresh delegate instances works because delegates compare
                        // equal when their target and method match.
                        subscriber.StateChanged -= new EventHandler(this._handleSubscriberStateChanged);
                        subscriber.NotificationReceived -= new EventHandler(this._handleSubscriberNotify);
                        // The subscriber is disposed here whether or not it was in the clean-up
                        // list; one that stopped by itself leaves the live list too.
                        this._subscribers.Remove(subscriber);
                        this._cleanup.Remove(subscriber);
                        subscriber.Dispose();
                        // Completion needs both lists empty and a shutdown in progress. Example:
                        // Invoke terminates two subscribers. The first Unsubscribed leaves one in
                        // clean-up and does nothing here; the second empties it, releases the Ape
                        // and raises InvocationTerminated with false.
                        if(this._subscribers.Count == 0 && this._cleanup.Count == 0 && this._isShuttingDown)
                        {
                            this._isShuttingDown = false;
                            this._ape.RegistrationActivity -= new ZentaTor.APE.RegistrationActivityEventHandler(_handleApeStateChange);
                            this._ape = null;
                            if(_invokableEventHandler != null)
                            {
                                _invokableEventHandler(this, new AsynchronousModel.AsyncInvocationResultEventArgs(false));
                            }
                        }
                        if(this.SubscriberDisposed != null)
                        {
                            // The last-one flag in the event args is true only when both lists are
                            // now empty, and this event follows the completion signal above.
                            SubscriptionType type = this._subscriberTypeMap[subscriber.GetType()];
                            this.SubscriberDisposed(this, new SubscriberDisposedEventArgs(subscriber.RemoteExtension, type, (_cleanup.Count == 0 && _subscribers.Count == 0)));
                        }
                    }
                });
        }


        /// <summary>
        /// Does nothing when a live subscriber for this URL and type already exists. Otherwise it
        /// builds one for the Ape currently held, hooks it up and starts subscribing.
        /// </summary>
        private void _addNewSubscriber(string url, SubscriptionType type)
        {
            Subscriber subscriber = _getSubscriber(url, type);
            if(subscriber == null)
            {
                switch(type)
                {
                    // Any SubscriptionType other than these three leaves subscriber null, and the
                    // handler hookup below then throws NullReferenceException.
                    case SubscriptionType.Dialog:
                        subscriber = new DialogEventSubscriber(this._ape, url);
                        break;
                    case SubscriptionType.Presence:
                        subscriber = new APE.Flows.SubscriptionManagement.Client.PresenceEventPackage.PresenceEventSubscriber(this._ape, url);
                        break;
                    case SubscriptionType.Rls:
                        subscriber = new APE.Flows.SubscriptionManagement.Client.RlsEventPackage.RlsEventSubscriber(this._ape, url);
                        break;
                }

                // Handlers are attached before Subscribe so that events raised from it already
                // reach this host.
                subscriber.StateChanged += new EventHandler(this._handleSubscriberStateChanged);
                subscriber.NotificationReceived += new EventHandler(this._handleSubscriberNotify);
                subscriber.Subscribe();
                _subscribers.Add(subscriber);
            }
        }

        /// <summary>
        /// Moves the subscriber to the clean-up list before Terminate; it is disposed later when it
        /// reports Unsubscribed.
        /// </summary>
        private void _removeSubscriber(string url, SubscriptionType type)
        {
            // Only the live list is searched, so the URL must match the stored RemoteExtension
            // exactly; a miss throws Bug before anything changes.
            Subscriber subscriber = _getSubscriber(url, type);
            if(subscriber == null)
            {
                throw new Bug("Logic violation detected! A subscriber to uri " + url + " and for type " + type + " does not exist! Are you not translating the URI? The URI match should be exact!");
            }
            _subscribers.Remove(subscriber);
            _cleanup.Add(subscriber);
            // The move to clean-up comes first, so by the time its Unsubscribed is handled, the
            // subscriber sits only in the clean-up list.
            subscriber.Terminate();
        }


        /// <summary>
        /// Presence carries dialogs in two ways. An activity of exactly "on-the-phone", after
        /// lower-casing and trimming, yields one synthesized confirmed dialog. Any other activity
        /// is split on ';' and each piece is decoded as dialog-info. The decoder sees the
        /// lower-cased text, and pieces that decode to null are skipped.
        /// </summary>
        private DialogElement[] _extractDialogsFromPresence(APE.Flows.SubscriptionManagement.Client.PresenceEventPackage.PresenceEventSubscriber presence_subscriber)
        {
            List<DialogElement> dialogs = new List<DialogElement>();


            string person_activity = presence_subscriber.PresenceState.PersonActivity.ToLower().Trim();
            if(person_activity == "on-the-phone")
            {
                // Fixed dialog-info holding one dialog in the confirmed state, with no call id,
                // tags or remote identity.
                string dialog_info_text = "<?xml version=\"1.0\"?><dialog-info xmlns=\"urn:ietf:params:xml:ns:dialog-info\" version=\"3\" entity=\"sip:unknown@unknown.com\"><dialog><state>confirmed</state></dialog></dialog-info>";
                System.Xml.XmlDocument owner_doc = new System.Xml.XmlDocument();
                owner_doc.LoadXml(dialog_info_text);
                System.Xml.XmlElement dialog_xml = owner_doc["dialog-info"];

                DialogInfoNotifyBody dialog_info = new ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage.DialogInfoNotifyBody(dialog_xml);
                dialogs.AddRange(dialog_info.Dialogs.ToArray());
            }
            else
            {
                string[] entries = person_activity.Split(';');

                // With no ';' there is a single piece and no dialogs are returned. Example: "busy"
                // gives an empty array, while "a;b" decodes both "a" and "b".
                if(entries.Length > 1)
                {
                    foreach(string entry in entries)
                    {
                        DialogInfoNotifyBody di = APE.Flows.PublishingManagement.DialogOverPresenceEventPublisher.DecodeDialogInfo(entry);
                        if(di != null)
                        {
                            dialogs.AddRange(di.Dialogs.ToArray());
                        }
                    }
                }


            }


            return dialogs.ToArray();            
        }

        /// <summary>
        /// Returns null for a Terminated dialog, and also when building the number or the CallInfo
        /// throws, after logging; callers drop the nulls.
        /// </summary>
        private ICallInfo _extractCallInfoFromDialogElement(DialogElement element)
        {
            ICallInfo result = null;
            if(element.State.Value != ZentaTor.APE.Flows.SipDialogState.Terminated)
            {
                // Every state other than Early and Terminated counts as Active.
                PeteBlfCallState call_state = PeteBlfCallState.Active;
                if(element.State.Value == ZentaTor.APE.Flows.SipDialogState.Early)
                    call_state = PeteBlfCallState.EarlyAlerting;

                // The third CallInfo argument joins the call id and tags. Example: CallId "abc",
                // RemoteTag "r" and LocalTag "l" give "abc;to-tag=r;from-tag=l".
                try
                {
                    // Stays empty when the dialog has no remote identity.
                    string remote_number = "";
                    if(element.RemoteIdentity != null)
                    {
                        remote_number = APE.Misc.SipUriConverter.SIPContactToNumber(element.RemoteIdentity.Identity);
                    }

                    // The CallId is the Replaces value of a pickup INVITE, which goes to the remote
                    // party: RFC 3891 wants the recipient's own tag as to-tag.
                    result = new CallInfo(call_state, remote_number, element.CallId + ";to-tag=" + element.RemoteTag + ";from-tag=" + element.LocalTag);
                }
                catch(Exception e)
                {
                    // Logged as an error in the Context category; result stays null, so this
                    // dialog is dropped.
                    LogUtils.ApplicationLog<PeteLogCategories>.WriteEntry(e.ToString(), LogUtils.LogDetailLevel.Level1, PeteLogCategories.Context, 0, System.Diagnostics.EventLogEntryType.Error);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps each dialog in order and keeps only non-null results, so terminated or failing
        /// dialogs vanish, and input without live dialogs gives an empty list.
        /// </summary>
        private IEnumerable<ICallInfo> _extractCallsFromDialogElementSequence(IEnumerable<DialogElement> dialogs)
        {
            List<ICallInfo> result = new List<ICallInfo>();

            ICallInfo info;
            foreach(DialogElement element in dialogs)
            {
                info = _extractCallInfoFromDialogElement(element);
                if(info != null)
                {
                    result.Add(info);
                }
            }

            return result;
        }



        #region - ISubscriberVisitor Members -

        /// <summary>
        /// Nothing is built unless HandleBlfUpdate has a listener. An Unsubscribed subscriber
        /// reports Offline; otherwise the BLF carries its live dialogs as calls, possibly none.
        /// </summary>
        void ISubscriberVisitor.Visit(DialogEventSubscriber dialog_subscriber)
        {
            if(this.HandleBlfUpdate!= null)
            {
                IPeteBlf info;
                if(dialog_subscriber.State != SubscriberState.Unsubscribed)
                {
                    DialogElement[] dialogs = dialog_subscriber.Dialogs;
                    IEnumerable<ICallInfo> calls = this._extractCallsFromDialogElementSequence(dialogs);

                    info = new PeteBlf(calls, dialog_subscriber.RemoteExtension);
                }
                else
                {
                    info = new PeteBlf(PeteBlfSummary.Offline, dialog_subscriber.RemoteExtension);
                }

                this.HandleBlfUpdate(this, new PeteBlfEventArgs(info));  
            }
        }

        /// <summary>
        /// Calls extracted from the presence document take precedence; the summary is used only
        /// when none were found. The summary is Busy for an open tuple whose lower-cased, untrimmed
        /// activity is "on-the-phone", Idle for any other open tuple, and Offline for every other
        /// basic status. Example: open with activity "away" and no dialogs gives Idle.
        /// </summary>
        void ISubscriberVisitor.Visit(APE.Flows.SubscriptionManagement.Client.PresenceEventPackage.PresenceEventSubscriber presence_subscriber)
        {
            if(this.HandleBlfUpdate != null)
            {
                IPeteBlf info;
                if(presence_subscriber.State != SubscriberState.Unsubscribed)
                {
                    DialogElement[] dialogs = this._extractDialogsFromPresence(presence_subscriber);
                    List<ICallInfo> calls = new List<ICallInfo>(this._extractCallsFromDialogElementSequence(dialogs));

                    PeteBlfSummary summary;
                    if(presence_subscriber.PresenceState.TupleStatus == APE.Flows.Presence.PresenceBasicStatus.open)
                    {
                        summary = PeteBlfSummary.Idle;
                        string person_activity = presence_subscriber.PresenceState.PersonActivity.ToLower();

                        if(person_activity == "on-the-phone")
                        {
                            summary = PeteBlfSummary.Busy;
                        }
                    }
                    else
                    {
                        summary = PeteBlfSummary.Offline;
                    }

                    if(calls.Count > 0)
                        info = new PeteBlf(calls, presence_subscriber.RemoteExtension);
                    else
                        info = new PeteBlf(summary, presence_subscriber.RemoteExtension);
                }
                else
                {
                    info = new PeteBlf(PeteBlfSummary.Offline, presence_subscriber.RemoteExtension);
                }

                this.HandleBlfUpdate(this, new PeteBlfEventArgs(info));
            }
        }

        /// <summary>
        /// Raises one update per resource in the table, keyed by the number converted from the
        /// resource URI, with that resource's dialogs as calls. A resource without dialog info gets
        /// an empty call list. Example: three resources give three HandleBlfUpdate events in one
        /// visit. An Unsubscribed RLS subscriber raises nothing.
        /// </summary>
        void ISubscriberVisitor.Visit(APE.Flows.SubscriptionManagement.Client.RlsEventPackage.RlsEventSubscriber rls_subscriber)
        {
            if(this.HandleBlfUpdate != null)
            {
                if(rls_subscriber.State != SubscriberState.Unsubscribed)
                {
                    IDictionary<string, APE.Flows.SubscriptionManagement.Client.RlsEventPackage.RlmiResource> items = rls_subscriber.ResourceTable();
                    foreach(string key in items.Keys)
                    {
                        APE.Flows.SubscriptionManagement.Client.RlsEventPackage.RlmiResource resource = items[key];

                        List<ICallInfo> calls = new List<ICallInfo>();
                        if(resource.DialogInfo != null)
                        {
                            calls.AddRange(this._extractCallsFromDialogElementSequence(resource.DialogInfo.Dialogs));
                        }

                        IPeteBlf info;
                        if(rls_subscriber.State != SubscriberState.Unsubscribed)
                        {
                            info = new PeteBlf(calls, APE.Misc.SipUriConverter.SIPContactToNumber(resource.Uri));
                        }
                        else
                        {
                            info = new PeteBlf(PeteBlfSummary.Offline, APE.Misc.SipUriConverter.SIPContactToNumber(resource.Uri));
                        }

                        this.HandleBlfUpdate(this, new PeteBlfEventArgs(info));
                    }
                }
            }
        }

        #endregion	


        #region - IAsyncInvokable Members -

        string AsynchronousModel.IAsyncInvokable.Name { get { return "SubscriberHost - Shutdown Invokable"; } }

        /// <summary>
        /// Starts shutdown: every live subscriber moves to the clean-up list and is terminated, and
        /// completion is signalled once the last one reports Unsubscribed. With nothing alive it
        /// completes at once and releases the Ape.
        /// </summary>
        void AsynchronousModel.IAsyncInvokable.Invoke()
        {
            this._peteDispatcher.BeginInvoke(delegate()
                {
                    // Entries already in clean-up from earlier RemoveSubscriber calls stay there
                    // and are terminated again along with the live ones.
                    _cleanup.AddRange(_subscribers);
                    _subscribers.Clear();

                    // Example: two live subscribers and one pending removal give three clean-up
                    // entries, and completion waits for the third Unsubscribed.
                    if(_cleanup.Count > 0)
                    {
                        this._isShuttingDown = true;
                        foreach(Subscriber subscriber in _cleanup.ToArray()) //< To-Array creates a copy - we rely on this in order to remove objects during iteration.
                        {
                            subscriber.Terminate();
                        }
                    }
                    else
                    {
                        _isShuttingDown = false;
                        // _ape can be null here when Invoke runs before SetApe or after an earlier
                        // shutdown released it.
                        if(_ape != null)
                            _ape.RegistrationActivity -= new ZentaTor.APE.RegistrationActivityEventHandler(this._handleApeStateChange);
                        _ape = null;
                        if(_invokableEventHandler != null)
                        {
                            _invokableEventHandler(this, new AsynchronousModel.AsyncInvocationResultEventArgs(false));
                        }
                    }
                });
        }

        event EventHandler<AsynchronousModel.AsyncInvocationResultEventArgs> AsynchronousModel.IAsyncInvokable.InvocationTerminated
        {
            // Add and remove go straight to the private delegate, which the dispatcher work above
            // invokes.
            add
            {
                this._invokableEventHandler += value;
            }
            remove
            {
                this._invokableEventHandler -= value;
            }
        }

        #endregion

        #region - IDiagnostics Members -

        /// <summary>
        /// Copies both lists on the dispatcher and formats the copies on the calling thread. The
        /// wait is bounded by GetStateSnapshotWait and its result is not checked. If the dispatcher
        /// has not run the copy by then, the text shows whatever the copies hold at that moment,
        /// possibly nothing.
        /// </summary>
        string ISubscriberHostDiagnostics.GetStateSnapshotAsText()
        {
            StringBuilder sb = new StringBuilder("\nSubscriptions\n");
            List<Subscriber> alive_subscribers = new List<Subscriber>();
            List<Subscriber> cleanup_list = new List<Subscriber>();

            AutoResetEvent sync_event = new AutoResetEvent(false);

            WriteSubscriberInfo w = delegate(StringBuilder sb0, Subscriber s)
            {
                sb0.Append(s.ToString());
                sb0.Append(" ");
                sb0.Append(s.RemoteExtension);
                sb0.Append(" ");
                sb0.Append(s.State.ToString());
                sb0.AppendLine();
            };

            this._peteDispatcher.BeginInvoke(delegate()
            {
                alive_subscribers.AddRange(this._subscribers);
                cleanup_list.AddRange(this._cleanup);
                sync_event.Set();
            });

            sync_event.WaitOne(PeteTimeouts.GetStateSnapshotWait);

            sb.AppendLine("Alive subscribers:");

            foreach(Subscriber s in alive_subscribers)
            {
                w(sb, s);
            }
   
            sb.AppendLine("Clean-up list:");
            foreach(Subscriber cs in cleanup_list)
            {
                w(sb, cs);
            }

            return sb.ToString();
        }

        #endregion	


        #region - ISubscriberHost Members -

        /// <summary>
        /// This and ShutdownInvokable both return this same object through a narrower interface.
        /// </summary>
        public ISubscriberHostDiagnostics Diagnostics
        {
            get 
            {
                return this;
            }
        }

        public AsynchronousModel.IAsyncInvokable ShutdownInvokable
        {
            get 
            {
                return this;
            }
        }

        /// <summary>
        /// The null and empty checks run at once on the caller's thread; the rest is posted. A URL
        /// already listed for the type throws Bug inside the posted work. The URL is recorded even
        /// with no Ape or during shutdown, so it is replayed later. A live subscriber is made now
        /// only when an Ape is set, whatever its registration state.
        /// </summary>
        public void AddSubscriber(string url, SubscriptionType subscription_type)
        {
            if(url == null)
                throw new ArgumentNullException("url == null!");

            if(url == string.Empty)
                throw new ArgumentException("url == String.Empty!");

            this._peteDispatcher.BeginInvoke(delegate()
                {
                    List<string> urls;
                    if(!this._urlsByType.TryGetValue(subscription_type, out urls))
                    {
                        urls = new List<string>();
                        _urlsByType.Add(subscription_type, urls);
                    }

                    if(urls.Contains(url))
                    {
                        throw new Bug("The URL " + url + " is already subscribed to for type " + subscription_type + "!");
                    }

                    urls.Add(url);

                    if(this._ape != null && !this._isShuttingDown)
                    {
                        this._addNewSubscriber(url, subscription_type);
                    }
                });
        }

        /// <summary>
        /// The argument checks are immediate; the posted work throws Bug when the type or URL was
        /// never added. During shutdown only the wanted table changes, since the subscriber is
        /// already being terminated. Otherwise a live subscriber must exist: with no Ape set the
        /// live list is empty, so _removeSubscriber throws Bug after the URL has already been
        /// dropped.
        /// </summary>
        public void RemoveSubscriber(string url, SubscriptionType subscription_type)
        {
            if(url == null)
                throw new ArgumentNullException("url == null!");

            if(url == string.Empty)
                throw new ArgumentException("url == String.Empty!");

            this._peteDispatcher.BeginInvoke(delegate()
                {
                    List<string> urls;
                    if(_urlsByType.TryGetValue(subscription_type, out urls))
                    {
                        if(!urls.Contains(url))
                        {
                            throw new Bug("NO URL: The URL " + url + " is not in the list of subscribers for type " + subscription_type + "!");
                        }
                        else
                        {
                            urls.Remove(url);
                            if(!_isShuttingDown)
                                _removeSubscriber(url, subscription_type);
                        }
                    }
                    else
                    {
                        throw new Bug("NO TYPE: The URL " + url + " is not in the list of subscribers for type " + subscription_type + "!");
                    }
                });
        }

        /// <summary>
        /// The posted work throws Bug while an Ape is still held, which lasts until shutdown
        /// completes or the Ape goes UnRegistered. The new Ape is hooked before the
        /// subscriber-count check. Subscribers for every wanted URL are created at once if the Ape
        /// is already Registered; otherwise the Registered state change creates them later.
        /// </summary>
        public void SetApe(APE.Ape ape)
        {
            if(ape == null)
                throw new ArgumentNullException("ape == null!");

            this._peteDispatcher.BeginInvoke(delegate()
                {
                    if(this._ape != null)
                    {
                        if(_isShuttingDown)
                            throw new Bug("Cannot set APE while the host is being shutdown.");

                        throw new Bug("APE is already set and the host must be shutdown before it can be set again!");
                    }

                    this._ape = ape;
                    this._ape.RegistrationActivity += new ZentaTor.APE.RegistrationActivityEventHandler(this._handleApeStateChange);
                    if(_subscribers.Count > 0)
                    {
                        throw new Bug("There must be a bug! There must be no subscribers at this point but the list contains " + _subscribers.Count + " subscribers! Fix me!");
                    }

                    if(this._ape.State == APE.ApeState.Registered)
                    {
                        foreach(SubscriptionType type in _urlsByType.Keys)
                            foreach(string url in _urlsByType[type])
                                _addNewSubscriber(url, type);
                    }
                });



        }

        /// <summary>
        /// Counts live subscribers only, not those in clean-up, and reads the list directly instead
        /// of through the dispatcher.
        /// </summary>
        public int SubscriberCount
        {
            get
            {
                return _subscribers.Count;
            }
        }

        /// <summary>
        /// Raised from dispatcher work once for each subscriber that reports Unsubscribed.
        /// </summary>
        public event EventHandler<SubscriberDisposedEventArgs> SubscriberDisposed;

        /// <summary>
        /// Raised from the Visit methods on the dispatcher; an RLS visit can raise it several
        /// times.
        /// </summary>
        public event EventHandler<PeteBlfEventArgs> HandleBlfUpdate;

        #endregion
            
        /// <summary>
        /// Every concrete class built in _addNewSubscriber needs an entry in the type map, since
        /// lookups by GetType() throw for missing ones.
        /// </summary>
        public SubscriberHost(Dispatcher pete_dispatcher)
        {
            if(pete_dispatcher == null)
                throw new ArgumentNullException("pete_dispatcher == null!");

            this._peteDispatcher = pete_dispatcher;
            this._urlsByType = new Dictionary<ZentaTor.PhoneEasyTelephonyEngine.Telephony.SubscriptionType, List<string>>();
            this._subscribers = new List<Subscriber>();
            this._cleanup = new List<Subscriber>();

            this._subscriberTypeMap = new Dictionary<Type,SubscriptionType>();
            this._subscriberTypeMap.Add(typeof(DialogEventSubscriber), PhoneEasyTelephonyEngine.Telephony.SubscriptionType.Dialog);
            this._subscriberTypeMap.Add(typeof(APE.Flows.SubscriptionManagement.Client.RlsEventPackage.RlsEventSubscriber), PhoneEasyTelephonyEngine.Telephony.SubscriptionType.Rls);
            this._subscriberTypeMap.Add(typeof(APE.Flows.SubscriptionManagement.Client.PresenceEventPackage.PresenceEventSubscriber), PhoneEasyTelephonyEngine.Telephony.SubscriptionType.Presence);
        }
    }
}
