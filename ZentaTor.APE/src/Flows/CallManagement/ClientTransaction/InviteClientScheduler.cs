/*
 * Drives an outgoing SIP INVITE client transaction for a call. It starts the RTP receiver, builds
 * an INVITE with an SDP offer, sends it through the transaction layer and waits for the final
 * response, while a shared response handler reacts to provisional responses. That handler records
 * dialog data, starts and stops ringback, and either configures or stops RTP from the answer SDP
 * depending on whether the call is being held. Every final response is acknowledged, and a 301/302
 * leaves a diverted number. Cancel can abort the pending INVITE from outside, and exhausted
 * retries end the dialog with a BYE.
 */
using System;
using System.Diagnostics;
using ZentaTor.LogUtils;
using Independentsoft.Sip;
using Independentsoft.Sip.Sdp;

using System.Net;
using ZentaTor.APE.Misc;
using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.APE.MessageTransportModel;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
    /// <summary>
    /// Holds per-transaction state that is read through the properties below after TransactionLogic
    /// finishes.
    /// </summary>
    class InviteClientScheduler : ClientTransactionSchedulerBase
    {

        #region Invite sending

        /// <summary>
        /// The last INVITE built; Cancel and TransactionInvite use it, and it stays null until the
        /// first send.
        /// </summary>
        private Independentsoft.Sip.Methods.Invite _PendingInvite;
        private SipDialog _TransactionDialog;
        private Contact _RemoteContact;
        private ContactInfo _From;
        private ContactInfo _To;

        /// <summary>
        /// Set only when the final response is 301 or 302, from the response Contact converted to a
        /// number.
        /// </summary>
        private string _DivertedNumber;
        
        /// <summary>
        /// Builds an INVITE to uri, with From the local user and To args.RemoteLineId, both in the
        /// unresolved domain, plus a local Contact and an SDP body.
        /// </summary>
        private Independentsoft.Sip.Methods.Invite CreateInvite(InviteClientTransactionArgs args, string uri)
        {
            Independentsoft.Sip.Methods.Invite NewInvite = new Independentsoft.Sip.Methods.Invite();
            NewInvite.Uri = uri;
            NewInvite.From = new ContactInfo("sip:" + SipCall.Ape.UserName + "@" + SipCall.Ape.UnresolvedDomain);
            NewInvite.To = new ContactInfo("sip:" + args.RemoteLineId + "@" + SipCall.Ape.UnresolvedDomain);
            NewInvite.Contact = SipCall.Ape.TransactionLayer.CreateLocalContact();
            args.Dialog.SetRequest(NewInvite, SipCall.Direction);
            NewInvite.Allow = "INVITE, ACK, CANCEL, BYE, REFER, SUBSCRIBE, PRACK, NOTIFY";
            NewInvite.Accept = "application/sdp";
            NewInvite.AllowEvents = "talk, hold, refer";
            NewInvite.Supported = "replaces";
            NewInvite.Replaces = args.Replaces;
            NewInvite.ContentType = "application/sdp";

            // A hold with a supplied SDP reuses that SDP as it is; otherwise a fresh offer is
            // generated from the local RTP port.
            if (args.Hold && args.SdpToUse != null)
                NewInvite.SessionDescription = args.SdpToUse;
            else
            {
                // EndPoint is filled inside the AccessRtp delegate by combining the transaction
                // layer's local address with the RTP local port.
                IPEndPoint EndPoint = null;
                SipCall.AccessRtp(delegate(RealTimeProtocol.Rtp rtp)
                    {
                        EndPoint = new IPEndPoint(SipCall.Ape.TransactionLayer.LocalIPEndPoint.Address, rtp.LocalPort);
                    });

                string holdModifier = null;
                if (args.Hold)
                {
                    holdModifier = "sendonly";
                    if (!SipCall.IsHeldByRemoteParty)
                        EndPoint.Address = IPAddress.Any;
                }

                int port = 0;
                SipCall.AccessRtp(delegate(RealTimeProtocol.Rtp rtp)
                {
                    port = rtp.LocalPort;
                });

                NewInvite.SessionDescription = new Misc.UACSdpHandler(SipCall.Ape).GenerateUACOfferSdp(EndPoint, port, holdModifier);
            }
            return NewInvite;
        }

        #endregion

        #region Ack sending

        /// <summary>
        /// Acknowledges a final INVITE response by copying Contact and Via from the INVITE last
        /// sent, then blocks until the transaction layer reports a final result.
        /// </summary>
        protected void SendAck(Independentsoft.Sip.Response ResponseToAck, Independentsoft.Sip.Request LastInviteSent, SipDialog TransactionDialog)
        {
            Independentsoft.Sip.Methods.Ack AckMessage = new Independentsoft.Sip.Methods.Ack(ResponseToAck);

            AckMessage.Contact = new Independentsoft.Sip.Contact(LastInviteSent.Header[StandardHeader.Contact]);
            AckMessage.Via = LastInviteSent.Via;
            // Under SIP, the ACK for a non-2xx response belongs to the INVITE transaction, so it
            // keeps the request URI and the original Via branch. The ACK for a 2xx is a new
            // transaction and gets a fresh branch. Example: a 486 reuses the branch, while a 200
            // replaces it.
            if (ResponseToAck.StatusCode < 200 || ResponseToAck.StatusCode > 299) {
                AckMessage.Uri = LastInviteSent.Uri;
            } else {
                // If reading or replacing the branch throws, the exception is swallowed and the
                // ACK keeps the copied Via.
                try {
                    string branch = SipClientTransaction.GetFirstViaBranch(LastInviteSent.Via);
                    if (!string.IsNullOrEmpty(branch))
                        AckMessage.Via = LastInviteSent.Via.Replace(branch, SipCall.Ape.TransactionLayer.GenerateUniqueBranch());

                } catch {
                }
            }

            // Routes over the dialog's route set when there is a dialog; otherwise over a route
            // set built from the response's Record-Route.
            if (TransactionDialog != null)
                SipCall.Ape.TransactionLayer.SendRequest(AckMessage, TransactionDialog.RouteSet).WaitForFinalTaskResponse();
            else
                SipCall.Ape.TransactionLayer.SendRequest(AckMessage, new RecordRoute(ResponseToAck)).WaitForFinalTaskResponse();
        }

        #endregion

        /// <summary> Flow </summary>
        protected override MethodInvocationResult TransactionLogic(ICallbackCapsuleArgs capsuleArgs)
        {
            // The dialog from args becomes the shared _TransactionDialog, which ResponseLogic
            // updates and SendAck routes over.
            InviteClientTransactionArgs args = capsuleArgs as InviteClientTransactionArgs;
            _TransactionDialog = args.Dialog;
            // Records whether a 180 started ringback, so the loop can stop ringback once the final
            // response arrives.
            bool ringbackWasStarted = false;

            // Handles one response and returns true when it is acceptable. It is attached to
            // intermediate responses during the wait and is called again for a final response
            // below 300.
            SipResponseEventHandler ResponseLogic = delegate(Independentsoft.Sip.Response response)
            {
                // StateChanged fires on the first response this scheduler sees and never again.
                if (!_StateChangedFired)
                {
                    SipCall.Ape.FireCallActivityEvent(SipCall, CallActivityType.StateChanged);
                    _StateChangedFired = true;
                }
                                
                LastResponse = response;
                // Only 1xx and 2xx are processed. Anything else cancels the INVITE while it is
                // still pending (status under 200) and returns false.
                if (response.StatusCode >= 100 && response.StatusCode < 300)
                {
                    // For 200–299, the remote Contact, From and To are kept for the properties,
                    // and a Record-Route header replaces the dialog's route set.
                    if (response.StatusCode >= 200)
                    {
                        _RemoteContact = response.Contact;
                        _From = response.From;
                        _To = response.To;
                        if (!string.IsNullOrEmpty(response.Header[StandardHeader.RecordRoute])) {
                            _TransactionDialog.RouteSet = new RecordRoute(response);
                        }
                    }

                    // A 180 starts the ringback tone; an SDP in any accepted response stops it.
                    if (response.StatusCode == 180 && SipCall != null)
                    {
                        SipCall.FireCallActivityEventIfNecessary(CallActivityType.StartRingbackTone);
                        ringbackWasStarted = true;
                    }

                    if (response.SessionDescription != null)
                    {
                        try
                        {
                            _AnswerSdp = response.SessionDescription;
                            if (SipCall != null)
                                SipCall.FireCallActivityEventIfNecessary(CallActivityType.StopRingbackTone);
                            else
                                SipCall.Ape.FireCallActivityEvent(SipCall, CallActivityType.StopRingbackTone);

                            UASSdpHandler sdp_handler = new UASSdpHandler(SipCall.Ape, response.SessionDescription);
                            SipCall.IsRfc2833Supported = sdp_handler.IsRfc2833Supported;

                            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse((response.SessionDescription.Connection == null) ?
                                                                                       response.SessionDescription.Media[0].Connection.Address :
                                                                                       response.SessionDescription.Connection.Address)
                                                                         , response.SessionDescription.Media[0].Port);

                            // Starts the transmitter towards the remote end with the first codec
                            // the SDP handler lists, then the receiver. The receiver is skipped if
                            // the transmitter fails, and the result is true only if both start.
                            SipCall.AccessRtpAndReturnBoolDelegate SdpRtpStart = delegate(RealTimeProtocol.Rtp rtp)
                            {
                                bool result = rtp.StartTransmitter(remoteEndPoint, sdp_handler.SupportedCodecs[0]);

                                return result && rtp.StartReceiver();
                            };

                            // When not on hold, RTP is started and its result becomes the
                            // handler's result. When on hold, both directions are stopped and the
                            // handler reports success.
                            if (!args.Hold)
                            {
                                ApplicationLog<ApeLogCategories>.WriteEntry("Beginning new call or unholding call - StartTransmitter", LogDetailLevel.Debug, ApeLogCategories.CALLCONTROL_SIP, 0, EventLogEntryType.Information);
                                return SipCall.AccessRtp(SdpRtpStart, false);
                            }
                            else
                            {
                                ApplicationLog<ApeLogCategories>.WriteEntry("Put on hold - Stopping RTP Transmitter & Receiver", LogDetailLevel.Debug, ApeLogCategories.CALLCONTROL_SIP, 0, EventLogEntryType.Information);
                                SipCall.AccessRtp(delegate(RealTimeProtocol.Rtp rtp)
                                    {
                                        rtp.StopTransmitter();
                                        rtp.StopReceiver();
                                    });
                                return true;
                            }
                        }
                        catch (System.Exception e)
                        {
                            // Any failure in SDP parsing or RTP setup is logged; a provisional
                            // response also cancels the INVITE, and the handler returns false.
                            ApplicationLog<ApeLogCategories>.WriteEntry("Rtp config failed:\n" + e, LogDetailLevel.Error, ApeLogCategories.GENERAL, 0, EventLogEntryType.Error);
                            if (response.StatusCode < 200)
                                Cancel(new ReasonHeader(response.StatusCode, false, "INVITE failed"));
                            return false;
                        }
                    }
                    else {
                        return true;
                    }
                }
                else
                {
                    if (response.StatusCode < 200)
                        Cancel(new ReasonHeader(response.StatusCode, false, "INVITE failed"));
                    return false;
                }
            };


            // A Cancel that arrives before sending short-circuits to a 487 Request Terminated
            // error.
            if (_InviteCancelled)
                return new MethodInvocationResult(new SipError(487, "487 Request Terminated", args.Dialog));

            // The RTP receiver is started before any INVITE goes out; if that fails, no request is
            // sent.
            if (SipCall.AccessRtp(delegate(RealTimeProtocol.Rtp rtp) { return rtp.StartReceiver(); }, false))
            {
                string remote_line_id = args.RemoteLineId;
                SipError error_occured = null;
                string inviteUri = args.Uri;

                // remote_line_id is cleared on each pass, so the body runs at most once; an empty
                // args.RemoteLineId sends nothing and returns success.
                while (!string.IsNullOrEmpty(remote_line_id)) {
                    args.RemoteLineId = remote_line_id;
                    _PendingInvite = CreateInvite(args, inviteUri);
                    SipClientTransaction.InviteTaskResponseWait inviteTaskResponseWait = 
                        SipCall.Ape.TransactionLayer.SendRequest(_PendingInvite, args.Dialog.RouteSet) as SipClientTransaction.InviteTaskResponseWait;
                    // The handler is detached after the wait, so it gets no later events from this
                    // transaction.
                    inviteTaskResponseWait.IntermediateResponseReceived += ResponseLogic;
                    Independentsoft.Sip.Response response = inviteTaskResponseWait.WaitForFinalTaskResponse();
                    inviteTaskResponseWait.IntermediateResponseReceived -= ResponseLogic;
                    
                    // Ringback is stopped after the final response, whatever its status, if a 180
                    // had started it.
                    if (ringbackWasStarted && SipCall != null) {
                        SipCall.FireCallActivityEventIfNecessary(CallActivityType.StopRingbackTone);
                        ringbackWasStarted = false;
                    }

                    // A null final response is treated as application shutdown: the INVITE is
                    // cancelled with reason 16, and the result carries a message instead of a SIP
                    // error.
                    if (response == null)
                    {
                        Cancel(new ReasonHeader(16, true, "Application shutdown"));
                        return new MethodInvocationResult("Application Termination!");
                    }

                    LastResponse = response;
                    // The To-tag is taken only while the dialog is still early, so an
                    // established dialog keeps its tag.
                    if (args.Dialog.DialogState == DialogState.Early)
                    {
                        args.Dialog.ToTag = response.To.Tag;
                    }

                    error_occured = null;
                    remote_line_id = string.Empty;
                    // Below 300, ResponseLogic decides; for example, a 200 with SDP starts RTP and
                    // fails only if RTP setup fails. A 301/302 records the diverted number but is
                    // still an error, and any other status, such as 486, becomes a plain SipError.
                    if (response.StatusCode < 300)
                    {
                        if (!ResponseLogic(response))
                            error_occured = new SipError(response, args.Dialog);
                    }
                    else if (response.StatusCode == 301 || response.StatusCode == 302) {
                        _DivertedNumber = SipUriConverter.SIPContactToNumber(response.Contact.Address);
                        error_occured = new SipError(response, args.Dialog);
                    }
                    else
                        error_occured = new SipError(response, args.Dialog);

                    // Every final response is ACKed, including errors, using the INVITE the
                    // transaction last sent.
                    SendAck(response, inviteTaskResponseWait.LastInvite, _TransactionDialog);
                }

                if (error_occured == null) {
                    return new MethodInvocationResult();
                }
                else {
                    return new MethodInvocationResult(error_occured);
                }
            }
            else
                return new MethodInvocationResult("Could not configure RTP!");
        }
        /// <summary>
        /// Ends the dialog after retries run out by sending a BYE with a Reason of 491 "Retries
        /// exhausted", addressed like the INVITE. The dialog and route set come from the last
        /// failure's SipError, and the send is not awaited.
        /// </summary>
        protected override void TransactionRetriesExhausted(MethodInvocationResult lastFailure)
        {
            //Let the remote party know about the External Error
            InviteClientTransactionArgs args = _TransactionArguments as InviteClientTransactionArgs;

            Independentsoft.Sip.Methods.Bye byeRequest = new Independentsoft.Sip.Methods.Bye();
            byeRequest.Uri = args.Uri;
            byeRequest.To = new ContactInfo("sip:" + args.RemoteLineId + "@" + SipCall.Ape.UnresolvedDomain);
            byeRequest.From = new ContactInfo("sip:" + SipCall.Ape.UserName + "@" + SipCall.Ape.UnresolvedDomain);

            ReasonHeader byeReason = new ReasonHeader(491, false, "Retries exhausted");
            byeReason.InsertIntoRequest(byeRequest);

            lastFailure.SipError.Dialog.SetRequest(byeRequest, SipCallDirection.Outgoing);
            SipCall.Ape.TransactionLayer.SendRequest(byeRequest, lastFailure.SipError.Dialog.RouteSet);
        }

        /// <summary>
        /// Null unless the final response was 301 or 302.
        /// </summary>
        public string DivertedNumber {
            get {
                return _DivertedNumber;
            }
        }

        /// <summary>
        /// Set from the latest 2xx response handled by ResponseLogic; null if none arrived.
        /// </summary>
        public Independentsoft.Sip.Contact RemoteContact {
            get {
                return _RemoteContact;
            }
        }

        public Independentsoft.Sip.ContactInfo From {
            get {
                return _From;
            }
        }

        public Independentsoft.Sip.ContactInfo To {
            get {
                return _To;
            }
        }

        /// <summary>
        /// Marks the transaction cancelled and, if an INVITE has already been built, asks the
        /// transaction layer to cancel it with the given reason.
        /// </summary>
        public void Cancel(ReasonHeader reason)
        {
            _InviteCancelled = true;
            if (_PendingInvite != null) {
                SipCall.Ape.TransactionLayer.CancelInvite(_PendingInvite, reason);
            }
        }

        #region Intended for Referrals

        /// <summary>
        /// Set by Cancel and checked once before the INVITE is sent.
        /// </summary>
        private bool _InviteCancelled;
        public SipDialog TransactionDialog
        {
            get { return _TransactionDialog; }
        }

        public Independentsoft.Sip.Request TransactionInvite {
            get {
                return _PendingInvite;
            }
        }

        #endregion

        #region SessionState Incident
        /// <summary>
        /// Limits StateChanged to a single firing per scheduler.
        /// </summary>
        private bool _StateChangedFired = false;
        /// <summary>
        /// The SDP of the latest accepted response that carried one, stored before RTP is
        /// configured, so it is kept even if configuration fails.
        /// </summary>
        private SessionDescription _AnswerSdp;

        public SessionDescription AnswerSdp {
            get {
                return _AnswerSdp;
            }
        }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public InviteClientScheduler(SipCall sipCall, InviteClientTransactionArgs transactionArguments)
            : base(sipCall, transactionArguments)
        {
        }
    }
}
