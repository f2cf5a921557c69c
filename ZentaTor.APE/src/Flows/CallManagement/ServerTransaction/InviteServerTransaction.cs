/*
 * Runs the server side of one incoming SIP INVITE as a two-state machine owned by a SipCall. The
 * call must pass every request to Transact, which binds the transaction to the request's dialog
 * and forwards the request to the current state. The Initialization state reads the SDP offer (or
 * notes that it is missing), sets up RTP and the expiration timer, and sends 180 Ringing. It then
 * answers any CANCEL or BYE it has recorded with 487, or moves to Progress. Progress sends and
 * resends 200 OK or 302 until an ACK, CANCEL, BYE, hang-up or expiry ends the transaction.
 * Responses are built in callbacks queued on the dispatcher's sender queue.
 */
using System;
using System.Net;
using System.Threading;
using System.Diagnostics;

using Independentsoft.Sip;
using Independentsoft.Sip.Sdp;
using Independentsoft.Sip.Responses;


using ZentaTor.LogUtils;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows;
using ZentaTor.APE.Exception;
using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.APE.RealTimeProtocol;
using ZentaTor.APE.Flows.CallManagement.ClientTransaction;

namespace ZentaTor.APE.Flows.CallManagement.ServerTransaction
{
	/// <summary>
	/// The INVITE-initialized Server Transaction framework.
	/// </summary>
	public class InviteServerTransaction : ServerTransactionBase, ISipMessageSelectionCriterion
	{
		/// <summary>
		/// Holds both state instances; the constructor selects Initialization and _HandleInvite
		/// switches to Progress.
		/// </summary>
		private InviteServerTranStateContainer _StateContainer;
		private MohInviteClientTransaction _MohClientTransaction;
		/// <summary>
		/// Set by a CANCEL or BYE seen in the Initialization state. After the 180 is sent, a
		/// non-null value means the INVITE is answered with 487 instead of moving to Progress.
		/// </summary>
		private Request _PendingCancel;
		/// <summary>
		/// Stays null until the Initialization state receives an INVITE. Later INVITEs are compared
		/// against it to spot merged requests and loops, and every response here is built from it.
		/// </summary>
		private Request _TransactionInvite;
		/// <summary>
		/// Looked up again from the call's dialog pool on each Transact call. The dialog's requests
		/// and responses stay registered until Dispose withdraws them.
		/// </summary>
		private SipDialog _TransactionDialog;
		/// <summary>
		/// Copied from the dialog state on each Transact call. While true, IsMet does not claim BYE
		/// requests.
		/// </summary>
		private bool _EarlyState;
		private SipCall _Call;
		/// <summary>
		/// Set only when the INVITE carries SDP, from the offer's session mode and connection
		/// address; it later picks the direction attribute of the answer SDP.
		/// </summary>
		private bool _IsHeldByRemoteParty;
		/// <summary>
		/// True when the INVITE had no SDP. The 200 OK then carries an offer, and the ACK must
		/// carry the answer before RTP transmission starts.
		/// </summary>
		private bool _ExpectAnswerInAck;

		/// <summary>
		/// Private backing delegate for StateChanged; StateBase.ChangeState raises it only on
		/// entering the Progress state.
		/// </summary>
		private event TransactionEvent _EStateChanged;

		protected void FireStateChangedEvent()
		{
			if(_EStateChanged != null)
			{
				_EStateChanged();
			}
		}

		#region Protected methods and properties

		protected InviteServerTranStateContainer StateContainer
		{
			get
			{
				return _StateContainer;
			}
		}

		// The name is self-explanatory. Mostly called in the Initialization State.
		protected override void OnExpirationTimerFire()
		{
			(CurrentState as StateBase).OnExpiration();
		}

		#endregion


		#region Public methods and properties

		/// <summary>
		/// Gets the SipCall flow object associated to this transaction.
		/// </summary>
		public SipCall SipCall
		{
			get
			{
				// Returns null when the parent flow is not a SipCall.
				return ParentFlow as SipCall;
			}
		}

		/// <summary>
		/// The event fires upon state changed, mostly upon entering the Progress state.
		/// </summary>
		public event TransactionEvent StateChanged
        {
            add
            {
				_EStateChanged += value;
            }
            remove
            {
				_EStateChanged -= value;
            }
        }

		/// <summary>
		/// Null until Transact runs, and again after Dispose.
		/// </summary>
		public SipDialog TransactionDialog
		{
			get
			{
				return _TransactionDialog;
			}
		}

		/// <summary>
		/// Null until the first INVITE reaches the Initialization state.
		/// </summary>
		public Independentsoft.Sip.Request TransactionInvite
		{
			get
			{
				return _TransactionInvite;
			}
		}

		#endregion


		#region ISipMessageSelectionCriterion members

		/// <summary>
		/// Returns true if the request satisfies the transaction.
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		public bool IsMet(Request request)
		{
			// The method only claims requests; it never looks at dialog identifiers, so matching
			// to this call relies on how the dispatcher routes requests.
			bool is_invite = request.Method == SipMethod.INVITE;
			bool is_cancel = request.Method == SipMethod.CANCEL;
			bool is_bye    = request.Method == SipMethod.BYE;
			bool is_ack    = request.Method == SipMethod.ACK;

			// INVITE, ACK and CANCEL are always claimed; BYE is claimed only once the dialog is no
			// longer early. For example, a BYE arriving while the call is still ringing returns
			// false.
			bool lhs = is_invite || is_ack || is_cancel;
			if(_EarlyState == false)
			{
				lhs |= is_bye;
			}

			return lhs;
		}

		/// <summary>
		/// Returns false for responses, which is meaningless for server transactions.
		/// </summary>
		/// <param name="response"></param>
		/// <returns></returns>
		public bool IsMet(Response response)
		{
			return false;
		}

		#endregion


		/// <summary>
		/// Stays false when the INVITE had no SDP.
		/// </summary>
		public bool IsHeldByRemoteParty
		{
			get 
			{ 
				return _IsHeldByRemoteParty; 
			}
		}

		/// <summary>
		/// Cancels the transaction.
		/// </summary>
		public void CancelTransaction()
		{
			(CurrentState as StateBase).CancelTransaction();
		}

		/// <summary>
		/// Answers the invite request.
		/// </summary>
		public void Answer()
		{
			(CurrentState as StateBase).Answer();
		}

		/// <summary>
		/// Hangs up the transaction/associated call while the call is ringing.
		/// </summary>
		public void HangUp()
		{
			(CurrentState as StateBase).HangUp();
		}

		/// <summary>
		/// Divert the invite request to another party.
		/// </summary>
		/// <param name="divert_to_ext">The divert-to extension number.</param>
		public void Divert(string divert_to_ext)
		{
			(CurrentState as StateBase).Divert(divert_to_ext);
		}

		/// <summary>
		/// Disposes all resources.
		/// </summary>
		public override void Dispose()
		{
			// Removes the registrations the constructor made for this object, then those Transact
			// made for the dialog.
			WithdrawRequest(this);
			WithdrawResponse(this);

			WithdrawRequest(_TransactionDialog);
			WithdrawResponse(_TransactionDialog);
			_TransactionDialog = null;

			_Call   = null;

			base.Dispose();
		}

		public void Transact(Request request)
		{
			// Each call looks the dialog up again for the given request, so _TransactionDialog and
			// _EarlyState always reflect the most recent request.
			_TransactionDialog = _Call.DialogPool.GetDialog(request);
			_EarlyState = _TransactionDialog.DialogState == DialogState.Early;

			// Registering the dialog lets messages for it reach the dispatcher while this
			// transaction lives; Dispose undoes this.
			RequireRequest(_TransactionDialog);
			RequireResponse(_TransactionDialog);

			// Forwarded only after the dialog fields are set, because the states read
			// _TransactionDialog, for example when sending 403.
			CurrentState.OnRequest(request);
		}

		/// <summary>
		/// Creates the transaction for the given call. The SIP INVITE request is delivered
		/// later through the transaction layer.
		/// </summary>
		/// <param name="call">The call object.</param>
		/// <param name="moh_transaction">The associated outgoing music-on-hold invite transaction, if any.</param>
		public InviteServerTransaction(SipCall call,
			MohInviteClientTransaction moh_transaction) : base(call)
		{
			// The music-on-hold transaction is only stored here.
			_MohClientTransaction = moh_transaction;
			_Call		= call;

			// No strings attached.
			RequireRequest(this);
			// Registers this object as a request and response selector; IsMet decides which
			// requests it claims.
			RequireResponse(this);

			// The container creates both states up front, each bound to this transaction, so
			// switching state never allocates.
			_StateContainer = new InviteServerTranStateContainer(this);
			CurrentState = _StateContainer[InviteServerTransactionState.Initialization];
		}

		#region State implementations

		/// <summary>
		/// Maps each InviteServerTransactionState value to its single state instance.
		/// </summary>
		protected class InviteServerTranStateContainer : Flow.StateContainerBase<InviteServerTransactionState, StateBase>
		{
			public InviteServerTranStateContainer(InviteServerTransaction invite_server_tran)
			{
				AddState(InviteServerTransactionState.Initialization, new TransactionInitializationState(invite_server_tran));
				AddState(InviteServerTransactionState.Progress, new TransactionProgressState(invite_server_tran));
			}
		}

		/// <summary>
		/// Shared base for the leaf states. Its Answer, HangUp, Divert, CancelTransaction and
		/// OnExpiration do nothing, so a call in a state that does not override them is silently
		/// ignored.
		/// </summary>
		protected class StateBase : Flow.FlowState
		{
			/// <summary>
			/// Runs on the sender queue. It reuses the To tag of the INVITE's dialog so that the
			/// 487 carries the same tag as the earlier 180 Ringing.
			/// </summary>
			private MethodInvocationResult _487RequestTerminated(ICallbackCapsuleArgs args)
			{
				SipDialog server_dialog = this.Transaction.SipCall.DialogPool.GetDialog(this.Transaction._TransactionInvite);

				Response response = Ape.TransactionLayer.CreateResponse487_RequestTerminated(this.Transaction._TransactionInvite);
				response.To = new ContactInfo() { Address = response.To.Address, Tag = server_dialog.ToTag };
				Ape.TransactionLayer.SendResponse(response);

				return new MethodInvocationResult();
			}

			/// <summary>
			/// Expects RequestArgs that wrap the CANCEL or BYE being acknowledged.
			/// </summary>
			private MethodInvocationResult _202Accepted(ICallbackCapsuleArgs args)
			{
				RequestArgs req_args = args as RequestArgs;
				Ape.TransactionLayer.SendResponse202_Accepted(req_args.Request);

				return new MethodInvocationResult();
			}

			/// <summary>
			/// Queues the 487 and blocks for at most 500 ms. The wait result is ignored, so the
			/// caller goes on even if the callback has not run yet.
			/// </summary>
			protected void Send487RequestTerminated()
			{
				CallbackCapsule cap = new CallbackCapsule(_487RequestTerminated, null, null);
				Ape.SipMessageDispatcher.SenderQueue.PushBack(cap);
				cap.CallCompletedEvent.WaitOne(500, false);
			}

			/// <summary>
			/// Same queue-and-wait pattern as Send487RequestTerminated, for a 202 to the given
			/// request.
			/// </summary>
			protected void Send202Accepted(Request request)
			{
				CallbackCapsule cap = new CallbackCapsule(_202Accepted, new RequestArgs(request), null);
				Ape.SipMessageDispatcher.SenderQueue.PushBack(cap);
				cap.CallCompletedEvent.WaitOne(500, false);
			}

			/// <summary>
			/// Returns false for null or non-INVITE requests. Both headers are lowercased before
			/// the substring tests, so matching ignores case.
			/// </summary>
			protected bool InviteRequestsAutoAnswer(Request invite)
			{
				bool result = false;

				if (invite != null && invite.Method == SipMethod.INVITE)
				{
					// A fixed marker inside the Alert-Info header asks for auto answer.
					string Alert_Info = invite.Header[StandardHeader.Alert_Info];
					if(!String.IsNullOrEmpty(Alert_Info))
					{
						result |= Alert_Info.ToLowerInvariant().Contains("<http://127.0.0.1/answer>");
					}

					// A Call-Info header containing answer-after=0 also asks for auto answer;
					// either header is enough.
					string Call_Info = invite.Header[StandardHeader.Call_Info];
					if(!String.IsNullOrEmpty(Call_Info))
					{
						result |= Call_Info.ToLowerInvariant().Contains("answer-after=0");
					}
				}

				return result;
			}


			public InviteServerTransaction Transaction
			{
				get
				{
					return Flow as InviteServerTransaction;
				}
			}

			public virtual void Answer()
			{
			}

			public virtual void HangUp()
			{
			}

			public virtual void Divert(string divert_to_ext)
			{
			}

			public virtual void CancelTransaction()
			{
			}

			public virtual void OnExpiration()
			{
			}

			/// <summary>
			/// Only entering the Progress state raises StateChanged, which notifies listeners that
			/// the call is ringing and can be answered.
			/// </summary>
			public override void ChangeState(Flow.FlowState new_state)
			{
				base.ChangeState(new_state);

				if(new_state is TransactionProgressState)
				{
					Transaction.FireStateChangedEvent();
				}
			}

			public StateBase(InviteServerTransaction invite_server_tran)
				: base(invite_server_tran)
			{
			}
		}

		//
		//  Leaf states
		//

		/// <summary>
		/// The initial state of the transaction. It sends back 180 Ringing response.
		/// </summary>
		protected class TransactionInitializationState : StateBase
		{
			/// <summary>
			/// Sends 180 only while the dialog is early. The library returns the To tag it chose,
			/// and that tag is stored on the dialog for the later 487 and 200 OK.
			/// </summary>
			private MethodInvocationResult _180Ringing(ICallbackCapsuleArgs args)
			{
				SipDialog dialog = Transaction.SipCall.DialogPool.GetDialog(Transaction._TransactionInvite);
				if(dialog.DialogState == DialogState.Early)
				{
					dialog.ToTag = Ape.TransactionLayer.SendResponse180_Ringing(Transaction._TransactionInvite).To.Tag;
				}
				return new MethodInvocationResult();
			}

			private MethodInvocationResult _183SessionProgress(ICallbackCapsuleArgs args)
			{
				SipDialog dialog = Transaction.SipCall.DialogPool.GetDialog(Transaction._TransactionInvite);
				if(dialog.DialogState == DialogState.Early)
				{
					dialog.ToTag = Ape.TransactionLayer.SendResponse183_SessionProgress(Transaction._TransactionInvite).To.Tag;
				}
				return new MethodInvocationResult();
			}

			// Sends back 403 Forbidden.
			private MethodInvocationResult _403Forbidden(ICallbackCapsuleArgs args)
			{
				// Answers a second INVITE whose CSeq differs from the stored one. The 403 copies
				// From, To and CSeq from that request, not from the stored INVITE.
				RequestArgs Req_Args = args as RequestArgs;
				SipDialog dialog = Transaction._TransactionDialog;
				Forbidden forbidden_response = new Forbidden();

				// An early dialog gets a freshly generated To tag before the 403 is recorded on
				// it.
				if(dialog.DialogState == DialogState.Early)
				{
					dialog.ToTag = SipDialog.GenerateTag();
				}
				forbidden_response.From = Req_Args.Request.From;
				forbidden_response.To = Req_Args.Request.To;
				forbidden_response.CSeq = Req_Args.Request.CSeq;

				dialog.SetResponse(forbidden_response);

				Ape.TransactionLayer.SendResponse(forbidden_response);

				return new MethodInvocationResult();
			}

			// Sends back 488 NotAcceptableHere upon channel reservation failure.
			private MethodInvocationResult _488NotAcceptableHere(ICallbackCapsuleArgs args)
			{
				// Sent when the offer is unusable or RTP could not be reserved; it is queued
				// without waiting.
				Ape.TransactionLayer.SendResponse488_NotAcceptableHere(Transaction._TransactionInvite);
				return new MethodInvocationResult();
			}

			// This function deals with the initial INVITE request.
			private void _HandleInvite(Request request)
			{
				// Success paths return early. Every failure (no common codec, an exception, or a
				// receiver that will not start) falls through to the 488 at the end.
				if(request.SessionDescription != null)
				{	// SDP carried in INVITE

					// A session-level connection line takes precedence; otherwise the first media
					// line's connection is used.
					Connection sdp_connection = request.SessionDescription.Connection;
					if(sdp_connection == null)
					{
						sdp_connection = request.SessionDescription.Media[0].Connection;
					}

					UASSdpHandler uas_sdp_handler = new UASSdpHandler(Ape, request.SessionDescription);
					Transaction._Call.IsRfc2833Supported = uas_sdp_handler.IsRfc2833Supported;
					// At least one codec must be shared with the offer; the first shared codec is
					// the one used.
					if(uas_sdp_handler.SupportedCodecs.Length > 0)
					{
						try
						{
							// IPAddress.Parse throws when the address is not a literal IP. The
							// catch below logs this, and the request ends with 488.
							IPEndPoint sdp_server_ip_ep = new IPEndPoint(IPAddress.Parse(sdp_connection.Address), request.SessionDescription.Media[0].Port);
							Transaction.SipCall.AccessRtp(delegate(Rtp rtp) {
								rtp.RemoteEndPoint = sdp_server_ip_ep;		// Set Rtp peer (receiver) end-point
								rtp.Codec = uas_sdp_handler.SupportedCodecs[0];
							});							

							// The remote side counts as holding the call when its mode is neither
							// sendrecv nor reserve-port-only, or when it offers 0.0.0.0. For
							// example, an offer with sendonly sets it to true.
							Transaction._IsHeldByRemoteParty = (uas_sdp_handler.SessionMode != RtpSessionMode.SendRecv && 
								uas_sdp_handler.SessionMode != RtpSessionMode.ReservePortOnly) || uas_sdp_handler.Connection.Address == "0.0.0.0";
							if (Transaction.SipCall != null)
							{
								Transaction.SipCall.IsHeldByRemoteParty = Transaction.IsHeldByRemoteParty;
							}
							// When the offer does not allow two-way media, the transmitter is
							// stopped straight away.
							if (uas_sdp_handler.ClientSessionMode != RtpSessionMode.SendRecv)
							{
								Transaction.SipCall.AccessRtp(delegate(Rtp rtp) {
									rtp.StopTransmitter();
								});
							}
							// A call already held locally does not receive; the condition below
							// also skips starting the receiver in that case.
							if (Transaction.SipCall.State == SipCallState.Held)
							{
								Transaction.SipCall.AccessRtp(delegate(Rtp rtp) {
									rtp.StopReceiver();
								});
							}

							// For a call that is not held, the result of starting the receiver
							// decides between ringing and 488; the false argument is passed to
							// AccessRtp here.
							if( Transaction.SipCall.State == SipCallState.Held || 
								Transaction.SipCall.AccessRtp(delegate(Rtp rtp){ return rtp.StartReceiver(); }, false) ) // Rtp session activated
							{
								// The Expires header overrides the default. A missing or
								// non-numeric value makes Parse throw, and the empty catch keeps
								// the default; for example, "Expires: 60" gives a 60 s timer.
								int expire_seconds = (int)ApeConst.ExpirationTimerCapsuleInterval.TotalSeconds; // the default
								try
								{
									expire_seconds = Int32.Parse(Transaction._TransactionInvite.Header[StandardHeader.Expires]);
								}
								catch
								{
								}

								// When the timer fires it calls OnExpiration on the current state.
								// That does nothing in Initialization and hangs up in Progress.
								Transaction.ExpirationTimerCounter = new MultipleCounterTimerCounter(new TimeSpan(0,0,expire_seconds));
								Transaction.StartExpirationTimer();
					
								// Call back responder
								if(InviteRequestsAutoAnswer(request))
								{
									// Only recorded on the call; this class never acts on the flag
									// itself.
									Transaction.SipCall.AutoAnswerRequest = AnswerMode.AnswerAutomatically;
								}

								// The 180 is sent on the sender queue, and this thread waits up to
								// 2 s for it before checking for a CANCEL or BYE.
								CallbackCapsule response_queue_cap = new CallbackCapsule(_180Ringing, null, null);
								Ape.SipMessageDispatcher.SenderQueue.PushBack(response_queue_cap);
								response_queue_cap.CallCompletedEvent.WaitOne(2000, false);

								// Cancel event has occurred
								if(Transaction._PendingCancel != null)
								{
									// A CANCEL or BYE recorded before this point ends the
									// transaction with 487 instead of letting the call progress.
									Transaction.StopExpirationTimer();
									Send487RequestTerminated();
									Transaction.FireCancelledEvent();
								}
								else	// Things are satisfying...
								{	// All the touches from now will relate to the progress state
									// Entering Progress raises StateChanged through ChangeState.
									ChangeState(Transaction.StateContainer[InviteServerTransactionState.Progress]);
								}
								return;
							}
						}
						catch(System.Exception e) // Rtp session reservation failed
						{
							ApplicationLog<ApeLogCategories>.WriteEntry("The INVITE server transaction failed:\n" + e, LogDetailLevel.Normal, 
								ApeLogCategories.ZentaTor, 0, EventLogEntryType.Error);
						}
					}
				}
				else // SDP is absent, return SDP in 180 & retirect the response in the ACK
				{
					// Without SDP, only the local receiver is started; the remote endpoint and
					// codec are taken from the ACK later.
					if(Transaction.SipCall.AccessRtp(delegate(Rtp rtp){ return rtp.StartReceiver(); }, false))
					{
						int expire_seconds = (int)ApeConst.ExpirationTimerCapsuleInterval.TotalSeconds; // the default

						// Makes Answer send a 200 OK with an offer, and makes the ACK handler
						// require SDP.
						Transaction._ExpectAnswerInAck = true;

						try
						{
							expire_seconds = Int32.Parse(Transaction._TransactionInvite.Header[StandardHeader.Expires]);
						}
						catch
						{
						}

						Transaction.ExpirationTimerCounter = new MultipleCounterTimerCounter(new TimeSpan(0,0,expire_seconds));
						Transaction.StartExpirationTimer();
					
						// Call back responder including SDP.
						CallbackCapsule response_queue_cap = new CallbackCapsule(_180Ringing, null, null);
						// Same 2 s wait as the SDP path; the ringing response itself carries no
						// SDP.
						Ape.SipMessageDispatcher.SenderQueue.PushBack(response_queue_cap);
						response_queue_cap.CallCompletedEvent.WaitOne(2000, false);

						// Event cancelled
						if(Transaction._PendingCancel != null)
						{
							Transaction.StopExpirationTimer();
							Send487RequestTerminated();
							Transaction.FireCancelledEvent();
						}
						else	// ..., normal...
						{	// All the touches from now will relate to the progress state
							ChangeState(Transaction.StateContainer[InviteServerTransactionState.Progress]);
						}
						return;
					}
				}

				// Not acceptable request, send back 488 NotAcceptableHere
				CallbackCapsule response_queue_cap_undef = new CallbackCapsule(_488NotAcceptableHere, null, null);
				// Queued without waiting, and the cancelled event fires at once.
				Ape.SipMessageDispatcher.SenderQueue.PushBack(response_queue_cap_undef);
				Transaction.FireCancelledEvent();

				return;
			}


			public override void OnRequest(Request request)
			{
				// Retransmitted INVITEs, ACKs and other methods fall through this switch without
				// any response.
				switch (request.Method)
				{
					case SipMethod.INVITE:
						// Merged INVITES occur, so test if it's processing first
						if (Transaction._TransactionInvite == null)
						{
							// Stored before handling, so an INVITE arriving during _HandleInvite
							// is treated as a duplicate.
							Transaction._TransactionInvite = request;

							_HandleInvite(request);
							return;
						}
						else if (request.CSeq != Transaction._TransactionInvite.CSeq)	// Merged request
						{
							// A different CSeq marks a merged request, which gets 403 Forbidden.
							CallbackCapsule response_queue_cap = new CallbackCapsule(_403Forbidden, new RequestArgs(request), null);
                            Ape.SipMessageDispatcher.SenderQueue.PushBack(response_queue_cap);
							return;
						}
						else if(String.IsNullOrEmpty(request.To.Tag) &&
							request.From.Tag == Transaction._TransactionInvite.From.Tag && 
							request.CallID == Transaction._TransactionInvite.CallID &&
							SipClientTransaction.GetFirstViaBranch(Transaction._TransactionInvite.Via) != SipClientTransaction.GetFirstViaBranch(request.Via))
						{
							// Follows the rule postulated for SIP loop detection in RFC3261 Chapter 8.2.2.2
							Response resp = Ape.TransactionLayer.CreateResponse482_LoopDetected(request);
							// Rebuilds the To header of the 482 with a tag from
							// GenerateDeterministicTag for this request, because the looped INVITE
							// itself has no To tag.
							ContactInfo To = new ContactInfo(resp.To.ToString());
							To.Tag = Ape.TransactionLayer.GenerateDeterministicTag(request);
							resp.To = To;
							Ape.TransactionLayer.SendResponse(resp);
						}
						break;
					case SipMethod.CANCEL:
						// Here CANCEL only records the request and returns 202. The 487 for the
						// INVITE is sent by _HandleInvite once ringing has been sent.
						Transaction._PendingCancel = request;

						Send202Accepted(request);
                                
						break;
					case SipMethod.BYE:
						// BYE is handled exactly like CANCEL in this state.
						Transaction._PendingCancel = request;

						Send202Accepted(request);

						break;
					default:
						break;
				}
			}

			public TransactionInitializationState(InviteServerTransaction invite_server_tran)
				: base(invite_server_tran)
			{
			}
		}


		/// <summary>
		/// The state where the trans-saction responses 200 OK, accordingly to the various events propagated from outer flows.
		/// </summary>
		protected class TransactionProgressState : StateBase
		{
			/// <summary>
			/// Shared timer fetched per Ape type. A registered capsule is resent at its interval
			/// until it is unregistered.
			/// </summary>
			private MultipleCounterTimer _AnswerResendingTimer;

			// Generates the SDP answer to the offer carried in the INVITE request.
			private SessionDescription _GenerateAnswerSdp()
			{
				// Rebuilds the answer from the stored INVITE's offer each time, so every resent
				// 200 OK reflects the current hold state.
				UASSdpHandler uas_sdp_handler = new UASSdpHandler(Ape, Transaction._TransactionInvite.SessionDescription);
				Transaction._Call.IsRfc2833Supported = uas_sdp_handler.IsRfc2833Supported;

				// Unless replaced below, the SDP advertises the transaction layer's local IP with
				// the RTP port read from the Rtp object.
				IPEndPoint sdp_ip_ep = Ape.TransactionLayer.LocalIPEndPoint;
				int local_port = 0;
				Transaction.SipCall.AccessRtp(delegate(Rtp rtp) { local_port = rtp.LocalPort; });

				SessionDescription answer_sdp = null;
				if(Transaction.SipCall.State == SipCallState.Held)
				{
					if(String.IsNullOrEmpty(Ape.MohExtension))
					{
						sdp_ip_ep = new IPEndPoint(IPAddress.Any, Ape.TransactionLayer.LocalIPEndPoint.Port);
						answer_sdp = uas_sdp_handler.GenerateUASAnswerSdp(sdp_ip_ep, local_port);
					}
					else if(Transaction.IsHeldByRemoteParty)
					{
						answer_sdp = uas_sdp_handler.GenerateUASAnswerSdp(sdp_ip_ep, local_port, "inactive");
					}
					else
					{
						answer_sdp = uas_sdp_handler.GenerateUASAnswerSdp(sdp_ip_ep, local_port, "sendonly");
					}
				}
				else if(Transaction.IsHeldByRemoteParty)
				{
					// Only the remote side holds, so this side answers recvonly.
					answer_sdp = uas_sdp_handler.GenerateUASAnswerSdp(sdp_ip_ep, local_port, "recvonly");
				}
				else
				{
					answer_sdp = uas_sdp_handler.GenerateUASAnswerSdp(sdp_ip_ep, local_port);
				}

				return answer_sdp;
			}

			// Resends 200 OK (INVITE) after the first, until received an ACK
			private CallbackCapsule _200OKAnswerCapsule;
			/// <summary>
			/// A SipDialog is built from the INVITE only to test whether it is early. If it is, the
			/// 200 OK is recorded on the transaction's dialog; otherwise it is recorded on the new
			/// one.
			/// </summary>
			private MethodInvocationResult _200OKAnswer(ICallbackCapsuleArgs args)
			{
				SipDialog dialog = new SipDialog(Transaction.TransactionInvite);
				OK ok_response = Ape.TransactionLayer.CreateResponse200_OK(Transaction._TransactionInvite) as OK;
				if(dialog.DialogState == DialogState.Early)
				{
					Transaction._TransactionDialog.SetResponse(ok_response);
				}
				else
				{
					dialog.SetResponse(ok_response);
				}

				// The answer SDP is generated again on every resend.
				ok_response.SessionDescription = _GenerateAnswerSdp();
				ok_response.Contact = Ape.TransactionLayer.CreateLocalContact();
				ok_response.Header[StandardHeader.Allow] = "INVITE, ACK, CANCEL, BYE, REFER, NOTIFY";
				ok_response.Header[StandardHeader.Supported] = "100rel";
				Ape.TransactionLayer.SendResponse(ok_response);

				return new MethodInvocationResult();
			}

			// Resends 200 OK (INVITE) without SDP after the first, until received an ACK (SDP should be attached)
			private CallbackCapsule _200OKOfferCapsule;
			/// <summary>
			/// Used when the INVITE had no SDP: the 200 OK carries a UAC-style offer, and the
			/// answer is expected in the ACK.
			/// </summary>
			private MethodInvocationResult _200OKOffer(ICallbackCapsuleArgs args)
			{
				SipDialog dialog = new SipDialog(Transaction.TransactionInvite);
				OK ok_response = Ape.TransactionLayer.CreateResponse200_OK(Transaction._TransactionInvite) as OK;
				if(dialog.DialogState == DialogState.Early)
				{
					Transaction._TransactionDialog.SetResponse(ok_response);
				}
				else
				{
					dialog.SetResponse(ok_response);
				}

				IPEndPoint sdp_ip_ep = Ape.TransactionLayer.LocalIPEndPoint;
				
				if(Transaction.SipCall.State == SipCallState.Held)
				{
					sdp_ip_ep = new IPEndPoint(IPAddress.Any, Ape.TransactionLayer.LocalIPEndPoint.Port);
				}

				UACSdpHandler sdp_handler = new UACSdpHandler(Ape);

				// The offer's media port is read from the Rtp object inside AccessRtp.
				Transaction.SipCall.AccessRtp(delegate(Rtp rtp){ok_response.SessionDescription = sdp_handler.GenerateUACOfferSdp(sdp_ip_ep, rtp.LocalPort);});

				ok_response.Contact = Ape.TransactionLayer.CreateLocalContact();
				ok_response.Header[StandardHeader.Allow] = "INVITE, ACK, CANCEL, BYE, REFER, NOTIFY";
				ok_response.Header[StandardHeader.Supported] = "100rel";
				Ape.TransactionLayer.SendResponse(ok_response);

				return new MethodInvocationResult();
			}

			/// <summary>
			/// Expects CallDivertArgs built by Divert from the stored INVITE and the target
			/// extension.
			/// </summary>
			private MethodInvocationResult _302MovedTemporarily(ICallbackCapsuleArgs args)
			{
				CallDivertArgs divert_args = args as CallDivertArgs;
				

				// Takes whatever GetDialog returns with no request; an empty pool throws
				// ApeException on the sender queue.
				SipDialog dialog = (this.Flow as InviteServerTransaction).SipCall.DialogPool.GetDialog();
				if(dialog == null)
				{
					throw new ApeException("The dialog pool is empty!");
				}
				// An early dialog gets a new To tag before the 302 is recorded on it.
				if(dialog.DialogState == DialogState.Early)
				{
					dialog.ToTag = SipDialog.GenerateTag();
				}

				// create 302
				Response res = new Response();
				// Via, CSeq, To and From are copied from the INVITE so that the 302 matches that
				// transaction.
				res.Via = divert_args.Request.Via;
				res.CSeq = divert_args.Request.CSeq;
				res.To = divert_args.Request.To;
				res.From = divert_args.Request.From;
				// For example, extension 204 gives the contact sip:204@ followed by
				// Ape.UnresolvedDomain.
				res.Contact = new Contact("sip:" + divert_args.DiverToExt + "@" + Ape.UnresolvedDomain);
				res.StatusCode = 302;
				res.Description = "Moved Temporarily";

				dialog.SetResponse(res);

				Ape.TransactionLayer.SendResponse(res);

				return new MethodInvocationResult();
			}

			//
			// leaf methods
			//

			public override void Answer()
			{
				// Sends once at once and registers the same capsule for resending. Resending stops
				// only when an ACK, CANCEL, BYE, hang-up, cancel or expiry unregisters it.
				if(Transaction._ExpectAnswerInAck == false)
				{
					Ape.SipMessageDispatcher.SenderQueue.PushBack(_200OKAnswerCapsule);
					_AnswerResendingTimer.RegisterCapsule(_200OKAnswerCapsule, new MultipleCounterTimerCounter(ApeConst.OKAnswerInterval));
				}
				else
				{
					// Uses the offer variant with its own resend interval, since the INVITE had no
					// SDP.
					Ape.SipMessageDispatcher.SenderQueue.PushBack(_200OKOfferCapsule);
					_AnswerResendingTimer.RegisterCapsule(_200OKOfferCapsule, new MultipleCounterTimerCounter(ApeConst.OKOfferInterval));
				}
			}

			public override void HangUp()
			{
				// Stops the expiry timer first, so it cannot fire HangUp a second time.
				Transaction.StopExpirationTimer();

				// All three capsules are unregistered, whichever of them was registered.
				_AnswerResendingTimer.UnregisterCapsule(_200OKAnswerCapsule);
				_AnswerResendingTimer.UnregisterCapsule(_200OKOfferCapsule);
				_AnswerResendingTimer.UnregisterCapsule(_302MovedTemporarilyCapsule);

				Send487RequestTerminated();
				Transaction.FireCancelledEvent();
			}

			/// <summary>
			/// Stays null until Divert runs; a non-null value later tells OnAckRequest that the ACK
			/// closes a 302.
			/// </summary>
			private CallbackCapsule _302MovedTemporarilyCapsule = null;
			public override void Divert(string divert_to_ext)
			{
				// Each Divert call creates a new capsule, so only the latest one is stored and
				// later unregistered.
				_302MovedTemporarilyCapsule = new CallbackCapsule(_302MovedTemporarily, new CallDivertArgs((this.Flow as InviteServerTransaction).TransactionInvite, divert_to_ext), null);
				Ape.SipMessageDispatcher.SenderQueue.PushBack(_302MovedTemporarilyCapsule);
				_AnswerResendingTimer.RegisterCapsule(_302MovedTemporarilyCapsule, new MultipleCounterTimerCounter(ApeConst.MovedTemporarilyInterval));
			}

			public override void OnResponse(Response response)
			{
			}

			/// <summary>
			/// Same cleanup as HangUp, but no 487 is sent.
			/// </summary>
			public override void CancelTransaction()
			{
				Transaction.StopExpirationTimer();

				_AnswerResendingTimer.UnregisterCapsule(_200OKAnswerCapsule);
				_AnswerResendingTimer.UnregisterCapsule(_200OKOfferCapsule);
				_AnswerResendingTimer.UnregisterCapsule(_302MovedTemporarilyCapsule);

				Transaction.FireCancelledEvent();
			}

			/// <summary>
			/// When the INVITE's expiry passes in this state, the call is hung up with 487.
			/// </summary>
			public override void OnExpiration()
			{
				HangUp();
			}


			//
			// Overridden coordinative member functions for sub-states to accomplish their derivative functionalities.
			//

			public override void OnRequest(Request request)
			{
				// Routes requests by method; any other method is ignored.
				if(request.Method == SipMethod.ACK)
				{
					OnAckRequest(request);
				}
				else if(request.Method == SipMethod.CANCEL || request.Method == SipMethod.BYE)
				{
					OnCancelByeRequest(request);
				}
				else if(request.Method == SipMethod.INVITE)
				{
					OnInviteRequest(request);
				}
			}

			/// <summary>
			/// In this state only a looped INVITE gets a response; a retransmission of the stored
			/// INVITE is ignored.
			/// </summary>
			private void OnInviteRequest(Request request)
			{
				// Loop check: same CSeq, Call-ID and From tag, no To tag, but a different top Via
				// branch. That means the same request came back along another path.
				if(Transaction._TransactionInvite != null && request.CSeq == Transaction._TransactionInvite.CSeq && 
					String.IsNullOrEmpty(request.To.Tag) &&
					request.From.Tag == Transaction._TransactionInvite.From.Tag && 
					request.CallID == Transaction._TransactionInvite.CallID &&
					SipClientTransaction.GetFirstViaBranch(Transaction._TransactionInvite.Via) != SipClientTransaction.GetFirstViaBranch(request.Via))
				{
					// Follows the rule postulated for SIP loop detection in RFC3261 Chapter 8.2.2.2
					Response resp = Ape.TransactionLayer.CreateResponse482_LoopDetected(request);
					ContactInfo To = new ContactInfo(resp.To.ToString());
					To.Tag = Ape.TransactionLayer.GenerateDeterministicTag(request);
					resp.To = To;
					Ape.TransactionLayer.SendResponse(resp);
				}
			}

			/// <summary>
			/// Acknowledges with 202, stops every resend and the expiry timer, answers the INVITE
			/// with 487, and fires cancelled.
			/// </summary>
			private void OnCancelByeRequest(Request request)
			{
				// The 202 is queued first, with its 500 ms wait, before the 487.
				Send202Accepted(request);

				_AnswerResendingTimer.UnregisterCapsule(_200OKAnswerCapsule);
				_AnswerResendingTimer.UnregisterCapsule(_200OKOfferCapsule);
				_AnswerResendingTimer.UnregisterCapsule(_302MovedTemporarilyCapsule);

				Transaction.StopExpirationTimer();
				Send487RequestTerminated();
				Transaction.FireCancelledEvent();
			}

			private void OnAckRequest(Request request)
			{
				// Stops resending 200 OK
				_AnswerResendingTimer.UnregisterCapsule(_200OKAnswerCapsule);
				// All resends stop, whichever response the ACK confirms.
				_AnswerResendingTimer.UnregisterCapsule(_200OKOfferCapsule);
				_AnswerResendingTimer.UnregisterCapsule(_302MovedTemporarilyCapsule);

				Transaction.StopExpirationTimer();
               
				// An ACK to a 302 ends the call here as cancelled, and no media is started.
				if(_302MovedTemporarilyCapsule != null)
				{
					Transaction.FireCancelledEvent();
					return;
				}

				// When neither side holds, the transmitter is started. When either side holds, the
				// transmitter is stopped and the transaction still ends as terminated.
				if(Transaction.SipCall.State != SipCallState.Held)
				{
					if(Transaction._IsHeldByRemoteParty == false)
					{
						// Timing is tricky. The approach here is to let the transmitter dispatch the first RTP with marker bit set!!!
						Thread.Sleep(200);

						// Waits 200 ms, then runs the delegate below. Success fires terminated;
						// failure fires cancelled.
						if(Transaction.SipCall.AccessRtp(GetAccessRtpAndReturnBoolDelegate(request), false))
						{
							Transaction.FireTerminatedEvent();
						}
						else
						{
							Transaction.FireCancelledEvent();  // RTP transmitter could not be started
						}
					}
					else
					{	// UAS is on hold, stop transmitter now
						Transaction.SipCall.AccessRtp(delegate(Rtp rtp) {rtp.StopTransmitter();});

						Transaction.FireTerminatedEvent();
					}
				}
				else
				{	// Already on hold, simply stop transmitter
					Transaction.SipCall.AccessRtp(delegate(Rtp rtp) {rtp.StopTransmitter();});

					Transaction.FireTerminatedEvent();
				}
			}

			/// <summary>
			/// Builds the delegate that the ACK handler runs inside AccessRtp. The transmitter is
			/// started only after the remote endpoint and codec are valid.
			/// </summary>
			private SipCall.AccessRtpAndReturnBoolDelegate GetAccessRtpAndReturnBoolDelegate(Request request)
			{
				return delegate(Rtp rtp) {
					// Only when the 200 OK carried an offer must the ACK supply the remote
					// endpoint and codec; otherwise the values from the INVITE remain.
					if(Transaction._ExpectAnswerInAck)
					{
						// A missing SDP, no shared codec, or an address that cannot be parsed
						// returns false, and the call ends cancelled.
						if(request.SessionDescription != null)
						{
							UASSdpHandler uas_sdp_handler = new UASSdpHandler(Ape, request.SessionDescription);
							Transaction._Call.IsRfc2833Supported = uas_sdp_handler.IsRfc2833Supported;
							if(uas_sdp_handler.SupportedCodecs.Length == 0) // Codec supported?
							{
								return false;
							}
							try
							{
								string sdp_server_ep = "";
								// The session-level connection is used when present; otherwise the
								// first media connection is used, with the first media line's
								// port.
								if(request.SessionDescription.Connection == null)
								{
									sdp_server_ep = request.SessionDescription.Media[0].Connection.Address;
								}
								else
								{
									sdp_server_ep = request.SessionDescription.Connection.Address;
								}
								IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(sdp_server_ep), 
									request.SessionDescription.Media[0].Port);
								rtp.RemoteEndPoint = endpoint;
								rtp.Codec = uas_sdp_handler.SupportedCodecs[0];
							}
							catch
							{
								return false;
							}
						}
						else
						{
							return false;	// no SDP in the ACK
						}
					}
					// Reached directly when no answer was expected in the ACK; it returns whatever
					// StartTransmitter returns.
					return rtp.StartTransmitter();
				};
			}

			public TransactionProgressState(InviteServerTransaction invite_server_tran)
				: base(invite_server_tran)
			{
				// GetTimer is keyed on the Ape type.
				_AnswerResendingTimer = MultipleCounterTimer.GetTimer(Ape.GetType());

				// The 200 OK capsules are created once and reused, so register and unregister
				// calls always refer to the same instances.
				_200OKAnswerCapsule = new CallbackCapsule(_200OKAnswer, null, null);
				_200OKOfferCapsule = new CallbackCapsule(_200OKOffer, null, null);

				// Explicitly null until Divert, which lets OnAckRequest tell a 302 from a 200 OK.
				_302MovedTemporarilyCapsule = null;
			}
		}
		#endregion
	}
}
