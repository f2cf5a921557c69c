/*
 * Drives one SIP call through a state machine. The call object holds the shared transactions,
 * dialog pool, RTP session and caller details, and a nested state class decides how peer requests
 * and user actions such as dial, answer, hold, transfer and hang-up act on them. The public
 * actions on SipCall forward to whichever state is current, and states switch among Early, Active,
 * Held and Terminated by calling ChangeState with an entry from the state container. Outgoing SIP
 * messages are wrapped in callback capsules and queued on the dispatcher's sender queue instead of
 * being sent inline. Transactions report back through events, and handlers null the shared
 * transaction fields when a transaction ends, so a non-null field is what the code reads as
 * "busy".
 */
using System;
using System.Collections.Generic;
using Independentsoft.Sip;
using System.Threading;
using System.Diagnostics;
using ZentaTor.APE.RealTimeProtocol;
using System.Text.RegularExpressions;
using Independentsoft.Sip.Methods;
using Independentsoft.Sip.Responses;
using ZentaTor.APE.Flows.CallManagement.ClientTransaction;
using ZentaTor.APE.Flows.CallManagement.ServerTransaction;
using ZentaTor.LogUtils;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Exception;

namespace ZentaTor.APE.Flows.CallManagement
{
    /// <summary>
    /// Manages an eastablished SIP session.
    /// Even though this class is not thread-safe itself, it is to be accessed only from functions 
    /// that lock the ape object, so thread safety is guaranteed in the scope of APE.
    /// </summary>
    public class SipCall : Flow
    {
        /// <summary>
        /// Callback shapes for AccessRtp. The bool form lets the caller hand a result back from its
        /// RTP work, and the void form only runs it. Both receive the current Rtp, and AccessRtp
        /// calls them only while it holds the disposal reader lock.
        /// </summary>
        public delegate bool AccessRtpAndReturnBoolDelegate(Rtp rtp);
        public delegate void AccessRtpDelegate(Rtp rtp);
        #region SipCallDialogPool

        /// <summary>
        /// This class stores dialogs in a call and performs associated operations on them.
        /// This class is not thread-safe. Operations that require thread-safety are ensured by APE.
        /// </summary>
        public class SipCallDialogPool
        {
            #region Nested class members

            /// <summary>
            /// Number of dialogs in the call
            /// </summary>
            public int DialogCount
            {
                // The count is read under the same lock that the mutating methods take.
                // ReInviterStateBase.OnRequest terminates the call when this reaches zero after a
                // BYE.
                get
                {
                    lock (_InnerList)
                    {
                        return _InnerList.Count;
                    }
                }
            }

            #endregion

            #region AddDialog(SipDialog dialog)

            /// <summary>
            /// Adds a new dialog into the call object
            /// </summary>
            /// <param name="dialog">The new dialog</param>
            public void AddDialog(SipDialog dialog)
            {
                // A null dialog and a dialog that is already present are both ignored, so adding
                // the same dialog twice registers it only once. Presence is judged by
                // List.Contains, and therefore by SipDialog.Equals. A new dialog is registered
                // with the call through RequireRequest and RequireResponse before it joins the
                // list. These registrations pair with the Withdraw calls in RemoveDialog and
                // Clear.
                lock (_InnerList)
                {
                    if (dialog != null && !_InnerList.Contains(dialog))
                    {
                        _Call.RequireRequest(dialog);
                        _Call.RequireResponse(dialog);

                        _InnerList.Add(dialog);
                    }
                }
            }

            #endregion

            #region RemoveDialog(SipDialog dialog)

            /// <summary>
            /// Removes a dialog into the call object
            /// </summary>
            /// <param name="dialog">The dialog to remove</param>
            public void RemoveDialog(SipDialog dialog)
            {
                // This undoes AddDialog. Presence is tested with Contains, so a caller may pass a
                // fresh SipDialog built from a request, as the BYE handling does, and Remove then
                // deletes the first stored entry that compares equal. A null dialog, or one not in
                // the pool, changes nothing.
                lock (_InnerList)
                {
                    if (dialog != null && _InnerList.Contains(dialog))
                    {
                        _Call.WithdrawRequest(dialog);
                        _Call.WithdrawResponse(dialog);

                        _InnerList.Remove(dialog);
                    }
                }
            }

            #endregion

            #region Contains(SipDialog dialog)

            /// <summary>
            /// Determines whether a Dialog is in the pool
            /// </summary>
            /// <param name="dialog">Dialog to find the Dialog for</param>
            /// <returns>The Dialog; if no Dialog matches the parameter, then null</returns>
            public bool Contains(SipDialog dialog)
            {
                // Membership uses SipDialog.Equals, the same test AddDialog applies to reject
                // duplicates, so a dialog rebuilt from the same request is reported as contained.
                lock (_InnerList)
                {
                    return _InnerList.Contains(dialog);
                }
            }

            #endregion

            #region Clear()

            /// <summary>
            /// Clears the list of internal SIP dialogs in this instance
            /// </summary>
            public void Clear()
            {
                // Each stored dialog is withdrawn from the call before the list is emptied.
                // TerminateCall reads the first dialog before calling this, because GetDialog()
                // returns null afterwards.
                lock (_InnerList)
                {
                    foreach (SipDialog dialog in _InnerList)
                    {
                        _Call.WithdrawRequest(dialog);
                        _Call.WithdrawResponse(dialog);
                    }
                    _InnerList.Clear();
                }
            }

            #endregion
        #region GetDialog(Independentsoft.Sip.Request request)

            /// <summary>
            /// Finds the dialog that matches the specified request
            /// </summary>
            /// <param name="request">Request to find the dialog for</param>
            /// <returns>The Dialog; null if no dialog matches the request</returns>
            public SipDialog GetDialog(Request request)
            {
                // Builds a throwaway dialog from the request's identifiers and returns the stored
                // instance that Equals it. Callers therefore get the pooled object, with whatever
                // state it has gathered, rather than the probe. Returns null when nothing matches.
                SipDialog dialog = new SipDialog(request);

                lock (_InnerList)
                {
                    foreach (SipDialog inner_dialog in _InnerList)
                    {
                        if (inner_dialog.Equals(dialog))
                        {
                            return inner_dialog;
                        }
                    }

                    return null;
                }
            }

            #endregion

            #region GetDialog(string call_id, string from_tag, string to_tag)

            /// <summary>
            /// Finds the dialog that was associated with 
            /// </summary>
            /// <param name="call_id">The call-id field of the INVITE-with-Replaces header</param>
            /// <param name="from_tag">The from-tag field of the INVITE-with-Replaces header</param>
            /// <param name="to_tag">The to-tag field of the INVITE-with-Replaces header</param>
            /// <returns>The Dialog that matches these three values; null if no such dialog exists</returns>
            public SipDialog GetDialog(string call_id, string from_tag, string to_tag)
            {
                // Uses the same probe-and-compare search as the request overload, but the probe is
                // built from the three Replaces values. The INVITE-with-Replaces handlers pass
                // replaces.CallId, FromTag and ToTag here to find the dialog being replaced.
                SipDialog dialog = new SipDialog(call_id, from_tag, to_tag);

                lock (_InnerList)
                {
                    foreach (SipDialog inner_dialog in _InnerList)
                    {
                        if (inner_dialog.Equals(dialog))
                        {
                            return inner_dialog;
                        }
                    }

                    return null;
                }
            }

            #endregion

            #region GetDialog()

            /// <summary>
            /// Retrieves the first dialog by order of insertion, or null if none
            /// </summary>
            /// <returns></returns>
            public SipDialog GetDialog()
            {
                lock (_InnerList)
                {
                    // Insertion order matters. The earliest dialog still in the pool is the one
                    // used for BYE, hold, unhold, re-INVITE and REFER, and TerminateCall keeps it
                    // as TerminatedDialog. An empty pool yields null, which those callers treat as
                    // a released dialog: they log it and terminate the call.
                    return _InnerList.Count > 0 ? _InnerList[0] : null;
                }
            }

            #endregion

            #region	GetDialog(Response response)

            /// <summary>
            /// Finds the dialog for a specified response
            /// </summary>
            /// <param name="response">Response to find the dialog for</param>
            /// <returns>The dialog; null if no dialog matches response</returns>
            public SipDialog GetDialog(Response response)
            {
                // Unlike the other lookups, this asks each stored dialog in insertion order
                // whether the response meets it via IsMet, and returns the first that does.
                // Returns null when no dialog accepts the response.
                lock (_InnerList)
                {
                    foreach (SipDialog inner_dialog in _InnerList)
                    {
                        if (inner_dialog.IsMet(response))
                        {
                            return inner_dialog;
                        }
                    }

                    return null;
                }

                }
            #region Members

            /// <summary>
            /// Besides holding the dialogs, this list is the monitor that every pool method locks,
            /// so a count, a lookup and a removal never interleave on the list itself.
            /// </summary>
            private List<SipDialog> _InnerList = new List<SipDialog>();

            #endregion

            #endregion

            #region Constructors

            /// <summary>
            /// Keeps the owning call so that dialog additions and removals can be registered with
            /// it and withdrawn from it.
            /// </summary>
            public SipCallDialogPool(SipCall call)
            {
                this._Call = call;
            }

            #endregion

            #region Members

            private SipCall _Call;

            #endregion
        }

        #endregion

        #region SipCallStateBase

        /// <summary>
        /// Base of every call state in this class. It records which SipCallState value the state
        /// reports and provides queued senders for 200 OK, 491, 482 and BYE. It defines each user
        /// action as a virtual that refuses by default, and it releases the call's server
        /// transactions on every state change.
        /// </summary>
        protected class SipCallStateBase : FlowState
        {
            #region Members

            /// <summary>
            /// The enum value this state object stands for. SipCall.State reads it from the current
            /// state, so checks such as Dial's "Active means Ok" depend on it.
            /// </summary>
            private SipCallState _SipCallState;

            #endregion members

            #region Sned200_OK

            /// <summary>
            /// Runs later on the sender queue. The args were built by ConfirmRequest200Ok as
            /// RequestArgs, so the as-cast relies on that pairing.
            /// </summary>
            private MethodInvocationResult _200OkRequestConfirmation(ICallbackCapsuleArgs args)
            {
                RequestArgs convertedArgs = args as RequestArgs;
                Ape.TransactionLayer.SendResponse200_OK(convertedArgs.Request);
                return new MethodInvocationResult();
            }

            /// <summary>
            /// Unlike Send200_OK method SendConfirmationRequest just sends back response without changing
            /// call state or performing any other actions
            /// </summary>
            /// <param name="request"></param>
            protected void ConfirmRequest200Ok(Request request)
            {   
                // The 200 OK is queued rather than sent here, so it leaves in queue order with the
                // other capsules. Unlike Send200_OK, the call state is left untouched.
                CallbackCapsule capsule = new CallbackCapsule(
                    _200OkRequestConfirmation,
                    new RequestArgs(request),
                    null);

                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }

            #endregion Send200_OK

            #region SendRequestPending

            /// <summary>
            /// Builds a 491 Request Pending by copying Via, From, To, CSeq and Call-ID from the
            /// refused request. It adds the local Contact and sets Retry-After to 5, which SIP
            /// reads as seconds. A throwaway dialog made from the request, not a pooled one, is
            /// applied to the reply.
            /// </summary>
            private MethodInvocationResult _491RequestPending(ICallbackCapsuleArgs args)
            {
                RequestArgs convertedArgs = args as RequestArgs;
                SipDialog dialog = new SipDialog(convertedArgs.Request);

                RequestPending requestPending = new RequestPending();
                requestPending.Via = convertedArgs.Request.Via;
                requestPending.From = convertedArgs.Request.From;
                requestPending.To = convertedArgs.Request.To;
                requestPending.CSeq = convertedArgs.Request.CSeq;
                requestPending.Header[StandardHeader.RetryAfter] = "5";
                requestPending.Header[StandardHeader.CallId] = convertedArgs.Request.Header[StandardHeader.CallId];
                requestPending.Contact = Ape.TransactionLayer.CreateLocalContact();

                // Only while that dialog is in the Early state is a new To tag generated before
                // SetResponse applies the dialog to the response.
                if (dialog.DialogState == DialogState.Early)
                {
                    dialog.ToTag = SipDialog.GenerateTag();
                }

                dialog.SetResponse(requestPending);
                Ape.TransactionLayer.SendResponse(requestPending);

                return new MethodInvocationResult();
            }

            /// <summary>
            /// Used whenever a new INVITE or REFER arrives while another transaction of the call is
            /// still running. The reply itself is built later by _491RequestPending on the sender
            /// queue.
            /// </summary>
            protected void Send491RequestPending(Request request)
            {
                CallbackCapsule capsule = new CallbackCapsule(
                                        this._491RequestPending,
                                        new RequestArgs(request),
                                        null);

                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }

            #endregion SendRequestPending

            #region Send482LoopDetected

            /// <summary>
            /// Follows the same pattern as the 491 sender, but the response comes ready-made from
            /// the transaction layer. It is used when an incoming INVITE or REFER carries the same
            /// CSeq as a request this side has in flight, that is, when our own request has come
            /// back to us.
            /// </summary>
            private MethodInvocationResult _482LoopDetected(ICallbackCapsuleArgs args)
            {
                RequestArgs convertedArgs = args as RequestArgs;
                SipDialog dialog = new SipDialog(convertedArgs.Request);
                        
                Response response = Ape.TransactionLayer.CreateResponse482_LoopDetected(convertedArgs.Request);

                if (dialog.DialogState == DialogState.Early)
                {
                    dialog.ToTag = SipDialog.GenerateTag();
                }

                dialog.SetResponse(response);
                Ape.TransactionLayer.SendResponse(response);

                return new MethodInvocationResult();
            }

            /// <summary>
            /// Queues the 482 so that it is built and sent on the sender queue like the other
            /// replies.
            /// </summary>
            protected void Send482LoopDetected(Request request)
            {
                CallbackCapsule capsule = new CallbackCapsule(
                                        this._482LoopDetected,
                                        new RequestArgs(request),
                                        null);

                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }

            #endregion Send482LoopDetected

            #region Send BYE

            /// <summary>
            /// Builds the BYE from ByeRequestArgs. The request URI and To come from the args, From
            /// is the local user at the unresolved domain, and the dialog stamps the request for
            /// the given call direction. An optional Reason header is inserted, and the BYE goes
            /// out over the dialog's route set.
            /// </summary>
            private MethodInvocationResult _Bye(ICallbackCapsuleArgs args)
            {
                ByeRequestArgs convertedArgs = args as ByeRequestArgs;

                Bye byeRequest = new Bye();
                byeRequest.Uri = convertedArgs.Uri;

                byeRequest.To = new ContactInfo(convertedArgs.To);
                byeRequest.From = new ContactInfo("sip:" + Ape.UserName + '@' + Ape.UnresolvedDomain);
                convertedArgs.Dialog.SetRequest(byeRequest, convertedArgs.CallDirection);

                if (convertedArgs.Reason != null)
                {
                    convertedArgs.Reason.InsertIntoRequest(byeRequest);
                }

                Ape.TransactionLayer.SendRequest(byeRequest, convertedArgs.Dialog.RouteSet);
                return new MethodInvocationResult();
            }

            /// <summary>
            /// Queues the BYE and returns its capsule so that a caller could wait on completion.
            /// The callers in this class ignore the returned capsule.
            /// </summary>
            protected CallbackCapsule SendByeRequest(ByeRequestArgs args)
            {
                CallbackCapsule capsule = new CallbackCapsule(_Bye, args, null);
                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
                return capsule;
            }

            #endregion Send BYE

            #region Actions

            /// <summary>
            /// Override this method to re-INVITE the remote party.
            /// </summary>
            protected virtual void ReInvite()
            {
            }

            /// <summary>
            /// Override this method to implement an ANSWER to an incoming call. 
            /// </summary>
            /// <returns>True if the action was invalid in response to the method state, false otherwise; 
            /// If false is returned, the state probably remains unchanged</returns>
            public virtual bool Answer(int timout_ms)
            {
                // Every action in this region refuses by default, returning false, WrongState or
                // doing nothing. A state class overrides only the actions it supports, so an
                // action called in the wrong state returns the refusal without touching the call.
                // For example, Hold while Early returns false.
                return false;
            }

            /// <summary>
            /// Override this method to implement an attempt to place a call that is not in the dialed state.
            /// You can change state here
            /// </summary>
            /// <returns>True if the action was invalid in response to the method state, false otherwise; 
            /// If false is returned, the state probably remains unchanged</returns>
            public virtual DialResult Dial(int timeout_ms)
            {
                return DialResult.WrongState;
            }

            /// <summary>
            /// Override this method to implement picking up a call by its call id.
            /// </summary>
            /// <returns>Returns true iff the pickup succeeds.</returns>
            public virtual bool PickupCall(int timeout_ms, string call_id)
            {
                return false;
            }

            /// <summary>
            /// Override this method to implement sending of a DTMF tone
            /// </summary>
            public virtual void SendDTMF(DTMF dtmf)
            {
            }

            /// <summary>
            /// Override this method to implement call drops
            /// </summary>
            /// <returns>True if the action was invalid in response to the method state, false otherwise; 
            /// If false is returned, the state probably remains unchanged</returns>
            public virtual bool HangUp(int timeout_ms)
            {
                return false;
            }

            /// <summary>
            /// Override this method to implement Hold
            /// </summary>
            /// <returns>True if the action was invalid in response to the method state, false otherwise; 
            /// If false is returned, the state probably remains unchanged</returns>
            public virtual bool Hold(int timeout_ms)
            {
                return false;
            }

            /// <summary>
            /// Override this method to implement UnHold
            /// </summary>
            /// <returns>True if the action was invalid in response to the method state, false otherwise; 
            /// If false is returned, the state probably remains unchanged</returns>
            public virtual bool UnHold(int timeout_ms)
            {
                return false;
            }

            /// <summary>
            /// Override this method to implement the different transfer methods
            /// </summary>
            public virtual bool BlindTransfer(int timeout_ms, string refer_to_ext)
            {
                return false;
            }

            /// <summary>
            /// Override this method to implement divert
            /// </summary>
            public virtual bool Divert(int timeout_ms, string divert_to_ext)
            {
                return false;
            }

            /// <summary>
            /// Override this method to implement the different transfer methods
            /// </summary>
            public virtual bool ConsultativeTransfer(int timeout_ms, SipCall refer_to_call)
            {
                return false;
            }

            #endregion
                
            #region Properties
            /// <summary>
            /// Returns the owning SipCall object
            /// </summary>
            public SipCall SipCall
            {
                // The Flow handed to the base constructor is the SipCall passed to this state's
                // constructor, so this cast recovers the owning call.
                get { return (SipCall)Flow; }
            }

            public SipCallState State
            {
                get { return this._SipCallState; }
            }

            /// <summary>
            /// Only HeldSipCallState overrides this. SipCall.IsReferring reads it from whichever
            /// state is current.
            /// </summary>
            public virtual bool IsReferring
            { get { return false; } }

            #endregion Properties

            #region Misc machinery

            /// <summary>
            /// Performs call state change stuffs
            /// </summary>
            /// <param name="new_state"></param>
            public override void ChangeState(FlowState new_state)
            {
                // Order matters here. Entering Terminated first tears down RTP and the dialog pool
                // through TerminateCall. Next, any INVITE or REFER server transaction still held
                // by the call is disposed and its field nulled. Only then does the base switch the
                // state and StateChanged fire. So every state change, not only termination, drops
                // those two server transactions.
                if (new_state is SipCall.TerminatedSipCallState)
                {
                    SipCall.TerminateCall();
                }

                // Disposal errors are caught and ignored, so a transaction that fails while
                // disposing cannot stop the state change. In that case the field keeps its value.
                if (SipCall._InviteServerTransaction != null)
                {
                    try
                    {
                        SipCall._InviteServerTransaction.Dispose();
                        SipCall._InviteServerTransaction = null;
                    }
                    catch
                    {
                    }
                }

                if (SipCall._ReferServerTransaction != null)
                {
                    try
                    {
                        SipCall._ReferServerTransaction.Dispose();
                        SipCall._ReferServerTransaction = null;
                    }
                    catch
                    {
                    }
                }

                base.ChangeState(new_state);
                Ape.FireCallActivityEvent(SipCall, CallActivityType.StateChanged);
            }

            #endregion

            #region Constructors

            /// <summary>
            /// The state value is fixed per instance. The container creates one object per state
            /// value for a call and hands out that same object on each lookup.
            /// </summary>
            public SipCallStateBase(SipCall sip_call, SipCallState call_state)
                : base(sip_call)
            {
                this._SipCallState = call_state;
            }

            #endregion
        }

        #endregion // Call base class for states in SipCall

        #region OutgoingEarlySipCallState

        /// <summary>
        /// The object of this call represent a state of a SIP call managed by APE
        /// </summary>
        protected class OutgoingEarlySipCallState : SipCallStateBase
        {
            /// <summary>
            /// Set while an INVITE-with-Replaces is taking over the dial. The outgoing INVITE is
            /// then being cancelled deliberately, so its Cancelled and Finished handlers must
            /// neither drop nor activate the call.
            /// </summary>
            private bool _PendingInviteReplaces = false;
            /// <summary>
            /// With this cache, an INVITE that carries our own CSeq is still answered with 482
            /// after the client transaction field has been cleared.
            /// </summary>
            private Request _CachedTransactionInvite = null; // Needed because SipCall.State transitions call OnStateDeactivated, 
            // which clears _InviteClientTransaction.

            #region Transactions

            #region Client INVITE Transaction

            private void _InviteClientTransaction_Terminated()
            {
                // Runs when the outgoing INVITE finishes. Unless a takeover is pending, it
                // refreshes caller details from the transaction and moves to Active. The answering
                // contact replaces RemoteLineId only when none was known or the profile asks for
                // updates from the answer, and a non-empty DivertedNumber overrides both. Example:
                // dialing 1000 with the profile off, an answer from 1000 and DivertedNumber 2000
                // leaves RemoteLineId at 2000.
                if (!_PendingInviteReplaces)
                {
                    string updatedRemoteLineId = SipUriConverter.SIPContactToNumber(SipCall._InviteClientTransaction.RemoteContact.Address);
                    if (!string.IsNullOrEmpty(updatedRemoteLineId))
                    {
                        if (string.IsNullOrEmpty(SipCall.RemoteLineId) || SipCall.Ape.Profile.UpdateRemotePartyIdFromAnswer)
                        {
                            SipCall.RemoteLineId = updatedRemoteLineId;
                        }
                    }

                    // From and To are overwritten only with non-empty numbers. A contact that
                    // SIPContactToNumber reduces to an empty string keeps the earlier value.
                    if (SipCall._InviteClientTransaction.From != null)
                    {
                        updatedRemoteLineId = SipUriConverter.SIPContactToNumber(SipCall._InviteClientTransaction.From.Address);
                        if (!string.IsNullOrEmpty(updatedRemoteLineId))
                        {
                            SipCall._From = updatedRemoteLineId;
                        }
                    }

                    if (SipCall._InviteClientTransaction.To != null)
                    {
                        updatedRemoteLineId = SipUriConverter.SIPContactToNumber(SipCall._InviteClientTransaction.To.Address);
                        if (!string.IsNullOrEmpty(updatedRemoteLineId))
                        {
                            SipCall._To = updatedRemoteLineId;
                        }
                    }

                    // check if the call was diverted
                    if (!string.IsNullOrEmpty(SipCall._InviteClientTransaction.DivertedNumber))
                    {
                        SipCall.RemoteLineId = SipCall._InviteClientTransaction.DivertedNumber;
                    }
                    // Everything needed from the transaction is read before ChangeState. This
                    // state's ChangeState detaches the client transaction and nulls the field.
                    SipCall.RemoteContact = SipCall._InviteClientTransaction.RemoteContact;
                    ChangeState(SipCall.StateContainer[SipCallState.Active]);
                }
            }

            /// <summary>
            /// Both handlers are unhooked first, so this state is not called again for this
            /// transaction. A last response of 301 or 302 marks the call as diverted and records
            /// the divert target for IsDiverted and DivertedTo.
            /// </summary>
            private void _InviteClientTransaction_Cancelled()
            {
                SipCall._InviteClientTransaction.Cancelled -= _InviteClientTransaction_Cancelled;
                SipCall._InviteClientTransaction.Finished -= _InviteClientTransaction_Terminated;
                ApplicationLog<ApeLogCategories>.WriteEntry("_InviteClientTransaction_Cancelled. This means DoDial is cancelled. " + 
                        (_PendingInviteReplaces ? "RemoveDialog" : "Dropping the call."), LogDetailLevel.ExternalMessage, ApeLogCategories.SIPProtocol, 0, EventLogEntryType.Warning);

                // check if the call is diverted: populate results for the end-user (an INVITE that
                // timed out has no response at all)
                if (SipCall._InviteClientTransaction.LastResponse != null && ((SipCall._InviteClientTransaction.LastResponse.StatusCode == 301) || (SipCall._InviteClientTransaction.LastResponse.StatusCode == 302)))
                {
                    SipCall._isDiverted = true;
                    SipCall._divertedTo = SipCall._InviteClientTransaction.DivertedNumber;
                }

                // Normally a cancelled dial ends the call. During a takeover, the cancelled
                // INVITE's dialog is removed from the pool instead, and its INVITE is cached. The
                // field is then cleared so that a restarted dial is allowed.
                if (!_PendingInviteReplaces)
                {
                    ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                }
                else
                {
                    SipCall._DialogPool.RemoveDialog(SipCall._InviteClientTransaction.TransactionDialog);
                    if (SipCall._InviteClientTransaction != null)
                    {
                        _CachedTransactionInvite = SipCall._InviteClientTransaction.TransactionInvite;
                        SipCall._InviteClientTransaction = null;
                    }
                }
            }

            #endregion

            #region Server INVITE-with-Replaces Transaction

            #region Actions
            /// <summary>
            /// Dials 
            /// </summary>
            private DialResult _DoDial(int timeout_ms, string replaces)
            {
                // Starts the outgoing INVITE only when none is running; otherwise the base Dial
                // returns WrongState. A fresh dialog is pooled first, and the target is the known
                // remote contact or else sip:<RemoteLineId>@<unresolved domain>. The replaces
                // argument goes through to the INVITE arguments: Dial passes an empty string and
                // PickupCall passes the call id.
                if (SipCall._InviteClientTransaction == null)
                {
                    SipDialog dialog = new SipDialog();
                    SipCall.DialogPool.AddDialog(dialog);
                    string remoteUri = SipCall.RemoteContact != null ? SipCall.RemoteContact.Address : ("sip:" + SipCall.RemoteLineId + "@" + Ape.UnresolvedDomain);
                    InviteClientTransactionArgs args = new InviteClientTransactionArgs(
                        SipCall.RemoteLineId,
                        dialog,
                        replaces,
                        false,
                        null,
                        remoteUri);

                    SipCall._InviteClientTransaction = new InviteClientScheduler(SipCall, args);

                    // The handlers are attached before BeginTask, so a fast finish or cancel
                    // cannot happen before anyone is listening.
                    SipCall._InviteClientTransaction.Cancelled += this._InviteClientTransaction_Cancelled;
                    SipCall._InviteClientTransaction.Finished += this._InviteClientTransaction_Terminated;

                    // StateChanged goes through the suppressing helper, which never suppresses
                    // this event type, so listeners see the dial begin.
                    SipCall.FireCallActivityEventIfNecessary(CallActivityType.StateChanged);

                    SipCall._InviteClientTransaction.BeginTask();

                    // Timeout_Ms of zero indicates that the intention is asynchronous execution

                    if (timeout_ms == 0)
                    {
                        return DialResult.AsynchronousCallResult;
                    }
                    else
                    {
                        // Completion alone is not success; the result is read from the call state
                        // afterwards. A completed INVITE that left the call anywhere but Active
                        // reports Busy, whatever the rejection was. If nothing completes within
                        // timeout_ms, TimedOut is returned and the INVITE keeps running, since
                        // nothing here cancels it.
                        if (SipCall._InviteClientTransaction.TaskCompleted.WaitOne(timeout_ms, false))
                        {
                            // If the INVITE transaction is left terminated in a faulty state, switching to active state will fail. A fault during a 
                            // terminated transition will close the connection and perform a ChangeState to the terminated state. Here, if the 
                            // INVITE transaction terminated unsuccessfully, the transaction will fail.
                            return (SipCall.State == SipCallState.Active) ? DialResult.Ok : DialResult.Busy;
                        }
                        else
                        {
                            return DialResult.TimedOut; // We didn't get a 200OK, so it's a timeout
                        }
                    }
                }
                else
                {
                    return base.Dial(timeout_ms);
                }
            }

            #endregion

            /// <summary>
            /// Answers the replacing INVITE as soon as its server transaction changes state, so a
            /// takeover needs no user Answer.
            /// </summary>
            private void _InviteReplacesServerTran_StateChanged()
            {
                SipCall._InviteServerTransaction.Answer();
            }

            /// <summary>
            /// Runs when the replacing INVITE completes. It detaches all three handlers, removes
            /// the dialog named by the Replaces header from the pool, and takes the remote, To and
            /// From numbers from the new INVITE. It then turns the call Incoming, disposes the
            /// transaction and moves to Active.
            /// </summary>
            private void _InviteReplacesServerTran_Terminated()
            {
                SipCall._InviteServerTransaction.Cancelled -= this._InviteReplacesServerTran_Cancelled;
                SipCall._InviteServerTransaction.Terminated -= this._InviteReplacesServerTran_Terminated;
                SipCall._InviteServerTransaction.StateChanged -= this._InviteReplacesServerTran_StateChanged;

                Replaces replaces = new Replaces(SipCall._InviteServerTransaction.TransactionInvite.Header[StandardHeader.Replaces]);

                SipDialog oldDialog = SipCall.DialogPool.GetDialog(replaces.CallId, replaces.FromTag, replaces.ToTag);
                // RemoveDialog ignores null, so a Replaces header naming an unknown dialog only
                // skips the removal here. The established-state handler throws in that case
                // instead.
                SipCall.DialogPool.RemoveDialog(oldDialog);
                SipCall.RemoteLineId = SipUriConverter.SIPContactToNumber(SipCall._InviteServerTransaction.TransactionInvite.From.Address);

                if (SipCall._InviteServerTransaction.TransactionInvite.To != null)
                {
                    SipCall._To = SipUriConverter.SIPContactToNumber(SipCall._InviteServerTransaction.TransactionInvite.To.Address);
                }

                if (SipCall._InviteServerTransaction.TransactionInvite.From != null)
                {
                    SipCall._From = SipUriConverter.SIPContactToNumber(SipCall._InviteServerTransaction.TransactionInvite.From.Address);
                }

                // Later BYEs and dialog stamping use SipCall.Direction, so after this they treat
                // the sender of the replacing INVITE as the caller.
                SipCall._Direction = SipCallDirection.Incoming;

                SipCall._InviteServerTransaction.Dispose();
                SipCall._InviteServerTransaction = null;

                ChangeState(SipCall.StateContainer[SipCallState.Active]);
            }

            /// <summary>
            /// If the replacing INVITE fails, the takeover is abandoned. The pending flag is
            /// cleared, its dialog is dropped, and the original dial restarts asynchronously
            /// (timeout 0) without Replaces. _DoDial can start because the takeover's cancel
            /// handler nulled the client transaction field.
            /// </summary>
            private void _InviteReplacesServerTran_Cancelled()
            {
                this._PendingInviteReplaces = false;
                SipCall.DialogPool.RemoveDialog(SipCall._InviteServerTransaction.TransactionDialog);
                SipCall._InviteServerTransaction.Dispose();
                SipCall._InviteServerTransaction = null;
                _DoDial(0, string.Empty);
            }

            /// <summary>
            /// Only one takeover is accepted at a time. The flag is set before the outgoing INVITE
            /// is cancelled, so the cancel handler takes the takeover branch. The cancel carries a
            /// Reason with cause 0xC8, which is 200. A server transaction is then opened for the
            /// new INVITE and its dialog is pooled before Transact runs.
            /// </summary>
            private void _HandleInviteReplaces(Request request)
            {
                if (SipCall._InviteServerTransaction == null)
                {
                    _PendingInviteReplaces = true;
                    SipCall._InviteClientTransaction.Cancel(
                        new SipTransactionLayer.ReasonHeader(0xC8, false, "recieved INVITE-with-Replaces"));

                    SipCall._InviteServerTransaction = new InviteServerTransaction(SipCall, null);

                    SipCall._InviteServerTransaction.Cancelled += this._InviteReplacesServerTran_Cancelled;
                    SipCall._InviteServerTransaction.Terminated += this._InviteReplacesServerTran_Terminated;
                    SipCall._InviteServerTransaction.StateChanged += this._InviteReplacesServerTran_StateChanged;

                    SipDialog dialog = new SipDialog(request);
                    SipCall.DialogPool.AddDialog(dialog);

                    SipCall._InviteServerTransaction.Transact(request);
                }
            }

            #endregion

            #endregion

            /// <summary>
            /// DTMF is sent through AccessRtp, so the RTP session cannot be disposed while it is in
            /// use. The null test skips sending when no Rtp object is present.
            /// </summary>
            public override void SendDTMF(DTMF dtmf)
            {
                SipCall.AccessRtp(
                    delegate(Rtp rtp)
                    {
                        if (rtp != null)
                        {
                            rtp.SendDTMF(dtmf, SipCall.IsRfc2833Supported);
                        }
                    });
            }

            /// <summary>
            /// Only INVITEs are inspected here, and every request then goes on to the base handler
            /// as well. A valid Replaces header starts a takeover. Any other INVITE whose CSeq
            /// equals our outgoing INVITE's is treated as our own request looped back and answered
            /// with 482.
            /// </summary>
            public override void OnRequest(Request request)
            {
                if (request.Method == SipMethod.Invite)
                {
                    Replaces updateReplaces = new Replaces(request.Header[StandardHeader.Replaces]);

                    if (updateReplaces.Valid)
                    {
                        this._HandleInviteReplaces(request);
                    }
                    else
                    {
                        // When a live client INVITE exists, it alone is compared, even if its CSeq
                        // differs. The cached INVITE is consulted only when no live INVITE is
                        // available.
                        bool sent_to_outbound = false;
                        if (SipCall._InviteClientTransaction != null)
                        {
                            Request invite = SipCall._InviteClientTransaction.TransactionInvite;
                            if (invite != null)
                            {
                                sent_to_outbound = true;
                                // The null check on invite is needed since the client transaction
                                // may have been cancelled and disposed before we reach here, which
                                // leaves the invite packaged in the transaction null.
                                if (invite.CSeq == request.CSeq)
                                {
                                    Send482LoopDetected(request);
                                }
                            }
                        }

                        if (!sent_to_outbound)
                        {
                            Request invite = this._CachedTransactionInvite;
                            if (invite != null)
                            {
                                if (invite.CSeq == request.CSeq)
                                {
                                    Send482LoopDetected(request);
                                }
                            }
                        }
                    }
                }

                base.OnRequest(request);
            }

            /// <summary>
            /// The base runs first, and then the cached INVITE is dropped, because it only matters
            /// while this state is current.
            /// </summary>
            public override void OnStateDeactivated()
            {
                base.OnStateDeactivated();
                this._CachedTransactionInvite = null; // Aided by comment above.
            }

            #region Action overrides

            /// <summary>
            /// The call id travels as the INVITE's replaces argument.
            /// </summary>
            public override bool PickupCall(int timeout_ms, string call_id)
            {
                DialResult result = this._DoDial(timeout_ms, call_id);
                // A zero timeout dials asynchronously, so a started dial counts as success.
                return result == DialResult.Ok || result == DialResult.AsynchronousCallResult;
            }

            /// <summary>
            /// A plain dial, with no Replaces value.
            /// </summary>
            public override DialResult Dial(int timeout_ms)
            {
                return this._DoDial(timeout_ms, string.Empty);
            }

            /// <summary>
            /// Only meaningful while the outgoing INVITE is still running. The INVITE is cancelled
            /// with cause 16, and the wait is bounded by timeout_ms. _CallShouldTerminate is set so
            /// that ActiveSipCallState.OnStateActivated hangs up if the call later becomes Active.
            /// Returns whether the call has already reached Terminated.
            /// </summary>
            public override bool HangUp(int timeout_ms)
            {
                if (SipCall._InviteClientTransaction != null)
                {
                    SipCall._InviteClientTransaction.Cancel(
                        new SipTransactionLayer.ReasonHeader(16, true, "Normal call termination"));
                    SipCall._InviteClientTransaction.TaskCompleted.WaitOne(timeout_ms, false);
                    SipCall._CallShouldTerminate = true;
                    return (SipCall.State == SipCallState.Terminated);
                }
                else
                {
                    return false;
                }
            }

            #endregion

            #region Change state

            /// <summary>
            /// On any exit from the outgoing Early state, the ringback tone is stopped and the
            /// client transaction is detached before the base change runs. Detaching means
            /// unsubscribing its handlers, caching its INVITE for loop detection and nulling the
            /// field.
            /// </summary>
            public override void ChangeState(FlowState new_state)
            {
                // The monitor event may be redundant if null for backwards compatibility for tests

                if (SipCall != null)
                {
                    SipCall.FireCallActivityEventIfNecessary(CallActivityType.StopRingbackTone);
                }
                else
                {
                    Ape.FireCallActivityEvent(SipCall, CallActivityType.StopRingbackTone);
                }

                if (SipCall._InviteClientTransaction != null)
                {
                    SipCall._InviteClientTransaction.Cancelled -= this._InviteClientTransaction_Cancelled;
                    SipCall._InviteClientTransaction.Finished -= this._InviteClientTransaction_Terminated;
                    _CachedTransactionInvite = SipCall._InviteClientTransaction.TransactionInvite;
                    SipCall._InviteClientTransaction = null;
                }

                base.ChangeState(new_state);
            }

            #endregion

            #region Constructors

            /// <summary>
            /// Registered as the Early state only for outgoing calls.
            /// </summary>
            public OutgoingEarlySipCallState(SipCall sip_call)
                : base(sip_call, SipCallState.Early)
            {
    }
            #endregion
        }

        #endregion // OutgoingEarlySipCallState

        #region SipCallStateContainer

        /// <summary>
        /// Builds one state object per SipCallState for a call. The Early entry depends on
        /// direction, using the incoming or the outgoing variant, while Active, Terminated and Held
        /// are the same for both. Direction must therefore be set before the container is built,
        /// which both SipCall constructors do. A later direction change, as after Replaces or
        /// REFER, does not rebuild the container.
        /// </summary>
        protected class SipCallStateContainer :
            StateContainerBase<SipCallState, SipCallStateBase>
        {
            #region Constructors
            public SipCallStateContainer(SipCall sip_call)
            {

                switch (sip_call.Direction)
                {
                    case SipCallDirection.Incoming:
                        this.AddState(SipCallState.Early, new IncomingEarlySipCallState(sip_call));
                        break;
                    case SipCallDirection.Outgoing:
                        this.AddState(SipCallState.Early, new OutgoingEarlySipCallState(sip_call));
                        break;
                }

                this.AddState(SipCallState.Active, new ActiveSipCallState(sip_call));
                this.AddState(SipCallState.Terminated, new TerminatedSipCallState(sip_call));
                this.AddState(SipCallState.Held, new HeldSipCallState(sip_call));
            }
            #endregion
        }

        #endregion

        #region ReInviterStateBase

        /// <summary>
        /// Shared behaviour of established calls, since Active and Held both derive from it through
        /// HoldController. It handles BYE, re-INVITE, INVITE-with-Replaces and REFER from the peer,
        /// and it implements hang-up. Everything it starts is stored in the call's shared
        /// transaction fields, and while one is set, new conflicting requests get 491.
        /// </summary>
        protected class ReInviterStateBase : SipCallStateBase
        {
            #region Handle Invite-with-Replaces and re-Invite

            #region Events

            /// <summary>
            /// A peer re-INVITE is answered automatically, after recording whether its offer puts
            /// this side on hold. HeldSipCallState uses that flag to decide whether to restart
            /// music.
            /// </summary>
            private void _ReInviteServerTran_StateChanged()
            {
                SipCall._IsHeldByRemoteParty = SipCall._InviteServerTransaction.IsHeldByRemoteParty;
                SipCall._InviteServerTransaction.Answer();
            }

            /// <summary>
            /// The handlers are detached and the transaction is disposed and cleared before the
            /// hook runs, so the hook sees no server INVITE in progress.
            /// </summary>
            private void _ReInviteServerTran_Terminated()
            {
                SipCall._InviteServerTransaction.Cancelled -= this._ReInviteServerTran_Cancelled;
                SipCall._InviteServerTransaction.Terminated -= this._ReInviteServerTran_Terminated;
                SipCall._InviteServerTransaction.StateChanged -= this._ReInviteServerTran_StateChanged;
                SipCall._InviteServerTransaction.Dispose();
                SipCall._InviteServerTransaction = null;
                OnReInviteServerTranTerminated();
            }

            /// <summary>
            /// A failed incoming re-INVITE ends the whole call: all dialogs are released and the
            /// call moves to Terminated.
            /// </summary>
            private void _ReInviteServerTran_Cancelled()
            {
                SipCall._InviteServerTransaction.Dispose();
                SipCall._InviteServerTransaction = null;
                SipCall.DialogPool.Clear();
                ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                Ape.FireCallActivityEvent(SipCall, CallActivityType.StateChanged);
            }

            #endregion

            /// <summary>
            /// Handler for an incoming INVITE request that is not an INVITE-With-Replaces request
            /// </summary>
            /// <param name="request"></param>
            private void _HandleInvite(Request request)
            {
                // OnRequest calls this only when no server INVITE, no REFER and no running client
                // INVITE exist.
                SipCall._InviteServerTransaction = new InviteServerTransaction(SipCall, null);

                SipCall._InviteServerTransaction.Cancelled += this._ReInviteServerTran_Cancelled;
                SipCall._InviteServerTransaction.Terminated += this._ReInviteServerTran_Terminated;
                SipCall._InviteServerTransaction.StateChanged += this._ReInviteServerTran_StateChanged;

                SipCall._InviteServerTransaction.Transact(request);
            }

            /// <summary>
            /// Called after a peer re-INVITE completes and its transaction is cleared.
            /// HeldSipCallState uses it to restart or skip music.
            /// </summary>
            protected virtual void OnReInviteServerTranTerminated()
            {
            }

            #region Invite Replaces

            #region Events

            /// <summary>
            /// The replacing INVITE is answered automatically, with no user Answer needed.
            /// </summary>
            private void _InviteReplacesServerTran_StateChanged()
            {
                SipCall._InviteServerTransaction.Answer();
            }

            /// <summary>
            /// Completes a takeover on an established call. The dialog named by the Replaces header
            /// must be in the pool; otherwise an ApeException is thrown. The old dialog is removed,
            /// and a BYE with reason 200 is queued on it to the previous party. RemoteLineId and
            /// RemoteContact are read for that BYE before they are replaced with the new caller's
            /// From and Contact.
            /// </summary>
            private void _InviteReplacesServerTran_Terminated()
            {
                SipCall._InviteServerTransaction.Cancelled -= this._InviteReplacesServerTran_Cancelled;
                SipCall._InviteServerTransaction.Terminated -= this._InviteReplacesServerTran_Terminated;
                SipCall._InviteServerTransaction.StateChanged -= this._InviteReplacesServerTran_StateChanged;

                Replaces replaces = new Replaces(SipCall._InviteServerTransaction.TransactionInvite.Header[StandardHeader.Replaces]);

                SipDialog oldDialog = SipCall.DialogPool.GetDialog(replaces.CallId, replaces.FromTag, replaces.ToTag);
                if (oldDialog == null)
                {
                    throw new ApeException(
                           "Bug in Ape: Invite-Replaces was made. When retrieving the old dialog from the dialog pool by the call-id, from-tag and to-tag tags extracted from the replaces header, the dialog was not found and the pool returned null!",
                           new System.NullReferenceException()
                           );
                }

                SipCall.DialogPool.RemoveDialog(oldDialog);
                ByeRequestArgs arguments = new ByeRequestArgs(
                       oldDialog,
                       ("sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain),
                       SipCall.RemoteContact.Address,
                       SipCall.Direction,
                       new SipTransactionLayer.ReasonHeader(200, false, "Dialog replaced by INVITE-with-Replaces"));

                SendByeRequest(arguments);

                SipCall.RemoteLineId = SipUriConverter.SIPContactToNumber(SipCall._InviteServerTransaction.TransactionInvite.From.Address);

                if (SipCall._InviteServerTransaction.TransactionInvite.To != null)
                {
                    SipCall._To = SipUriConverter.SIPContactToNumber(SipCall._InviteServerTransaction.TransactionInvite.To.Address);
                }

                if (SipCall._InviteServerTransaction.TransactionInvite.From != null)
                {
                    SipCall._From = SipUriConverter.SIPContactToNumber(SipCall._InviteServerTransaction.TransactionInvite.From.Address);
                }

                // RemoteContact now points at the new caller, so later BYE, hold and re-INVITE
                // requests go to them.
                SipCall.RemoteContact = new Contact(SipCall._InviteServerTransaction.TransactionInvite.Header[StandardHeader.Contact]);
                SipCall._Direction = SipCallDirection.Incoming;

                SipCall._InviteServerTransaction.Dispose();
                SipCall._InviteServerTransaction = null;

                Ape.FireCallActivityEvent(SipCall, CallActivityType.StateChanged);
            }

            /// <summary>
            /// A failed takeover drops the new dialog and calls ReInvite. The Active and Held
            /// states implement ReInvite as a re-INVITE on the first pooled dialog, so the existing
            /// call carries on.
            /// </summary>
            private void _InviteReplacesServerTran_Cancelled()
            {
                SipCall.DialogPool.RemoveDialog(SipCall._InviteServerTransaction.TransactionDialog);
                SipCall._InviteServerTransaction.Dispose();
                SipCall._InviteServerTransaction = null;
                ReInvite();
            }

            #endregion

            /// <summary>
            /// A takeover starts only if the running client INVITE, if there is one, allows a new
            /// server transaction. That client is then told about the new transaction. Otherwise a
            /// 491 is sent, unless the request carries our own INVITE's CSeq. If that check throws,
            /// the exception is swallowed and nothing is sent.
            /// </summary>
            private void _HandleInviteReplaces(Request request)
            {
                if (SipCall.PermissionToInitiateNewServerTransaction())
                {
                    SipCall._InviteServerTransaction = new InviteServerTransaction(SipCall, null);
                    SipCall.NewServerTransactionInitiated(SipCall._InviteServerTransaction);

                    SipCall._InviteServerTransaction.Cancelled += this._InviteReplacesServerTran_Cancelled;
                    SipCall._InviteServerTransaction.Terminated += this._InviteReplacesServerTran_Terminated;
                    SipCall._InviteServerTransaction.StateChanged += this._InviteReplacesServerTran_StateChanged;

                    SipDialog dialog = new SipDialog(request);
                    SipCall.DialogPool.AddDialog(dialog);

                    SipCall._InviteServerTransaction.Transact(request);
                }
                else
                {
                    try
                    {
                        if (request.CSeq != SipCall._InviteClientTransaction.TransactionInvite.CSeq)
                        {
                            Send491RequestPending(request);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            #endregion

            #region Handle REFER

            #region Events

            /// <summary>
            /// Single teardown for a REFER. It unhooks the REFER events and, if present, the client
            /// INVITE started for the transfer, and nulls that field. It then disposes the REFER
            /// transaction and clears its field. Callers read what they need from both transactions
            /// before calling it.
            /// </summary>
            private void _CleanReferServerTransaction()
            {
                SipCall._ReferServerTransaction.Try -= this._ReferServerTransaction_Try;
                SipCall._ReferServerTransaction.Terminated -= this._ReferServerTransaction_Terminated;
                SipCall._ReferServerTransaction.Cancelled -= this._ReferServerTransaction_Cancelled;
                
                if (SipCall._InviteClientTransaction != null)
                {
                    SipCall._InviteClientTransaction.Cancelled -= this._InviteClientTransaction_Cancelled;
                    SipCall._InviteClientTransaction.Finished -= this._InviteClientTransaction_Terminated;

                    SipCall._InviteClientTransaction = null;
                }

                SipCall._ReferServerTransaction.Dispose();
                SipCall._ReferServerTransaction = null;
            }

            /// <summary>
            /// A failed REFER drops the transfer target's dialog. After cleanup, it re-INVITEs the
            /// original party on the remaining dialog.
            /// </summary>
            private void _ReferServerTransaction_Cancelled()
            {
                if (this.SipCall._InviteClientTransaction != null)
                {
                    SipCall.DialogPool.RemoveDialog(
                        this.SipCall._InviteClientTransaction.TransactionDialog);
                }

                _CleanReferServerTransaction();

                ReInvite();
            }

            /// <summary>
            /// Runs when a REFER completes. A BYE with reason 200 is queued on the REFER's dialog,
            /// addressed to the party that sent the REFER. The remote details switch to the
            /// transfer target taken from the client INVITE, and the call becomes Outgoing. The
            /// REFER dialog then leaves the pool.
            /// </summary>
            private void _ReferServerTransaction_Terminated()
            {
                ByeRequestArgs arguments = new ByeRequestArgs(
                    SipCall._ReferServerTransaction.TransactionDialog,
                    SipCall._ReferServerTransaction.TransactionRefer.From.Address,
                    SipCall._ReferServerTransaction.RemoteUri,
                    SipCall.Direction,
                    new SipTransactionLayer.ReasonHeader(200, false, "REFER completed"));

                SendByeRequest(arguments);

                // These reads must come before _CleanReferServerTransaction, which nulls
                // _InviteClientTransaction.
                SipCall.RemoteLineId = SipUriConverter.SIPContactToNumber(SipCall._InviteClientTransaction.TransactionInvite.To.Address);

                if (SipCall._InviteClientTransaction.TransactionInvite.From != null)
                {
                    SipCall._From = SipUriConverter.SIPContactToNumber(SipCall._InviteClientTransaction.TransactionInvite.From.Address);
                }

                if (SipCall._InviteClientTransaction.TransactionInvite.To != null)
                {
                    SipCall._To = SipUriConverter.SIPContactToNumber(SipCall._InviteClientTransaction.TransactionInvite.To.Address);
                }

                SipCall._Direction = SipCallDirection.Outgoing;

                SipCall.DialogPool.RemoveDialog(SipCall._ReferServerTransaction.TransactionDialog);
                _CleanReferServerTransaction();

                Ape.FireCallActivityEvent(SipCall, CallActivityType.StateChanged);
            }

            #region For outgoing client transaction

            /// <summary>
            /// When the transfer INVITE finishes, the target's contact becomes RemoteContact and
            /// the REFER transaction is asked to terminate. Any exception, for instance from a
            /// REFER field that is already null, is swallowed.
            /// </summary>
            private void _InviteClientTransaction_Terminated()
            {
                try
                {
                    SipCall.RemoteContact = SipCall._InviteClientTransaction.RemoteContact;
                    SipCall._ReferServerTransaction.Terminate();
                }
                catch
                {
                }
            }

            /// <summary>
            /// A failed transfer INVITE also cancels the REFER transaction. Exceptions are
            /// swallowed as in the success path.
            /// </summary>
            private void _InviteClientTransaction_Cancelled()
            {
                try
                {
                    SipCall._ReferServerTransaction.Cancel();
                }
                catch
                {
                }
            }

            #endregion

            /// <summary>
            /// Called when the REFER transaction acts on a Refer-To. If Refer-To suits a
            /// consultative transfer, its Replaces is put into INVITE header form; otherwise the
            /// INVITE is plain. A new dialog is pooled, and an INVITE to
            /// sip:&lt;target&gt;@&lt;unresolved domain&gt; starts. Its hold flag is set when the
            /// call is currently Held.
            /// </summary>
            private void _ReferServerTransaction_Try(ReferTo refer_to, string referred_by)
            {
                string replaces = string.Empty;

                if (refer_to.SuitableForConsultTransfer)
                {
                    replaces = refer_to.Replaces.InviteFormatHeader;
                }

                SipDialog new_dialog = new SipDialog();
                SipCall.DialogPool.AddDialog(new_dialog);

                InviteClientTransactionArgs args = new InviteClientTransactionArgs(
                    refer_to.RemoteLineId,
                    new_dialog,
                    replaces,
                    (SipCall.State == SipCallState.Held),
                    null,
                    "sip:" + refer_to.RemoteLineId + '@' + Ape.UnresolvedDomain);

                SipCall._InviteClientTransaction = new InviteClientScheduler(SipCall, args);

                SipCall._InviteClientTransaction.Cancelled += this._InviteClientTransaction_Cancelled;
                SipCall._InviteClientTransaction.Finished += this._InviteClientTransaction_Terminated;

                SipCall._InviteClientTransaction.BeginTask();
            }

            #endregion

            /// <summary>
            /// A REFER is accepted only if the running client INVITE, if any, permits a new server
            /// transaction; otherwise the peer gets 491. The transaction's Try, Terminated and
            /// Cancelled events then drive the transfer.
            /// </summary>
            private void _HandleRefer(Request request)
            {
                if (SipCall.PermissionToInitiateNewServerTransaction())
                {
                    SipCall._ReferServerTransaction = new ReferServerTransaction(SipCall);

                    SipCall._ReferServerTransaction.Try += this._ReferServerTransaction_Try;
                    SipCall._ReferServerTransaction.Terminated += this._ReferServerTransaction_Terminated;
                    SipCall._ReferServerTransaction.Cancelled += this._ReferServerTransaction_Cancelled;
                    SipCall.NewServerTransactionInitiated(SipCall._ReferServerTransaction);

                    SipCall._ReferServerTransaction.Transact(request);
                }
                else
                {
                    Send491RequestPending(request);
                }
            }
            #endregion

            public override void OnRequest(Request request)
            {
                switch (request.Method)
                {
                    case SipMethod.Bye:
                        // A BYE is confirmed at once and its dialog removed. The call ends only
                        // when no dialog remains. Example: with the peer's and the music server's
                        // dialogs pooled, a BYE from the music server leaves one dialog and the
                        // call stays up.
                        this.ConfirmRequest200Ok(request);

                        SipDialog dialog = new SipDialog(request);
                        SipCall.DialogPool.RemoveDialog(dialog);

                        if (SipCall.DialogPool.DialogCount == 0)
                        {
                            ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                        }

                        break;
                    case SipMethod.Invite:
                        // With no server INVITE running, the cases are these. If a REFER is
                        // running, a running transfer INVITE is cancelled with cause 0xC8 and
                        // nothing more is done for the new INVITE. If no REFER is running and a
                        // client INVITE is in progress, a matching CSeq gets 482 and any other
                        // gets 491. Otherwise a Replaces header chooses the takeover path, and
                        // anything else is a plain re-INVITE.
                        if (SipCall._InviteServerTransaction == null)
                        {
                            if (SipCall._ReferServerTransaction != null)
                            {
                                if (SipCall._InviteClientTransaction != null)
                                {
                                    // When there's a collision in a REFER/re-INVITE: the winner dropped the REFER, performed the re-INVITE (via consultative transfer,
                                    // it seems), and the incoming re-INVITE arrived. Because the CLF does not send 200 OK for BYE until the activate, we don't have to worry
                                    // to ruin a transaction already in progress. The INVITE transaction will be dropped.

                                    try
                                    {
                                        SipCall._InviteClientTransaction.Cancel(new SipTransactionLayer.ReasonHeader(0xC8, false, "REFER"));
                                    }
                                    catch
                                    {
                                    }

                                }
                            }
                            else
                            {
                                if (this.SipCall.InviteClientTransactionInProgress)
                                {
                                    if (this.SipCall._InviteClientTransaction.TransactionInvite != null && // cannot dispossess the invite client transactions within cancelling one another from this state machine
                                        this.SipCall._InviteClientTransaction.TransactionInvite.CSeq == request.CSeq)
                                    {
                                        this.Send482LoopDetected(request);
                                    }
                                    else
                                    {
                                        this.Send491RequestPending(request);
                                    }
                                }
                                else
                                {
                                    Replaces updateReplaces = new Replaces(request.Header[StandardHeader.Replaces]);

                                    if (updateReplaces.Valid)
                                    {
                                        this._HandleInviteReplaces(request);
                                    }
                                    else
                                    {
                                        this._HandleInvite(request);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A server INVITE is already running. A request with the same CSeq is
                            // treated as a retransmission and ignored here, while a different one
                            // gets 491.
                            try
                            {
                                if (SipCall._InviteServerTransaction.TransactionInvite == null ||
                                    SipCall._InviteServerTransaction.TransactionInvite.CSeq != request.CSeq)
                                {
                                    Send491RequestPending(request);
                                }
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case SipMethod.Refer:
                        // REFER follows the same rule. One starts if none is running, a repeat of
                        // the running REFER's CSeq is ignored, and any other REFER gets 491.
                        if (SipCall._ReferServerTransaction == null)
                        {
                            _HandleRefer(request);
                        }
                        else
                        {
                            try
                            {
                                if (SipCall._ReferServerTransaction.TransactionRefer.CSeq != request.CSeq)
                                {
                                    Send491RequestPending(request);
                                }
                            }
                            catch
                            {
                            }
                        }
                        break;
                    default:

                        // Assuming that this will never happen, because the only way for a call either not to be terminated or to be in the early state 
                        // would be for it to have crashed in mid-transition. If this happens, it will eventually send out a 200 OK, which 
                        // will be eventually translated into an Ack, which will be sent to this state via this function. Even if this were not 
                        // the case, performing 200 OK again on an established call will have no effect, so I am not going to protect it from happening.

                        if (request.Method != SipMethod.Ack) // NON-STANDARD: no 200 OK is ever sent back for an ACK.
                        {
                            ConfirmRequest200Ok(request);
                        }

                        break;
                }
            }

            #endregion Invite async handling

            #region Actions

            /// <summary>
            /// Causes a SipCall to perform a hash-up
            /// </summary>
            /// <param name="timeout_ms"></param>
            /// <returns></returns>
            public override bool HangUp(int timeout_ms)
            {
                // The default reason is cause 16 with the cause-code flag set.
                return HangUp(timeout_ms, new SipTransactionLayer.ReasonHeader(
                    16, // 0x10
                    true, // Cause code present
                    "Normal call termination"));
            }

            /// <summary>
            /// Refuses while an incoming INVITE transaction runs or the music INVITE is still in
            /// progress. Otherwise it cancels any running client INVITE, queues a BYE for a music
            /// leg, queues a BYE with the given reason on the first pooled dialog, and moves to
            /// Terminated. It returns true without waiting. The BYE args capture their dialogs
            /// before TerminateCall empties the pool.
            /// </summary>
            public bool HangUp(int timeout_ms, SipTransactionLayer.ReasonHeader reason)
            {
                // Don't terminate the call if somebody's transferred us a call.
                if (SipCall._InviteServerTransaction != null)
                {
                    return false;
                }
                else
                {
                    if (SipCall._MohInviteClientTransaction != null && SipCall._MohInviteClientTransaction.InProgress)
                    {
                        return false;
                    }

                    if (SipCall._InviteClientTransaction != null)
                    {
                        try
                        {
                            SipCall._InviteClientTransaction.Cancel(reason);
                        }
                        catch
                        {
                        }
                    }

                    if (SipCall._MohInviteClientTransaction != null)
                    {
                        ByeRequestArgs args = new ByeRequestArgs(
                            SipCall._MohInviteClientTransaction.TransactionDialog,
                            "sip:" + Ape.MohExtension + '@' + Ape.UnresolvedDomain,
                            SipCall._MohInviteClientTransaction.RemoteContact.Address,
                            SipCallDirection.Outgoing,
                            new SipTransactionLayer.ReasonHeader(
                                16, // 0x10
                                true, // Cause code present
                                "Hanging up call, so no need for Music-on-Hold"
                            )
                        );

                        SendByeRequest(args);
                    }

                    SipDialog dialog = SipCall.DialogPool.GetDialog();

                    if (dialog != null)
                    {
                        string remoteURI = (SipCall.RemoteContact != null) ? SipCall.RemoteContact.Address : "";
                        ByeRequestArgs args = new ByeRequestArgs(
                            dialog,
                            "sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain,
                            remoteURI,
                            SipCall.Direction,
                            reason
                        );
                        SendByeRequest(args);
                    }

                    ChangeState(SipCall.StateContainer[SipCallState.Terminated]);

                    return true;
                }
            }

            #endregion

            #region Handler constructors

            public ReInviterStateBase(SipCall sip_call, SipCallState call_state)
                : base(sip_call, call_state)
            {
            }
            #endregion
        }

        #endregion

        #region HoldController

        /// <summary>
        /// Adds hold to established calls. Without a music extension, a hold is a single re-INVITE
        /// with the hold flag on the first dialog. With one, a music INVITE starts first, and its
        /// Hold callback runs the hold re-INVITE using the music server's session description, so
        /// the peer is connected to the music. A failed hold hangs up the call.
        /// </summary>
        protected class HoldController : ReInviterStateBase
        {
            #region HOLD

            #region Held State entry immediate treatment

            /// <summary>
            /// Holds the answer SDP from the last successful hold re-INVITE. The music
            /// transaction's Hold callback returns it as the SDP for its ACK.
            /// </summary>
            Independentsoft.Sip.Sdp.SessionDescription _PendingAnswerSessionDescription = null;

            #endregion

            #region Transaction Events

            /// <summary>
            /// Unhooks every handler that the hold paths may have attached, then frees the field
            /// for the next re-INVITE. Removing a handler that was never attached has no effect on
            /// a C# event.
            /// </summary>
            private void _CleanupInviteClientTransaction()
            {
                SipCall._InviteClientTransaction.Finished -= this._InviteClientTran_Terminated;

                SipCall._InviteClientTransaction.Finished -= this._HoldInviteClientTran_Teminated;

                SipCall._InviteClientTransaction.Cancelled -= this._InviteClientTran_Cancelled;

                SipCall._InviteClientTransaction = null;
            }

            /// <summary>
            /// A cancelled hold re-INVITE counts as a failed hold, which hangs up.
            /// </summary>
            private void _InviteClientTran_Cancelled()
            {
                this._CleanupInviteClientTransaction();
                OnHoldFailure();
            }

            private void _InviteClientTran_Terminated()
            {
                this._CleanupInviteClientTransaction();
            }

            /// <summary>
            /// Unhooks the three music events and removes the music dialog from the pool. The
            /// _MohInviteClientTransaction field itself is not cleared here.
            /// </summary>
            private void _CleanupMohTransaction()
            {
                SipCall._MohInviteClientTransaction.Cancelled -= this._MohInviteClientTransaction_Cancelled;
                SipCall._MohInviteClientTransaction.Terminated -= this._MohInviteClientTransaction_Terminated;
                SipCall._MohInviteClientTransaction.Hold -= this._MohInviteClientTransaction_Hold;
                SipCall.DialogPool.RemoveDialog(SipCall._MohInviteClientTransaction.TransactionDialog);
                // Out of the pool the music leg no longer keeps the call up, but the call still
                // takes its requests, so the music server's own BYE gets 200 rather than 481.
                SipCall.RequireRequest(SipCall._MohInviteClientTransaction.TransactionDialog);
            }

            /// <summary>
            /// The music transaction calls this with the music server's offer. It runs the hold
            /// re-INVITE with that SDP and waits up to 10000 ms. It returns true only when the call
            /// reached Held and an answer SDP was captured, and that SDP is handed back for the
            /// music ACK.
            /// </summary>
            private bool _MohInviteClientTransaction_Hold(Misc.UASSdpHandler uas_sdp_handler, out Independentsoft.Sip.Sdp.SessionDescription ack_sdp)
            {
                ack_sdp = null;

                if (this._DoHold(10000, uas_sdp_handler.SessionDescription))
                {
                    ack_sdp = _PendingAnswerSessionDescription;
                    return (_PendingAnswerSessionDescription != null);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// When the music INVITE ends, the music leg's events are unhooked and its dialog is
            /// removed from the pool.
            /// </summary>
            private void _MohInviteClientTransaction_Terminated()
            {
                _CleanupMohTransaction();
            }

            /// <summary>
            /// After any pending hold re-INVITE is cancelled with cause 41, the music leg is
            /// cleaned up and cleared. A plain hold without music is then tried asynchronously,
            /// with timeout 0 and no SDP.
            /// </summary>
            private void _MohInviteClientTransaction_Cancelled()
            {
                // Cancel wait on whoever is calling Hold().
                try
                {
                    if (this.SipCall._InviteClientTransaction != null)
                    {
                        this.SipCall._InviteClientTransaction.Cancel(
                            new SipTransactionLayer.ReasonHeader(41, true, // Temporary Failure
                            "Music-on-Hold failed"));
                    }
                }
                catch
                {
                }

                _CleanupMohTransaction();

                SipCall._MohInviteClientTransaction = null;

                _DoHold(0, null);
            }
            #endregion

            #region Event Handlers

            /// <summary>
            /// The answer SDP is saved before cleanup nulls the transaction field. OnHoldSuccess
            /// then moves to Held; the Held state overrides it to do nothing.
            /// </summary>
            private void _HoldInviteClientTran_Teminated()
            {
                this._PendingAnswerSessionDescription = SipCall._InviteClientTransaction.AnswerSdp;

                this._CleanupInviteClientTransaction();

                OnHoldSuccess();
            }
            #endregion

            #region Actions
            /// <summary>
            /// Starts a hold re-INVITE on the first pooled dialog when no client INVITE runs, with
            /// the hold flag set and the given SDP. It waits up to timeout_ms on TaskCompleted and
            /// succeeds only if the call is then Held. With timeout 0 the wait returns at once, so
            /// an asynchronous hold reports false while it may still succeed.
            /// </summary>
            private bool _DoHold(int timeout_ms, Independentsoft.Sip.Sdp.SessionDescription sdp_to_use)
            {
                SipDialog dialog = SipCall.DialogPool.GetDialog();
                if (dialog != null && SipCall._InviteClientTransaction == null)
                {
                    string remoteUri = (SipCall.RemoteContact != null) ? SipCall.RemoteContact.Address : "sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain;
                    InviteClientTransactionArgs args = new InviteClientTransactionArgs(
                        SipCall.RemoteLineId,
                        dialog,
                        string.Empty,
                        true,
                        sdp_to_use,
                        remoteUri);

                    SipCall._InviteClientTransaction = new InviteClientScheduler(SipCall, args);

                    SipCall._InviteClientTransaction.Finished += this._HoldInviteClientTran_Teminated;
                    SipCall._InviteClientTransaction.Cancelled += this._InviteClientTran_Cancelled;

                    SipCall._InviteClientTransaction.BeginTask();

                    SipCall._InviteClientTransaction.TaskCompleted.WaitOne(timeout_ms, false);

                    // If the INVITE transaction is left terminated in a faulty state, switching to active state will fail. A fault during a 
                    // terminated transition will close the connection and perform a ChangeState to the terminated state. Here, if the 
                    // INVITE transaction terminated unsuccessfully, the transaction will fail.

                    return (SipCall.State == SipCallState.Held);
                }
                else
                {
                    ApplicationLog<ApeLogCategories>.WriteEntry(
                        "Attempt to un-hold on a released dialog. Call is terminated.",
                        LogDetailLevel.Critical,
                        ApeLogCategories.APE,
                        0,
                        EventLogEntryType.Error);

                    // If no dialog is left, or a transaction is already running, the hold fails,
                    // and OnHoldFailure hangs up the call.
                    OnHoldFailure();
                    return false;
                }
            }

            /// <summary>
            /// Only one music leg at a time. If the peer already holds us, no music server is
            /// called: the call switches to Held and that state's ReInvite runs. Otherwise a music
            /// INVITE is lodged on a new pooled dialog towards the music extension, and its Hold
            /// callback performs the real hold. This method waits up to timeout_ms for that capsule
            /// and reports whether the call is Held.
            /// </summary>
            private bool _DoMohHold(int timeout_ms)
            {
                if (SipCall._MohInviteClientTransaction == null)
                {
                    // Remote Party has indicated that he is Holding us, then simply play Music.
                    if (SipCall._IsHeldByRemoteParty)
                    {
                        // FIX: For some reason the FSM doesn't trigger the entry-context when SendReInviteRequest is used
                        this.ChangeState(SipCall._StateContainer[SipCallState.Held]);
                        ((HeldSipCallState)SipCall.CurrentState).ReInvite();
                        return true;
                    }

                    SipCall._MohInviteClientTransaction = new MohInviteClientTransaction(SipCall);

                    SipCall._MohInviteClientTransaction.Cancelled += this._MohInviteClientTransaction_Cancelled;
                    SipCall._MohInviteClientTransaction.Terminated += this._MohInviteClientTransaction_Terminated;
                    SipCall._MohInviteClientTransaction.Hold += this._MohInviteClientTransaction_Hold;

                    SipDialog dialog = new SipDialog();

                    SipCall.DialogPool.AddDialog(dialog);

                    MohInviteClientTransactionArgs args = new MohInviteClientTransactionArgs(
                        Ape.MohExtension,
                        dialog);

                    SipCall._MohInviteClientTransaction.LodgeTransaction(args);
                    SipCall._MohInviteClientTransaction.TransactionCapsule.CallCompletedEvent.WaitOne(timeout_ms, false);

                    return (SipCall.State == SipCallState.Held);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Entry point for Hold. It refuses while a client INVITE runs, and takes the music
            /// path only when Ape.MohExtension is non-empty.
            /// </summary>
            protected bool InitiateHold(int timeout_ms)
            {
                if (SipCall._InviteClientTransaction == null)
                {
                    if (String.IsNullOrEmpty(Ape.MohExtension))
                    {
                        return this._DoHold(timeout_ms, null);
                    }
                    else
                    {
                        return _DoMohHold(timeout_ms);
                    }

                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// The default moves the call to Held. Held overrides this because it is already in
            /// that state.
            /// </summary>
            protected virtual void OnHoldSuccess()
            {
                ChangeState(SipCall.StateContainer[SipCallState.Held]);
            }

            protected virtual void OnHoldFailure()
            {
                ApplicationLog<ApeLogCategories>.WriteEntry("Dropping call due to hold attempt failing.", LogDetailLevel.ExternalMessage, ApeLogCategories.SIPProtocol, 0, EventLogEntryType.Information);
                // A failed hold drops the whole call, not just the hold: the peer gets a BYE.
                HangUp(0);
            }
            #endregion

            #region Handler constructors

            public HoldController(SipCall sip_call, SipCallState call_state)
                : base(sip_call, call_state)
            {
            }
            #endregion
            #endregion
        }

        #endregion

        #region HeldSipCallState

        /// <summary>
        /// Represents the Hold State
        /// </summary>
        protected class HeldSipCallState : HoldController
        {
            #region UNHOLD

            #region The escape algorithm

            /// <summary>
            /// Percent-encodes characters that would break the Replaces parameter inside a Refer-To
            /// URI. The % sign is replaced first, so the % signs added by later replacements are
            /// not encoded again. Example: "a.b;" becomes "a%2eb%3b". Null or empty input comes
            /// back unchanged.
            /// </summary>
            private string _EscapseString(string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return s;
                }
                else
                {
                    string escaped = s.Replace("%", "%25");
                    escaped = escaped.Replace("+", "%2b");
                    escaped = escaped.Replace("@", "%40");
                    escaped = escaped.Replace(";", "%3b");
                    escaped = escaped.Replace(":", "%3a");
                    escaped = escaped.Replace(",", "%2c");
                    escaped = escaped.Replace(".", "%2e");
                    escaped = escaped.Replace(" ", "%20");
                    escaped = escaped.Replace("*", "%2a");
                    escaped = escaped.Replace("/", "%2f");
                    escaped = escaped.Replace("\\", "%5c");
                    escaped = escaped.Replace("?", "%3f");
                    escaped = escaped.Replace("!", "%21");
                    escaped = escaped.Replace("=", "%3d");

                    return escaped;
                }
            }
            #endregion

            /// <summary>
            /// Ends the music leg, if any, with a BYE carrying reason 0xc8. The dialog and contact
            /// are copied into the args before the field is cleared.
            /// </summary>
            private void _TerminateMohSession()
            {
                if (SipCall._MohInviteClientTransaction != null)
                {
                    ByeRequestArgs args = new ByeRequestArgs(
                        SipCall._MohInviteClientTransaction.TransactionDialog,
                        "sip:" + Ape.MohExtension + '@' + Ape.UnresolvedDomain,
                        SipCall._MohInviteClientTransaction.RemoteContact.Address,
                        SipCallDirection.Outgoing,
                        new SipTransactionLayer.ReasonHeader(
                            0xc8, // 200
                            false,
                            "Music-on-Hold no longer needed"));

                    // by rewiring it to null before handing off args to SendByeRequest
                    // _MohInviteClientTransaction shouldn't get disposed.
                    SipCall._MohInviteClientTransaction = null;

                    SendByeRequest(args);
                }
            }

            /// <summary>
            /// Runs on the sender queue and builds the REFER to the remote party. Refer-To is the
            /// target URI with the escaped Replaces query appended, for example
            /// &lt;sip:2000@domain?Replaces=...&gt;, and Referred-By names the local user. The
            /// request is recorded in _ReferRequest so that a looped copy is recognised. It is then
            /// sent and waited on for a final response, and if sending or waiting throws, the
            /// referring state is reset.
            /// </summary>
            private MethodInvocationResult _Refer(ICallbackCapsuleArgs args)
            {
                ReferRequestArgs convertedArgs = args as ReferRequestArgs;

                Refer refer = new Refer();

                string remoteUri = (SipCall.RemoteContact != null) ? SipCall.RemoteContact.Address : ("sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain);
                refer.Uri = remoteUri;
                refer.From = new ContactInfo("sip:" + Ape.UserName + '@' + Ape.UnresolvedDomain);
                refer.To = new ContactInfo("sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain);
                refer.ReferTo = "<" + convertedArgs.ReferTo + convertedArgs.Replaces + ">";
                refer.ReferredBy = "<sip:" + Ape.UserName + '@' + Ape.UnresolvedDomain + ">";
                refer.Contact = Ape.TransactionLayer.CreateLocalContact();
                refer.Supported = "replaces";
                refer.Allow = "INVITE, ACK, CANCEL, BYE, REFER, SUBSCRIBE";

                convertedArgs.Dialog.SetRequest(refer, SipCall._Direction);
                _ReferRequest = refer;

                try
                {
                    Ape.TransactionLayer.SendRequest(refer, convertedArgs.Dialog.RouteSet).WaitForFinalTaskResponse();
                }
                catch
                {
                    this._IsReferring = false;
                    this._ReferRequest = null;
                }

                return new MethodInvocationResult();
            }

            /// <summary>
            /// Marks the call as referring before queueing, so INVITE, REFER and UnHold are refused
            /// from then on. With no dialog left, the flag is reset, the failure logged and the
            /// call terminated.
            /// </summary>
            private void _SendRefer(string refer_to, string replaces)
            {
                _IsReferring = true;
                SipDialog dialog = SipCall.DialogPool.GetDialog();
                if (dialog != null)
                {
                    CallbackCapsule capsule = new CallbackCapsule(
                        _Refer,
                        new ReferRequestArgs(refer_to, replaces, dialog),
                        null);

                    Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
                }
                else
                {
                    _IsReferring = false;
                    _ReferRequest = null;
                    ApplicationLog<ApeLogCategories>.WriteEntry(
                        "Attempt to REFER on a released dialog. Call is terminated.",
                        LogDetailLevel.Critical,
                        ApeLogCategories.APE,
                        0,
                        EventLogEntryType.Error);

                    ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                }
            }

            /// <summary>
            /// The 200 OK and the hang-up run in the same queue step, so the final NOTIFY is
            /// confirmed before the BYE is queued.
            /// </summary>
            private MethodInvocationResult _200OkRequestConfirmationAndHangup(ICallbackCapsuleArgs args)
            {
                RequestAndReasonArgs convertedArgs = args as RequestAndReasonArgs;
                Ape.TransactionLayer.SendResponse200_OK(convertedArgs.Request);
                
                this.HangUp(0, convertedArgs.Reason);
                return new MethodInvocationResult();
            }
            
            /// <summary>
            /// Sends back a 200 OK for the request and then hangs up the call
            /// </summary>
            /// <param name="request"></param>
            private void _confirmRequest200OkAndHangup(Request request, SipTransactionLayer.ReasonHeader hangupReason)
            {
                CallbackCapsule capsule = new CallbackCapsule(
                    this._200OkRequestConfirmationAndHangup,
                    new RequestAndReasonArgs(request, hangupReason),
                    null);

                Ape.SipMessageDispatcher.SenderQueue.PushBack(capsule);
            }

            #region Action overrides

            /// <summary>
            /// Spaces are stripped from the target, so "20 00" becomes "2000". A REFER is sent only
            /// when no client INVITE, server INVITE or REFER transaction is running. True means the
            /// REFER was queued, not that the transfer succeeded.
            /// </summary>
            public override bool BlindTransfer(int timeout_ms, string refer_to_ext)
            {
                if (refer_to_ext != null)
                {
                    refer_to_ext = refer_to_ext.Replace(" ", "");
                }

                if (SipCall._InviteClientTransaction == null && SipCall._InviteServerTransaction == null && SipCall._ReferServerTransaction == null)
                {
                    _SendRefer("sip:" + refer_to_ext + '@' + Ape.UnresolvedDomain, string.Empty);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// If the consultation call is still Early, it is hung up and a blind transfer to its
            /// number is made instead. Otherwise, with no transaction running on either call, a
            /// REFER to the consultation call's remote URI is sent. The REFER carries a Replaces
            /// value built from that call's first dialog.
            /// </summary>
            public override bool ConsultativeTransfer(int timeout_ms, SipCall refer_to_call)
            {
                string refer_to = refer_to_call.RemoteLineId;

                if (refer_to_call.State == SipCallState.Early)
                {
                    refer_to_call.HangUp(0);
                    return BlindTransfer(timeout_ms, refer_to);
                }
                else if (SipCall._InviteClientTransaction == null
                    && SipCall._InviteServerTransaction == null
                    && SipCall._ReferServerTransaction == null
                    && refer_to_call._InviteClientTransaction == null
                    && refer_to_call._InviteServerTransaction == null
                    && refer_to_call._ReferServerTransaction == null
                    )
                {
                    SipDialog new_call_dialog = refer_to_call.DialogPool.GetDialog();

                    string replaces = string.Empty;

                    // For an incoming consultation call, the dialog's FromTag is written as to-tag
                    // and its ToTag as from-tag; an outgoing call keeps the names. Example,
                    // incoming, with CallId c1, FromTag f and ToTag t:
                    // ?Replaces=c1%3bto-tag%3df%3bfrom-tag%3dt.
                    if (refer_to_call.Direction == SipCallDirection.Incoming)
                    {
                        replaces = "?Replaces="
                            + _EscapseString(new_call_dialog.CallId + ';')
                            + "to-tag"
                            + _EscapseString("=" + new_call_dialog.FromTag + ';')
                            + "from-tag"
                            + _EscapseString("=" + new_call_dialog.ToTag);
                    }
                    else
                    {
                        replaces = "?Replaces="
                            + _EscapseString(new_call_dialog.CallId + ';')
                            + "to-tag"
                            + _EscapseString("=" + new_call_dialog.ToTag + ';')
                            + "from-tag"
                            + _EscapseString("=" + new_call_dialog.FromTag);
                    }

                    _SendRefer(refer_to_call.RemoteUri, replaces);
                    return true;
                }

                // A running transaction on either call blocks the REFER: nothing is sent.
                return false;
            }
            #endregion
            #endregion

            #region Handle re-INVITE
            /// <summary>
            /// Detaches this state from the current client INVITE transaction
            /// </summary>
            private void _Cleanup()
            {
                // Unhooks both Finished handlers this state may attach, for re-INVITE and for
                // unhold, plus Cancelled, then frees the field.
                SipCall._InviteClientTransaction.Finished -= this._ReInviteClientTran_Terminated;
                SipCall._InviteClientTransaction.Finished -= this._UnHoldInviteClientTran_Terminated;
                SipCall._InviteClientTransaction.Cancelled -= this._ReInviteClientTran_Cancelled;

                SipCall._InviteClientTransaction = null;
            }

            /// <summary>
            /// Raised when a client re-INVITE transaction has been cancelled
            /// </summary>
            private void _ReInviteClientTran_Cancelled()
            {
                // A failed re-INVITE or unhold drops the whole call.
                ApplicationLog<ApeLogCategories>.WriteEntry("_ReInviteClientTran_Cancelled. This means Unhold or _DoMohHold is cancelled. Dropping the call.", LogDetailLevel.ExternalMessage, ApeLogCategories.SIPProtocol, 0, EventLogEntryType.Warning);
                _Cleanup();
                HangUp(0);
            }



            /// <summary>
            /// Raised when a client re-INVITE transaction has terminated, but content 
            /// remained unchanged (end of a regular call)
            /// </summary>
            private void _ReInviteClientTran_Terminated()
            {
                _Cleanup();
            }

            /// <summary>
            /// Sends a re-INVITE with the hold flag on the first dialog when no client INVITE runs.
            /// The SDP cached from the music leg is offered once and then cleared, so a later
            /// re-INVITE passes null. Without a dialog, the call is terminated.
            /// </summary>
            protected override void ReInvite()
            {
                if (SipCall._InviteClientTransaction == null)
                {
                    SipDialog dialog = SipCall.DialogPool.GetDialog();

                    if (dialog != null)
                    {
                        string remoteUri = (SipCall.RemoteContact != null) ? SipCall.RemoteContact.Address : "sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain;
                        InviteClientTransactionArgs args = new InviteClientTransactionArgs(
                            SipCall.RemoteLineId,
                            dialog,
                            string.Empty,
                            true,
                            _CachedMohSdp,
                            remoteUri);

                        _CachedMohSdp = null;

                        SipCall._InviteClientTransaction = new InviteClientScheduler(SipCall, args);

                        SipCall._InviteClientTransaction.Finished += this._ReInviteClientTran_Terminated;
                        SipCall._InviteClientTransaction.Cancelled += this._ReInviteClientTran_Cancelled;

                        SipCall._InviteClientTransaction.BeginTask();
                    }
                    else
                    {
                        ApplicationLog<ApeLogCategories>.WriteEntry(
                            "Attempt to re-INVITE on a released dialog. Call is terminated.",
                            LogDetailLevel.Critical,
                            ApeLogCategories.APE,
                            0,
                            EventLogEntryType.Error);

                        ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                    }
                }
            }
            #endregion

            #region Handling responses for:
            // re-INVITE: Hold or UnHold disposes the transaction
            private void _UnHoldInviteClientTran_Terminated()
            {
                _Cleanup();
                // Music is stopped only after the unhold re-INVITE succeeded; a failed unhold hangs
                // up the call, music leg included.
                _TerminateMohSession();
                ChangeState(SipCall.StateContainer[SipCallState.Active]);
            }

            /// <summary>
            /// Refused while a REFER is in progress or a client INVITE runs. Otherwise a re-INVITE
            /// without the hold flag starts on the first dialog. timeout_ms is not used, and the
            /// result is the call state right after BeginTask returns. Without a dialog, the call
            /// is terminated and false returned.
            /// </summary>
            public override bool UnHold(int timeout_ms)
            {
                if (_IsReferring)
                {
                    return false;
                }

                if (SipCall._InviteClientTransaction == null)
                {
                    SipDialog dialog = SipCall.DialogPool.GetDialog();

                    if (dialog != null)
                    {
                        string remoteUri = (SipCall.RemoteContact != null) ? SipCall.RemoteContact.Address : "sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain;
                        InviteClientTransactionArgs args = new InviteClientTransactionArgs(
                            SipCall.RemoteLineId,
                            dialog,
                            string.Empty,
                            false,
                            null,
                            remoteUri);

                        SipCall._InviteClientTransaction = new InviteClientScheduler(SipCall, args);

                        SipCall._InviteClientTransaction.Finished += this._UnHoldInviteClientTran_Terminated;
                        SipCall._InviteClientTransaction.Cancelled += this._ReInviteClientTran_Cancelled;

                        SipCall._InviteClientTransaction.BeginTask();
                    }
                    else
                    {
                        ApplicationLog<ApeLogCategories>.WriteEntry(
                            "Attempt to un-hold on a released dialog. Call is terminated.",
                            LogDetailLevel.Critical,
                            ApeLogCategories.APE,
                            0,
                            EventLogEntryType.Error);

                        ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                        return false;
                    }

                    return (SipCall.State == SipCallState.Active);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Runs after the peer re-INVITEs us while we are held, if music is configured. The old
            /// music leg is ended. If the peer's offer holds us, no music restarts; otherwise a new
            /// hold begins without waiting.
            /// </summary>
            protected override void OnReInviteServerTranTerminated()
            {
                if (!String.IsNullOrEmpty(Ape.MohExtension))
                {
                    this._TerminateMohSession();

                    // Remote party has put us on hold, don't play Music
                    if (SipCall.IsHeldByRemoteParty)
                    {
                        return;
                    }
                    this.InitiateHold(0);
                }
            }

            /// <summary>
            /// Override to complete Moh Invite Client Transaction before entering this state.
            /// </summary>
            public override void OnStateActivated()
            {
                // The music leg's SDP is captured on entry so that ReInvite can offer it.
                if (SipCall._MohInviteClientTransaction != null)
                {
                    _CachedMohSdp = SipCall._MohInviteClientTransaction.MohSdp;
                }
                base.OnStateActivated();
            }

            /// <summary>
            /// The call is already Held, so the base move to Held is skipped.
            /// </summary>
            protected override void OnHoldSuccess()
            {
            }

            #endregion

            /// <summary>
            /// While a REFER is in progress, refer NOTIFYs, INVITEs and REFERs are handled here.
            /// All other requests, and these requests when no REFER is in progress, go to the
            /// established-call handling.
            /// </summary>
            public override void OnRequest(Request request)
            {
                switch (request.Method)
                {
                    case SipMethod.Notify:
                        // A refer NOTIFY whose Subscription-State says terminated and whose body
                        // contains 200 OK, compared in lowercase, means the transfer succeeded. It
                        // is confirmed, and the call is hung up with reason 200. Any other refer
                        // NOTIFY is confirmed and its sipfrag status line parsed.
                        string eventHeader = request.Header[Independentsoft.Sip.StandardHeader.Event];
                        if (!String.IsNullOrEmpty(eventHeader) && eventHeader.ToLower().Contains("refer"))
                        {
                            if (_IsReferring)
                            {
                                string subs_state = request.Header[StandardHeader.SubscriptionState];
                                if (!string.IsNullOrEmpty(subs_state))
                                {
                                    if (subs_state.ToLower().Contains("terminated") &&
                                        request.Body.ToLower().Contains("200 ok"))
                                    {
                                        this._confirmRequest200OkAndHangup(request, new SipTransactionLayer.ReasonHeader(
                                            0xc8,
                                            false,
                                            "REFER was successful"));
                                        return;
                                    }
                                }

                                ConfirmRequest200Ok(request);

                                if (String.IsNullOrEmpty(request.Body))
                                {
                                    return;
                                }

                                Match responseMatch = _SIPFRAGRegex.Match(request.Body);
                                if (!responseMatch.Success)
                                {
                                    return;
                                }

                                responseMatch.Result("${response}");
                                // Example: "SIP/2.0 100 Trying" gives 100, below 400, so nothing
                                // changes. "SIP/2.0 487 Request Terminated" (0x1e7 is 487) hangs
                                // up. "SIP/2.0 486 Busy Here" abandons the REFER and leaves the
                                // call held.
                                int responseCode = int.Parse(responseMatch.Result("${code}"));

                                if (responseCode < 400)
                                {
                                }
                                else if (responseCode == 0x1e7) // Request Terminated
                                {
                                    this.HangUp(0, new SipTransactionLayer.ReasonHeader(
                                        0x1e7,
                                        false,
                                        "NOTIFY indicates REFER failed"));
                                }
                                else // Any other failure: the REFER is abandoned.
                                {
                                    _IsReferring = false;
                                    _ReferRequest = null;
                                }
                            }
                            else
                            {
                                base.OnRequest(request);
                            }
                        }
                        else
                        {
                            base.OnRequest(request);
                        }

                        break;
                    case SipMethod.Invite:
                        // A peer INVITE during our REFER is refused with 491.
                        if (_IsReferring)
                        {
                            Send491RequestPending(request);
                        }
                        else
                        {
                            base.OnRequest(request);
                        }
                        break;
                    case SipMethod.Refer:
                        // A REFER with the same CSeq as ours is our own coming back and gets 482;
                        // any other REFER gets 491.
                        if (_IsReferring)
                        {
                            if (this._ReferRequest != null && _ReferRequest.CSeq == request.CSeq)
                            {
                                Send482LoopDetected(request);
                            }
                            else
                            {
                                Send491RequestPending(request);
                            }
                        }
                        else
                        {
                            base.OnRequest(request);
                        }
                        break;
                    default:
                        base.OnRequest(request);
                        break;
                }
            }

            public override bool IsReferring
            { get { return this._IsReferring; } }

            /// <summary>
            /// The Held state. Besides the hold handling from HoldController, it owns unhold, the
            /// music leg, and blind and consultative transfer through REFER. Those transfers are
            /// overridden only here, so they are available only while the call is held.
            /// </summary>
            public HeldSipCallState(SipCall sip_call)
                : base(sip_call, SipCallState.Held)
            {
            }
            #region Properties
            /// <summary>
            /// Set when a REFER is queued and cleared only when it fails. While set, peer INVITE
            /// and REFER are refused and UnHold returns false.
            /// </summary>
            private bool _IsReferring = false;
            /// <summary>
            /// The last REFER sent, kept so that a REFER arriving with its CSeq is answered with
            /// 482.
            /// </summary>
            private Refer _ReferRequest = null;
            #endregion

            #region ESCAPE/UNESCAPE

            /// <summary>
            /// Matches a whole sipfrag status line: SIP/2.0, a numeric code, one space, then a
            /// reason made of word characters, spaces, backslashes or slashes, with only CR or LF
            /// after it. A body with headers after the status line does not match, and the NOTIFY
            /// is then only confirmed.
            /// </summary>
            private static Regex _SIPFRAGRegex = new Regex("^(SIP/2\\.0 ){1}(?<code>\\d+){1}[ ]{1}(?<response>[\\w \\\\/]+){1}[\\r\\n]*$");

            #endregion

            #region Caching MOH Sdp
            /// <summary>
            /// The music server's SDP captured on entry, used once by ReInvite.
            /// </summary>
            private Independentsoft.Sip.Sdp.SessionDescription _CachedMohSdp = null;
            #endregion
        }

        #endregion // End HeldSipCallState

        #region TerminatedSipCallState

        /// <summary>
        /// The final state. It overrides neither actions nor OnRequest, so each action returns the
        /// base refusal.
        /// </summary>
        protected class TerminatedSipCallState : SipCallStateBase
        {
            /// <summary>
            /// Constructor 
            /// </summary>
            /// <param name="sip_call">The owner Flow object</param>
            public TerminatedSipCallState(SipCall sip_call)
                : base(sip_call, SipCallState.Terminated)
            {
            }
        }
        #endregion

        #region IncomingEarlySipCallState

        /// <summary>
        /// The object of this call represent a state of a SIP call managed by APE
        /// </summary>
        protected class IncomingEarlySipCallState : SipCallStateBase
        {
            #region Invite transactions

            /// <summary>
            /// Each state change of the incoming INVITE transaction raises StartRingtone and
            /// StateChanged directly through Ape, bypassing the duplicate filter in
            /// FireCallActivityEventIfNecessary.
            /// </summary>
            private void _InviteServerTransaction_StateChanged()
            {
                Ape.FireCallActivityEvent(SipCall, CallActivityType.StartRingtone);
                Ape.FireCallActivityEvent(SipCall, CallActivityType.StateChanged);
            }

            /// <summary>
            /// Runs once the incoming call is answered. RemoteContact is read from the INVITE's
            /// Contact header before ChangeState, because this state's ChangeState disposes and
            /// clears the server transaction.
            /// </summary>
            private void _InviteServerTransaction_Terminated()
            {
                SipCall.RemoteContact = new Contact(SipCall._InviteServerTransaction.TransactionInvite.Header[StandardHeader.Contact]);
                ChangeState(SipCall.StateContainer[SipCallState.Active]);
                Ape.FireCallActivityEvent(SipCall, CallActivityType.StopRingtone);
                ReInvite();

            }

            /// <summary>
            /// The caller gave up or the INVITE failed: all dialogs are released and the call is
            /// terminated.
            /// </summary>
            private void _InviteServerTransaction_Cancelled()
            {
                SipCall.DialogPool.Clear();
                ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                Ape.FireCallActivityEvent(SipCall, CallActivityType.StateChanged);
            }
            #endregion

            #region Action overrides

            /// <summary>
            /// Answers the ringing INVITE and waits up to the given time for the transaction to
            /// end. Success means the call left both Early and Terminated.
            /// </summary>
            public override bool Answer(int timout_ms)
            {
                if (SipCall._InviteServerTransaction != null)

                {
                    SipCall._InviteServerTransaction.Answer();
                    SipCall._InviteServerTransaction.TransactionTerminationEvent.WaitOne(timout_ms, false);

                    // If not the transaction fails to complete in the specified time (and we remain in Early).
                    // If the INVITE transaction is left terminated in a faulty state, switching to active state will fail. A fault during a 
                    // terminated transition will close the connection and perform a ChangeState to the terminated state. Here, if the 
                    // INVITE transaction terminated unsuccessfully, the transaction will fail.
                    bool pass = ((SipCall.State != SipCallState.Terminated) && (SipCall.State != SipCallState.Early));
                    return pass;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Rejects the ringing INVITE through the server transaction and reports whether that
            /// has already made the call Terminated. There is no wait here.
            /// </summary>
            public override bool HangUp(int timeout_ms)
            {
                if (SipCall._InviteServerTransaction != null)
                {
                    SipCall._InviteServerTransaction.HangUp();

                    return (SipCall.State == SipCallState.Terminated);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Calls SipCallActiveServerTransaction.Diver()
            /// </summary>
            /// <param name="timeout_ms"></param>
            /// <returns></returns>
            public override bool Divert(int timeout_ms, string divert_to_ext)
            {
                // Hands the divert target to the server transaction. True only means a transaction
                // existed.
                if (SipCall._InviteServerTransaction != null)
                {
                    this.SipCall._InviteServerTransaction.Divert(divert_to_ext);
                    return true;
                }
                else
                {
                    return false;
                }
            }

            #endregion

            /// <summary>
            /// Incoming INVITEs not with Invite-with-Replaces begin here
            /// </summary>
            /// <param name="request"></param>
            public override void OnRequest(Request request)
            {
                // Note: This action should only be reached on incoming calls.

                SipCall.DialogPool.AddDialog(new SipDialog(request));
                // The dialog is pooled even when no server transaction is started. Handlers are
                // attached before Transact, so none of the transaction's events are missed.
                if (SipCall.PermissionToInitiateNewServerTransaction())
                {
                    SipCall._InviteServerTransaction = new InviteServerTransaction(SipCall, null);
                    SipCall.NewServerTransactionInitiated(SipCall._InviteServerTransaction);

                    SipCall._InviteServerTransaction.Cancelled += this._InviteServerTransaction_Cancelled;
                    SipCall._InviteServerTransaction.Terminated += this._InviteServerTransaction_Terminated;
                    SipCall._InviteServerTransaction.StateChanged += this._InviteServerTransaction_StateChanged;

                    SipCall._InviteServerTransaction.Transact(request);
                }
            }

            /// <summary>
            /// Fire a monitor event for the termination of call 
            /// </summary>
            /// <param name="new_state"></param>
            public override void ChangeState(FlowState new_state)
            {
                // Leaving Early stops the ringtone and tears down the INVITE server transaction
                // before the base ChangeState runs.
                Ape.FireCallActivityEvent(SipCall, CallActivityType.StopRingtone);
                SipCall._InviteServerTransaction.Cancelled -= this._InviteServerTransaction_Cancelled;
                SipCall._InviteServerTransaction.Terminated -= this._InviteServerTransaction_Terminated;
                SipCall._InviteServerTransaction.StateChanged -= this._InviteServerTransaction_StateChanged;
                SipCall._InviteServerTransaction.Dispose();
                SipCall._InviteServerTransaction = null;

                base.ChangeState(new_state);
            }

            #region Constructors

            public IncomingEarlySipCallState(SipCall sip_call)
                : base(sip_call, SipCallState.Early)
            {
            }
            #endregion
        }

        #endregion

        #region ActiveSipCallState

        /// <summary>
        /// The established, unheld state. It adds hold, DTMF and a plain re-INVITE, and it hangs up
        /// on entry if the call was hung up while it was still being dialed.
        /// </summary>
        protected class ActiveSipCallState : HoldController
        {
            #region Handle re-INVITE
            /// <summary>
            /// Detaches this state from the current client INVITE transaction
            /// </summary>
            private void _Cleanup()
            {
                // Detaches the re-INVITE handlers and frees the field so that another client
                // INVITE can start.
                SipCall._InviteClientTransaction.Finished -= this._ReInviteClientTran_Terminated;
                SipCall._InviteClientTransaction.Cancelled -= this._ReInviteClientTran_Cancelled;

                SipCall._InviteClientTransaction = null;
            }

            /// <summary>
            /// Raised when a client re-INVITE transaction has been cancelled
            /// </summary>
            private void _ReInviteClientTran_Cancelled()
            {
                // A failed re-INVITE ends the call.
                this._Cleanup();
                HangUp(0);
            }

            /// <summary>
            /// Raised when a client re-INVITE transaction has terminated, but content 
            /// remained unchanged (end of a regular call)
            /// </summary>
            private void _ReInviteClientTran_Terminated()
            {
                _Cleanup();
            }

            /// <summary>
            /// Sends a re-INVITE with neither the hold flag nor SDP on the first dialog, addressed
            /// to the known contact or else sip:&lt;RemoteLineId&gt;@&lt;domain&gt;. It does
            /// nothing while a client INVITE runs, and terminates the call when no dialog is left.
            /// </summary>
            protected override void ReInvite()
            {
                if (SipCall._InviteClientTransaction == null)
                {
                    SipDialog dialog = SipCall.DialogPool.GetDialog();
                    string remoteUri = (SipCall.RemoteContact != null) ? SipCall.RemoteContact.Address : "sip:" + SipCall.RemoteLineId + '@' + Ape.UnresolvedDomain;

                    if (dialog != null)
                    {
                        InviteClientTransactionArgs args = new InviteClientTransactionArgs(
                            SipCall.RemoteLineId,
                            dialog,
                            string.Empty,
                            false,
                            null,
                            remoteUri);

                        SipCall._InviteClientTransaction = new InviteClientScheduler(SipCall, args);

                        SipCall._InviteClientTransaction.Finished += this._ReInviteClientTran_Terminated;
                        SipCall._InviteClientTransaction.Cancelled += this._ReInviteClientTran_Cancelled;

                        SipCall._InviteClientTransaction.BeginTask();
                    }
                    else
                    {
                        ApplicationLog<ApeLogCategories>.WriteEntry(
                            "Attempt to re-INVITE on a released dialog. Call is terminated.",
                            LogDetailLevel.Critical,
                            ApeLogCategories.APE,
                            0,
                            EventLogEntryType.Error);

                        ChangeState(SipCall.StateContainer[SipCallState.Terminated]);
                    }
                }
            }
            #endregion

            /// <summary>
            /// _CallShouldTerminate is set by the Early HangUp, so a call answered after the user
            /// hung up is dropped as soon as it becomes Active.
            /// </summary>
            public override void OnStateActivated()
            {
                if (SipCall._CallShouldTerminate)
                {
                    HangUp(0);
                }

                base.OnStateActivated();
            }

            #region Handling HOLD

            public override bool Hold(int timeout_ms)
            {
                return this.InitiateHold(timeout_ms);
            }

            #endregion

            /// <summary>
            /// DTMF is sent under the disposal lock, passing the call's IsRfc2833Supported flag.
            /// </summary>
            public override void SendDTMF(DTMF dtmf)
            {
                SipCall.AccessRtp(
                    delegate(Rtp rtp)
                    {
                        rtp.SendDTMF(dtmf, SipCall.IsRfc2833Supported);
                    });
            }

            #region Constructors

            public ActiveSipCallState(SipCall sip_call)
                : base(sip_call, SipCallState.Active)
            {
            }
            #endregion
        }

        #endregion

        #region Properties

        /// <summary>
        /// True if the call was hung up while still being dialed, so it is to be dropped once it becomes active.
        /// </summary>
        private bool _CallShouldTerminate = false;

        /// <summary>
        /// Generated per call with SipDialog.GenerateTag and exposed as Id.
        /// </summary>
        private string _Id;

        /// <summary>
        /// True if the RtpSession has been terminated
        /// </summary>
        private bool _disposedRtp = false;
        /// <summary>
        /// The readers are AccessRtp callers using the RTP session. The writer is DisposeRtp, which
        /// has to wait for every reader to leave before it marks the session disposed.
        /// </summary>
        private System.Threading.ReaderWriterLock _disposedRtpLock;
        private SipCallStateContainer _StateContainer;
        private SipCallDirection _Direction;
        private string _RemoteLineId;
        private string _To;
        private string _From;
        private Rtp _Rtp;
        private SipCallDialogPool _DialogPool;
        /// <summary>
        /// The first pooled dialog, saved by TerminateCall and still readable after the pool is
        /// cleared.
        /// </summary>
        private SipDialog _TerminatedDialog;
        /// <summary>
        /// Each of these four fields holds at most one transaction of its kind. State handlers set
        /// a field when starting a transaction and null it when the transaction ends, and the code
        /// reads a non-null field as busy.
        /// </summary>
        private InviteServerTransaction _InviteServerTransaction;
        private InviteClientScheduler _InviteClientTransaction;
        private ReferServerTransaction _ReferServerTransaction;
        private MohInviteClientTransaction _MohInviteClientTransaction;
        #endregion

        #region RemoteContact

        private Contact _RemoteContactField;
        /// <summary>
        /// Each assignment is logged with a stack trace. A non-null contact has its Address
        /// rewritten by SIPContactToUri. If that yields an empty string from a non-empty address,
        /// the original address is restored, so an address the converter cannot reduce is kept as
        /// given.
        /// </summary>
        public Contact RemoteContact
        {
            get { return this._RemoteContactField; }
            set
            {               
                ApplicationLog<ApeLogCategories>.WriteEntry(
                    "Remote contact is being set. Old Value: " + this._RemoteContactField + "; new value: " 
                        + value + ".\nCall Stack:" + new StackTrace(true), 
                    LogDetailLevel.Critical,
                    ApeLogCategories.SIPProtocol, 555, EventLogEntryType.Warning);

                this._RemoteContactField = value;
                if (this._RemoteContactField == null)
                {
                    return;
                }

                string beforeIsSkippedString = this._RemoteContactField.Address;
                this._RemoteContactField.Address =
                    SipUriConverter.SIPContactToUri(this._RemoteContactField.Address);
                if (String.IsNullOrEmpty(this._RemoteContactField.Address) && !String.IsNullOrEmpty(beforeIsSkippedString))
                {
                    this._RemoteContactField.Address = beforeIsSkippedString;

                }
            }
        }

        #endregion

        #region CompoundProperties

        #region CompoundProperty StateContainer

        protected SipCallStateContainer StateContainer
        {
            get
            {
                return this._StateContainer;
            }
        }

        #endregion

        #region CompoundProperty IsRfc2833Supported

        private bool _isRfc2833Supported = false;

        public bool IsRfc2833Supported
        {
            get
            {
                return this._isRfc2833Supported;
            }
            internal set
            {
                this._isRfc2833Supported = value;
            }
        }

        #endregion

        #region CompoundProperty State

        /// <summary>
        /// The cast holds because the container is typed to SipCallStateBase states.
        /// </summary>
        public SipCallState State
        {
            get
            {
                return ((SipCallStateBase)this.CurrentState).State;
            }
        }

        #endregion

        #region CompoundProperty DialogPool

        public SipCallDialogPool DialogPool
        {
            get
            {
                return this._DialogPool;
            }
        }

        #endregion

        #region CompoundProperty TerminatedDialog

        public SipDialog TerminatedDialog
        {
            get
            {
                return this._TerminatedDialog;
            }
        }

        #endregion

        #region CompoundProperty Direction

        public SipCallDirection Direction
        {
            get
            {
                return _Direction;
            }
        }

        #endregion

        #endregion

        #region Events

        private RemoteNumberIdChangedHandler _RemoteNumberChanged;
        /// <summary>
        /// A lock-free add. The delegate is combined from a snapshot and swapped in with
        /// CompareExchange only if the field still holds that snapshot; otherwise the loop retries
        /// with the newer value. Example: two threads adding A and B together both read null. One
        /// swap wins, and the other sees a different current value, combines with it and ends with
        /// A+B.
        /// </summary>
        public event RemoteNumberIdChangedHandler RemoteNumberChanged
        {
            add 
            {
                RemoteNumberIdChangedHandler expected;
                RemoteNumberIdChangedHandler current = _RemoteNumberChanged;
                do
                {
                    expected = current;
                    RemoteNumberIdChangedHandler combined =
                        (RemoteNumberIdChangedHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref _RemoteNumberChanged, combined, expected);
                } while (current != expected);
            }
            // Removal uses the same retry loop, so a concurrent add is not lost.
            remove
            {
                RemoteNumberIdChangedHandler expected;
                RemoteNumberIdChangedHandler current = _RemoteNumberChanged;
                do
                {
                    expected = current;
                    RemoteNumberIdChangedHandler reduced =
                        (RemoteNumberIdChangedHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref _RemoteNumberChanged, reduced, expected);
                } while (current != expected);
            }
        }

        #endregion

        #region Misc public methods

        /// <summary>
        /// This method allows users of SipCall to access the rtp object in a disposable-safe way.
        /// </summary>
        /// <param name="anonymousFunction">A function that does not return anything that will be called with Rtp client as
        /// the argument.</param>
        /// <returns>True if the method succeeds or fails. Returns false if Rtp is already disposed.</returns>
        public bool AccessRtp(AccessRtpDelegate anonymousFunction)
        {
            // The reader lock taken by LockAgainstDisposal is held for the whole delegate and
            // released in finally, even if the delegate throws. If the session is already
            // disposed, the delegate is skipped and false returned.
            if (LockAgainstDisposal())
            {
                try
                {
                    anonymousFunction(_Rtp);
                    return true;
                }
                finally
                {
                    UnlockAgainstDisposal();
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This method allows users of SipCall to access the rtp object in a disposable-safe way.
        /// </summary>
        /// <param name="anonymousFunction">A function that returns a boolean with Rtp client as
        /// the argument.</param>
        /// <param name="defaultReturnValue">This function returns whatever is specified here if Rtp is already disposed.</param>
        /// <returns>True if the method succeeds or fails. Returns false if Rtp is already disposed.</returns>
        public bool AccessRtp(AccessRtpAndReturnBoolDelegate anonymousFunction, bool defaultReturnValue)
        {
            // Same as above, but the delegate's own result is returned, and defaultReturnValue is
            // returned when the session is disposed.
            if (LockAgainstDisposal())
            {
                try
                {
                    return anonymousFunction(_Rtp);
                }
                finally
                {
                    UnlockAgainstDisposal();
                }
            }
            else
            {
                return defaultReturnValue;
            }
        }

        /// <summary>
        /// Blocks while a writer holds the lock. On success the reader lock stays held, and the
        /// caller must call UnlockAgainstDisposal. On failure the lock has already been released,
        /// so the caller must not.
        /// </summary>
        public bool LockAgainstDisposal()
        {
            _disposedRtpLock.AcquireReaderLock(Timeout.Infinite);
            if (this._disposedRtp)
            {
                _disposedRtpLock.ReleaseReaderLock();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reader ownership is tracked per thread, so this throws when the current thread holds no
        /// reader lock, for example after a failed LockAgainstDisposal.
        /// </summary>
        public void UnlockAgainstDisposal()
        {
            if (!this._disposedRtpLock.IsReaderLockHeld)
            {
                throw new ApplicationException("UnlockAgainstDisposal() called before call to LockAgainstDisposal(), or LockAgainstDisposal() failed.");
            }
            this._disposedRtpLock.ReleaseReaderLock();
        }

        /// <summary>
        /// Method called by Ape when performing an answer action on the flow
        /// </summary>
        public bool Answer(int timeout_ms)
        {
            // These public actions forward to whichever state is current, so the same call returns
            // different results in different states. For example, Dial outside the outgoing Early
            // state returns WrongState.
            return ((SipCallStateBase)this.CurrentState).Answer(timeout_ms);
        }

        /// <summary>
        /// Method called by Ape when performing a dial action on the flow.
        /// </summary>
        public DialResult Dial(int timeout_ms)
        {
            return ((SipCallStateBase)this.CurrentState).Dial(timeout_ms);
        }

        /// <summary>
        /// Method called by Ape when performing a PickupCall action on the flow.
        /// </summary>
        public bool PickupCall(int timeout_ms, string call_id)
        {
            return ((SipCallStateBase)this.CurrentState).PickupCall(timeout_ms, call_id);
        }

        /// <summary>
        /// Method called by Ape when performing a drid action on the flow.
        /// </summary>
        public void SendDTMF(DTMF dtmf)
        {
            ((SipCallStateBase)this.CurrentState).SendDTMF(dtmf);
        }

        /// <summary>
        /// Method called by Ape when performing a hang-up action on the flow.
        /// </summary>
        public bool HangUp(int timeout_ms)
        {
            return ((SipCallStateBase)this.CurrentState).HangUp(timeout_ms);
        }

        /// <summary>
        /// Method called by Ape when performing a hold action on the flow.
        /// </summary>
        public bool Hold(int timeout_ms)
        {
            return ((SipCallStateBase)this.CurrentState).Hold(timeout_ms);
        }

        /// <summary>
        /// Method called by Ape when performing a unhold action on the flow.
        /// </summary>
        public bool UnHold(int timeout_ms)
        {
            return ((SipCallStateBase)this.CurrentState).UnHold(timeout_ms);
        }

        /// <summary>
        /// Method called by Ape when performing a divert action on the flow.
        /// </summary>
        public bool Divert(int timeout_ms, string divert_to_ext)
        {
            return ((SipCallStateBase)this.CurrentState).Divert(timeout_ms, divert_to_ext);
        }

        public bool ConsultativeTransfer(int timeout_ms, SipCall transfer_to_call)
        {
            return ((SipCallStateBase)this.CurrentState).ConsultativeTransfer(timeout_ms, transfer_to_call);
        }

        public bool BlindTransfer(int timeout_ms, string transfer_to_ext)
        {
            return ((SipCallStateBase)this.CurrentState).BlindTransfer(timeout_ms, transfer_to_ext);
        }
        #endregion
        #region Misc machinery
        /// <summary>
        /// Called from SipCallStateBase.ChangeState when the call enters Terminated. A second call
        /// leaves RTP alone, because DisposeRtp has already marked it disposed.
        /// </summary>
        internal void TerminateCall()
        {
            DisposeRtp();
            // Attention!!
            // Keep your fingers off of changing the caching mechanism
            // unless you know *exactly* what you are doing.

            // This stores the last dialog for the logic in query call status
            this._TerminatedDialog = DialogPool.GetDialog();
            // Needs to be here to allow freeing of Unmanaged object references
            // unreferenced objects as a result of this will require garbage collection
            DialogPool.Clear();
        }

        /// <summary>
        /// Called as an exit point for CM requests.
        /// </summary>
        public void PurgeCall()
        {
            ((SipCallStateBase)this.CurrentState).ChangeState(this.StateContainer[SipCallState.Terminated]);
        }

        /// <summary>
        /// True only while the current state is Held with a REFER in progress.
        /// </summary>
        public bool IsReferring
        {
            get
            {
                SipCallStateBase callstate = (SipCallStateBase)this.CurrentState;
                return callstate.IsReferring;
            }
        }

        #endregion
        #region Constructors
        /// <summary>
        /// The remote name, remote URI, To name and the cs2000 id are set only by the constructors.
        /// </summary>
        string _RemoteName=string.Empty;
        string _RemoteUri=string.Empty;
        string _ToName = string.Empty;
        string _cs2000RemotePartyId = string.Empty;
        /// <summary>
        /// Taken when the object is created, so Duration includes ringing and keeps growing after
        /// termination.
        /// </summary>
        DateTime _CallTimestamp = DateTime.Now;

        public TimeSpan Duration
        {
	        get
	        {
                return DateTime.Now - _CallTimestamp;
	        }
        }

        /// <summary>
        /// Creates an outgoing call to remote_line_id. From is the local user name, To and the
        /// remote URI come from the number, and Direction is set before the container, which
        /// selects the outgoing Early state. Nothing is sent until Dial. Example: 1000 gives the
        /// remote URI sip:1000@&lt;unresolved domain&gt;.
        /// </summary>
        public SipCall(Ape ape, string remote_line_id)
            : base(ape)
        {
            this._Id = SipDialog.GenerateTag();

            this._Rtp = new Rtp(Ape.RtpSettings);

            this._DialogPool = new SipCallDialogPool(this);

            // The setter runs here, but no RemoteNumberChanged handler can be attached yet, so
            // nothing fires.
            this.RemoteLineId = remote_line_id;
            this._To = remote_line_id;
            this._From = ape.UserName;
            this._RemoteName = string.Empty;
            this._RemoteUri = "sip:" + remote_line_id + '@' + Ape.UnresolvedDomain;
            this._ToName = string.Empty;
            this._cs2000RemotePartyId = string.Empty;
            this._Direction = SipCallDirection.Outgoing;

            this._StateContainer = new SipCallStateContainer(this);
            this.CurrentState = this._StateContainer[SipCallState.Early];
            this._disposedRtpLock = new ReaderWriterLock();
        }

        /// <summary>
        /// Constructor for an incoming call
        /// </summary>
        /// <param name="request">The request that triggered the creation of this flow</param>
        public SipCall(Ape ape, Request request)
            : base(ape)
        {

            // Creates an incoming call from its first INVITE. Contact, To and From give the remote
            // contact, numbers and names. Direction Incoming selects the incoming Early state, and
            // the INVITE is then fed to that state.
            this._Id = SipDialog.GenerateTag();
            string unparsed_contact = request.Header[StandardHeader.Contact];
            if (!String.IsNullOrEmpty(unparsed_contact))
            {
                this._RemoteContactField = new Contact(request.Header[StandardHeader.Contact]);
            }

            this._Rtp = new Rtp(Ape.RtpSettings);

            this._DialogPool = new SipCallDialogPool(this);

            this._cs2000RemotePartyId = string.Empty;

            // Example header: "A" <sip:1@h>;party=calling, <sip:2@h>;party=called. The first
            // pattern yields one entry per optional quoted name plus bracketed URI, up to a comma
            // or CR. The second finds the entry's party= attribute, and only an exact party=called
            // sets the id, here from sip:2@h. When several entries are called, the last one wins.
            if (request.Header.Contains("Remote-Party-ID"))
            {
                // split multiple Remote-Party-ID headers
                Regex combinedHeaderRe = new Regex(@"((?:\""[^""]*\"")?\s*<[^>@]*@[^>]*>[^,\r]*)");
                Match combinedHeaderMatch = combinedHeaderRe.Match(request.Header["Remote-Party-ID"]);
                // search the "party=called" attribute
                Regex partyAttributeRe = new Regex(@"[^;>]*(party=[^;,\r\s]*)[^;,\r]*");

                while (combinedHeaderMatch.Success)
                {
                    Match partyMatch = partyAttributeRe.Match(combinedHeaderMatch.Value);
                    string partyValue = partyMatch.Value;
                    if (partyValue == "party=called")
                    {
                        // find the URI bit
                        string uri = SipUriConverter.SIPContactToUri(combinedHeaderMatch.Value);
                        // extract the numeric user-id
                        string number = SipUriConverter.SIPContactToNumber(uri);
                        _cs2000RemotePartyId = number;  
                    }
                    combinedHeaderMatch = combinedHeaderMatch.NextMatch();
                }
            }

            // To and From are read only when present. Without a From, RemoteLineId, _From and
            // _RemoteName stay null, and _RemoteUri keeps its empty initial value.
            if (request.To != null)
            {
                this._To = SipUriConverter.SIPContactToNumber(request.To.Address);

                this._ToName = request.To.Name;
            }

            if (request.From != null)
            {
                this.RemoteLineId = SipUriConverter.SIPContactToNumber(request.From.Address);

                this._From = SipUriConverter.SIPContactToNumber(request.From.Address);

                this._RemoteName = request.From.Name;

                this._RemoteUri = request.From.Address;
            }

            this._Direction = SipCallDirection.Incoming;

            this._StateContainer = new SipCallStateContainer(this);
            this.CurrentState = this._StateContainer[SipCallState.Early];
            this._disposedRtpLock = new ReaderWriterLock();
            // This comes last because the Early state's OnRequest uses the dialog pool, the state
            // container and Direction, all set above.
            this.CurrentState.OnRequest(request);
        }
        #endregion

        #region Public stuffs

        #region Compound Properties

        public string RemoteName
        {
            get { return _RemoteName; }
        }

        public string RemoteUri
        {
            get { return _RemoteUri; }
        }
        public string ToName
        {
            get { return _ToName; }
        }

        public string Cs2000RemotePartyId
        {
            get { return _cs2000RemotePartyId; }
        }

        #region Remote Line Id

        /// <summary>
        /// The event fires only when the value actually changes, so setting 1000 twice fires once.
        /// The handler runs synchronously in the setter.
        /// </summary>
        public string RemoteLineId
        {
            get
            {
                return this._RemoteLineId;
            }
            private set
            {
                if (this._RemoteLineId != value)
                {
                    this._RemoteLineId = value;

                    if (_RemoteNumberChanged != null)
                        _RemoteNumberChanged(value);
                }
            }
        }

        #endregion

        #region To Line Id

        public string To
        {
            get
            {
                return this._To;
            }
        }

        #endregion

        #region From Line Id

        public string From
        {
            get
            {
                return this._From;
            }
        }

        #endregion

        #endregion Compound Properties
        #endregion

        #region Misc

        /// <summary>
        /// Returns a string describing the SipCall.
        /// </summary>
        /// <returns>Ether "Call from 1000" or "Call to 1000" where 1000 is the remote line id</returns>
        public override string ToString()
        {
            if (Direction == SipCallDirection.Incoming)
            {
                return "Call from " + this.RemoteLineId;
            }
            else
            {
                return "Call to " + this.RemoteLineId;
            }
        }

        #region Monitor Callback

        /// <summary>
        /// Filters tone events so that a start fires once and a stop without a start is dropped. A
        /// second StartRingtone while the ringtone plays is suppressed, as is StopRingtone when
        /// none plays. StopRingbackTone is never suppressed and always clears its flag, and other
        /// types always pass. The flags change under lock(this), and the event fires after the lock
        /// is released.
        /// </summary>
        public void FireCallActivityEventIfNecessary(CallActivityType event_type)
        {
            // Zero out local 
            bool suppressEvent = false;

            // Lock on the resource we are eventually lending to the Func object
            lock (this)
            {
                switch (event_type)
                {
                    case CallActivityType.StartRingbackTone:
                        suppressEvent = this._CallActivityEvent_RingbackToneStarted;
                        break;
                    case CallActivityType.StartRingtone:
                        suppressEvent = this._CallActivityEvent_RingtoneStarted;
                        break;
                    case CallActivityType.StopRingtone:
                        suppressEvent = !this._CallActivityEvent_RingtoneStarted;
                        break;
                    case CallActivityType.StopRingbackTone:
                        break;
                    default:
                        suppressEvent = false;
                        break;
                }

                if (suppressEvent == false)
                {
                    switch (event_type)
                    {
                        case CallActivityType.StartRingbackTone:
                            this._CallActivityEvent_RingbackToneStarted = true;
                            break;
                        case CallActivityType.StopRingbackTone:
                            this._CallActivityEvent_RingbackToneStarted = false;
                            break;
                        case CallActivityType.StartRingtone:
                            this._CallActivityEvent_RingtoneStarted = true;
                            break;
                        case CallActivityType.StopRingtone:
                            this._CallActivityEvent_RingtoneStarted = false;
                            break;
                    }
                }
            }

            if (suppressEvent == false)
            {
                Ape.FireCallActivityEvent(this, event_type);
            }
        }
        #endregion
        #endregion

        #region Disposing and heartbeat

        /// <summary>
        /// This method is called when the overridden Dispose() is called. This is primarily for making local data map
        /// an implementation of the Idisposable interface
        /// </summary>
        protected void DisposeRtp()
        {
            // Safe to call repeatedly. The writer lock waits until no AccessRtp reader is inside
            // its delegate, then sets _disposedRtp, and only the first caller goes on to detach
            // the session. The Dispose itself is queued rather than run here. AcquireWriterLock
            // throws an ApplicationException if 120000 ms pass without getting the lock.
            if (this._Rtp != null)
            {
                bool firstDisposal;
                this._disposedRtpLock.AcquireWriterLock(120000); // 2 minutes max
                try
                {
                    firstDisposal = !this._disposedRtp;
                    this._disposedRtp = true;
                }
                finally
                {
                    this._disposedRtpLock.ReleaseWriterLock();
                }
                if (firstDisposal)
                {
                    // The field is nulled before queueing, so later code finds no session and the
                    // capsule holds the one to dispose.
                    if (this._Rtp != null)
                    {
                        Rtp dp_rtp = this._Rtp;
                        this._Rtp = null;
                        Ape.SipMessageDispatcher.SenderQueue.PushBack(
                            new CallbackCapsule(
                                this._DisposeCallback,
                                new DisposableCallbackArgs(dp_rtp),
                                null
                            )
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Trace.AutoFlush is a static setting, so this turns on flushing for all trace output in
        /// the process, not just for this session.
        /// </summary>
        private MethodInvocationResult _DisposeCallback(ICallbackCapsuleArgs args)
        {
            DisposableCallbackArgs convertedArgs = args as DisposableCallbackArgs;

            Trace.AutoFlush = true;
            convertedArgs.Disposable.Dispose();

            return new MethodInvocationResult();
        }

        /// <summary>
        /// RTP is disposed before the base Flow disposal. The disposed flag makes this a no-op for
        /// RTP when TerminateCall already did it.
        /// </summary>
        public override void Dispose()
        {
            this.DisposeRtp();
            base.Dispose();
        }
        #endregion
        #region Properties

        public string Id
        {
            get { return this._Id; }
        }

        /// <summary>
        /// Set from each peer re-INVITE by the re-INVITE server handler. It decides whether holding
        /// plays music.
        /// </summary>
        public bool IsHeldByRemoteParty
        {
            get { return this._IsHeldByRemoteParty; }
            set { this._IsHeldByRemoteParty = value; }
        }

        public AnswerMode AutoAnswerRequest
        {
            get { return _AutoAnswerRequest; }
            internal set { _AutoAnswerRequest = value; }
        }
 
        #endregion

        #region Transactions

        #region Client INVITE Transaction

        /// <summary>
        /// Any exception from the transaction's InProgress counts as not in progress.
        /// </summary>
        protected bool InviteClientTransactionInProgress
        {
            get
            {
                if (this._InviteClientTransaction != null)
                {
                    try {
                        return this._InviteClientTransaction.InProgress;
                    }
                    catch (System.Exception) {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }



        /// <summary>
        /// With no client INVITE, any server transaction may start. Otherwise the client INVITE
        /// decides, and an exception from it counts as a refusal.
        /// </summary>
        protected bool PermissionToInitiateNewServerTransaction()
        {
            if (this._InviteClientTransaction == null)
            {
                return true;
            }
            else
            {
                bool return_value = false;
                try
                {
                    return_value = this._InviteClientTransaction.PermissionToInitiateNewServerTransaction();
                }
                catch (System.Exception)
                {
                }
                return return_value;
            }
        }

        /// <summary>
        /// Tells the running client INVITE about a new server transaction. Exceptions are ignored,
        /// and nothing happens when no client INVITE exists.
        /// </summary>
        protected void NewServerTransactionInitiated(ServerTransactionBase transaction)
        {
            if (this._InviteClientTransaction != null)
            {
                try
                {
                    this._InviteClientTransaction.NewServerTransactionInitiated(transaction);
                }
                catch (System.Exception)
                {
                }
            }
        }
        #endregion

        #endregion

        #region Private

        private bool _IsHeldByRemoteParty = false;
        private bool _CallActivityEvent_RingbackToneStarted = false;
        private bool _CallActivityEvent_RingtoneStarted = false;
        private AnswerMode _AutoAnswerRequest;

        /// <summary>
        /// Set only when an outgoing dial is cancelled with a last response of 301 or 302. They are
        /// read through IsDiverted and DivertedTo.
        /// </summary>
        private bool _isDiverted = false;
        private string _divertedTo;

        #endregion

        #region CompoundProperty IsDiverted
        public bool IsDiverted
        {
            get
            {
                return this._isDiverted;
            }
        }

        #endregion

        #region CompoundProperty DivertedTo
        public string DivertedTo
        {
            get
            {
                return this._divertedTo;
            }
        }
        #endregion
    }
}
