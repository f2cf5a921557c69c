/*
 * Serves a dialog event package subscription: each time the Ape reports a call state change, it
 * keeps that call and sends a NOTIFY whose dialog-info+xml body describes the dialogs of the Ape's
 * calls. The constructor hooks the Ape's CallActivity event, and Terminate unhooks it and drops
 * the cached call. The cached call is added to the body when Ape.Calls does not hold it, so the
 * call that just changed state is still reported. GenerateDialogInfoNotifyBody is static and
 * builds a full-state body from any Ape and an optional cached call.
 */
using System;
using Independentsoft.Sip;
using Independentsoft.Sip.Methods;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Misc;
using NUnit.Framework;
using System.Collections.Generic;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
    [TestFixture]
    public class DialogEventSubscription : Subscription
    {
        /// <summary>
        /// The call from the latest StateChanged event; it is read when the next NOTIFY body is
        /// built and set to null by Terminate.
        /// </summary>
        private SipCall _CachedCall;

        public DialogEventSubscription(Ape ape, Request subscribe)
            : base(ape, ZentaTor.APE.Flows.SubscriptionManagement.EventPackage.DIALOG, subscribe)
        {
            // From here until Terminate removes the handler, the Ape's event keeps this
            // subscription reachable and can trigger its notifications.
            ape.CallActivity += new CallActivityEventHandler(_CallActivityHandler);
        }

        /// <summary>
        /// Call activity handler
        /// </summary>
        /// <param name="call">Call instance</param>
        /// <param name="event_type">Call's activity type</param>
        private void _CallActivityHandler(SipCall call, CallActivityType event_type)
        {
            // Only StateChanged leads to a NOTIFY; every other activity type is ignored.
            switch (event_type)
            {
                case CallActivityType.StateChanged:
                    _CachedCall = call;
                    SendNotification();
                    break;
                default:
                    break;
            }
        }

        protected override Notify GenerateNotifyRequest()
        {
            // The body is built from the Ape and the cached call, then placed with the
            // dialog-info+xml content type on the NOTIFY produced by the base class.
            DialogInfoNotifyBody notifyBody = GenerateDialogInfoNotifyBody(Ape, _CachedCall);

            Notify notify = base.GenerateNotifyRequest();
            notify.ContentType = "application/dialog-info+xml";
            notify.Body = notifyBody.ToString();

            return notify;
        }

        /// <summary>
        /// Example: Ape.Calls holds A and B and the cached call is C, which has left the list; the
        /// body then covers A, B and C. With no calls and no cached call the body has no dialogs.
        /// </summary>
        public static DialogInfoNotifyBody GenerateDialogInfoNotifyBody(Ape ape, SipCall cached_call)
        {
            DialogInfoNotifyBody notifyBody = new DialogInfoNotifyBody();
            List<SipCall> calls = new List<SipCall>();
            SipCall[] calls_arr = ape.Calls;

            //"DialogPool" collection is updated later, so we need to use cached call for complete notification 
            if (calls_arr.Length > 0)
            {
                calls.AddRange(ape.Calls);
                if (cached_call != null && !calls.Contains(cached_call))
                    calls.Add(cached_call);
            }
            else if (cached_call != null)
            {
                calls.Add(cached_call);
            }

            foreach (SipCall call in calls)
            {
                // A call with no current dialog is left out, unless it is terminated and still has
                // its TerminatedDialog.
                SipDialog dialog = call.DialogPool.GetDialog();

                //force to terminated dialog if present
                if ((call.State == SipCallState.Terminated) && (dialog == null))
                    dialog = call.TerminatedDialog;

                if (dialog != null)
                {
                    DialogElement element;

                    // For an outgoing call the From tag is passed before the To tag, for an
                    // incoming call the reverse, so the first tag is this side's own tag in both
                    // cases.
                    if (call.Direction == SipCallDirection.Outgoing)
                        element = new DialogElement(dialog.CallId, dialog.FromTag, dialog.ToTag, call.Duration);
                    else
                        element = new DialogElement(dialog.CallId, dialog.ToTag, dialog.FromTag, call.Duration);

                    if (call.Direction == SipCallDirection.Outgoing)
                        element.Direction = DialogDirectionType.Initiator;
                    else
                        element.Direction = DialogDirectionType.Recipient;

                    // The local target is a contact created by the transaction layer; the identity
                    // is the user name in the unresolved domain.
                    element.LocalIdentity.Target = ape.TransactionLayer.CreateLocalContact().Address;
                    element.LocalIdentity.Identity = SipUriConverter.NumberToSIPContact(ape.UserName, ape.UnresolvedDomain);

                    // With no remote contact address the target is built from the remote line id
                    // and the SIP server, while the identity uses the unresolved domain either
                    // way.
                    element.RemoteIdentity.Target = call.RemoteContact != null ? call.RemoteContact.Address : string.Empty;
                    if (String.IsNullOrEmpty(element.RemoteIdentity.Target))
                        element.RemoteIdentity.Target = SipUriConverter.NumberToSIPContact(call.RemoteLineId, ape.SIPServer);
                    element.RemoteIdentity.Identity = SipUriConverter.NumberToSIPContact(call.RemoteLineId, ape.UnresolvedDomain);

                    // ====================================================
                    // Early - the initial INVITE has been accepted but not answered yet.
                    // Once answered the dialog will transition to the Confirmed state.
                    // The Terminated state applies in all cases where the dialog
                    // will never again be in a confirmed state.

                    if ((call.State == SipCallState.Early) && (call.Direction == SipCallDirection.Outgoing))
                        element.State.Value = SipDialogState.Early;
                    else
                        if (call.State == SipCallState.Terminated)
                            element.State.Value = SipDialogState.Terminated;
                        else
                            element.State.Value = SipDialogState.Confirmed;
                    // ====================================================

                    element.Id = call.Id;
                    // The element is Early only for an outgoing call in Early; a terminated call
                    // gives Terminated, and every other case, an incoming early call included,
                    // gives Confirmed.
                    notifyBody.Dialogs.Add(element);
                }
            }

            notifyBody.Entity = SipUriConverter.NumberToSIPContact(ape.UserName, ape.UnresolvedDomain);
            // Full state means each NOTIFY lists all the dialogs found, not only the ones that
            // changed.
            notifyBody.State = DialogInfoStateType.Full;

            return notifyBody;
        }

        public override bool Terminate(TimeSpan timeout)
        {
            // Removing the handler stops later state changes from sending NOTIFYs for this
            // subscription and lets the Ape drop its reference to it.
            Ape.CallActivity -= _CallActivityHandler;
            _CachedCall = null;
            return base.Terminate(timeout);
        }

    }
}
