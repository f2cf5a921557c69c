/*
 * Specialises Subscriber for the "dialog" event package and caches the remote party's dialogs.
 * GenerateSubscribeRequests stamps the dialog Accept and Event headers on every SUBSCRIBE that the
 * base class builds. OnNotify discards the cached list and rebuilds it from the dialog-info XML
 * body of each NOTIFY, and OnStateChanged empties it on any subscriber state change. Every read
 * and write of the list locks on the list itself, so Dialogs can hand out a consistent array copy
 * while a NOTIFY is being applied, and ToString formats that copy.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using Independentsoft.Sip.Methods;

using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage;
using ZentaTor.APE.Exception;


namespace ZentaTor.APE.Flows.SubscriptionManagement.Client.DialogEventPackage
{
    /// <summary>
    /// Extended Subscriber for Client-side "dialog" event package.
    /// </summary>
    public class DialogEventSubscriber : Subscriber
    {
        /// <summary>
        /// A collection of dialogs of the remote party.
        /// </summary>
        private List<DialogElement> _Dialogs = new List<DialogElement>();


        /// <summary>
        /// Converts Identity information from Dialog Information document into a readable name.
        /// </summary>
        /// <param name="identity"></param>
        /// <returns></returns>
        private String _GetExtFromIdentity(DialogIdentityBaseElement identity)
        {
            // A missing identity falls back to the same "Unknown" text as an identity with no
            // usable fields.
            if (identity == null) return "Unknown";

            String display_name = identity.DisplayName;
            String number = String.Empty;

            // Identity is preferred; Target is used only when Identity is null or empty, and
            // Target may itself be empty.
            if (!String.IsNullOrEmpty(identity.Identity))
            {
                number = identity.Identity;
            }
            else
            {
                number = identity.Target;
            }

            // Example: DisplayName "Desk" with an empty Identity and a Target of "sip:100@host"
            // gives "Desk (sip:100@host)"; with no DisplayName the result is just "sip:100@host".
            if (String.IsNullOrEmpty(display_name) && String.IsNullOrEmpty(number)) return "Unknown";
            if (String.IsNullOrEmpty(display_name)) return number;
            if (String.IsNullOrEmpty(number)) return display_name;

            return display_name + " (" + number + ")";
        }


        #region Subscriber Overrides
        /// <summary>
        /// Emptying the cache on every state change keeps dialogs from an earlier subscription from
        /// showing; after re-subscribing, the list stays empty until the next NOTIFY arrives.
        /// </summary>
        protected override void OnStateChanged(SubscriberState oldState, SubscriberState newState)
        {
            base.OnStateChanged(oldState, newState);

            lock (_Dialogs)
            {
                _Dialogs.Clear();
            }
        }


        protected override void OnNotify(Independentsoft.Sip.Request notify)
        {
            // Each NOTIFY replaces the whole list, so a NOTIFY with an empty body (ContentLength
            // 0) or a failed parse leaves it empty.
            lock (_Dialogs) _Dialogs.Clear();
            if (notify.ContentLength > 0)
            {
                try
                {
                    // parse the body to Xml document
                    XmlDocument xml_body = new XmlDocument();
                    // A null resolver stops LoadXml from fetching external resources such as DTDs
                    // that the body refers to.
                    xml_body.XmlResolver = null;
                    XmlElement dialog_info;
                    try
                    {
                        xml_body.LoadXml(notify.Body);
                        dialog_info = xml_body["dialog-info"];
                        // A missing "dialog-info" root counts as a parse failure; the catch below
                        // rewraps it, like any load error, in an ApeException that carries the
                        // NOTIFY text.
                        if (dialog_info == null) throw new ApeException(notify.ToString(), new NullReferenceException());
                    }
                    catch (System.Exception e)
                    {
                        throw new ApeException(notify.ToString(), e);
                    }

                    // parse Dialog Notification information
                    DialogInfoNotifyBody notify_body = new DialogInfoNotifyBody(dialog_info);

                    // finally get list of dialogs
                    lock (_Dialogs) _Dialogs.AddRange(notify_body.Dialogs.ToArray());
                }
                catch (ApeException e)
                {
                    // Parse failures are logged at Extended detail and not rethrown, so a
                    // malformed NOTIFY only leaves the dialog list empty.
                    LogUtils.ApplicationLog<ApeLogCategories>.WriteEntry(e.ToString(), LogUtils.LogDetailLevel.Extended, ApeLogCategories.SipTransactionLayer, 0, System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }


        /// <summary>
        /// The base class builds the requests; this override only adds the dialog-package Accept
        /// and Event values to each one before returning them.
        /// </summary>
        protected override Independentsoft.Sip.Methods.Subscribe[] GenerateSubscribeRequests()
        {
            Subscribe[] subscribes = base.GenerateSubscribeRequests();
            foreach (Subscribe subscribe in subscribes)
            {
                subscribe.Accept = "application/dialog-info+xml";
                subscribe.Event = "dialog";
            }
            return subscribes;
        }
        #endregion


        #region Properties
        /// <summary>
        /// Gets a snapshot of remote party's dialogs.
        /// </summary>
        public DialogElement[] Dialogs
        {
            // Copying under the lock lets callers iterate the result while another thread clears
            // or refills the list.
            get
            {
                DialogElement[] snapshot;
                lock (_Dialogs)
                {
                    snapshot = _Dialogs.ToArray();
                }
                return snapshot;
            }
        }
        #endregion


        #region Visitor pattern
        /// <summary>
        /// Double dispatch: the visitor receives this object typed as DialogEventSubscriber, so its
        /// overload for this class is the one that runs.
        /// </summary>
        public override void AcceptVisitor(ISubscriberVisitor subscriber_visitor)
        {
            subscriber_visitor.Visit(this);
        }
        #endregion


        public override string ToString()
        {
            String snapshot = String.Empty;
            DialogElement[] ds;

            // A state other than the three handled cases yields an empty string.
            switch (State)
            {
                case SubscriberState.Unsubscribed:
                    snapshot = "Unsubscribed. " + LastError;
                    break;
                case SubscriberState.Subscribed:
                    snapshot = "Subscribed.";
                    ds = Dialogs;
                    foreach (DialogElement d in ds)
                    {
                        // Each cached dialog adds one line giving its local and remote parties,
                        // formatted by _GetExtFromIdentity, followed by its state value.
                        snapshot += "\nDialog: " + _GetExtFromIdentity(d.LocalIdentity) + " to " + _GetExtFromIdentity(d.RemoteIdentity) + ", " + d.State.Value;
                    }
                    break;
                case SubscriberState.TrySubscribing:
                    snapshot = "Attempting to subscribe. Last error: " + LastError;
                    break;
            }

            return snapshot;
        }


        #region ctors
        /// <summary>
        /// Default Ctor.
        /// </summary>
        public DialogEventSubscriber(Ape ape, String remote_extension) : base(ape, remote_extension)
        {
        }
        #endregion
    }
}
