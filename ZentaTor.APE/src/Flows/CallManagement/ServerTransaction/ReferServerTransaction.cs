/*
 * Serves an incoming REFER on an existing call as a blind transfer. Transact stores the request
 * and finds its dialog in the call's dialog pool. It then checks that Referred-By yields a number
 * and that Refer-To suits a blind transfer. If both hold, it answers 202 Accepted and, when Try
 * has a handler, starts the expiration timer, sends an active NOTIFY carrying 100 Trying and
 * raises Try. If either check fails, it answers 400. Every response and NOTIFY is wrapped in a
 * CallbackCapsule and pushed onto the dispatcher's sender queue, where the private callbacks build
 * the message from the stored REFER and dialog. Cancel, Terminate and the expiration timer end the
 * refer event with a final NOTIFY.
 */
using System;
using ZentaTor.APE.Misc;

using I = Independentsoft.Sip;

namespace ZentaTor.APE.Flows.CallManagement.ServerTransaction
{
	public class ReferServerTransaction : ServerTransactionBase
	{
		private SipCall _Call;
        private I.Request _TransactionRefer;
		private SipDialog _TransactionDialog;
		
		/// <summary>
		/// Set once the transfer is handed to Try; Cancel and Terminate do nothing unless it is
		/// set.
		/// </summary>
		private bool   _InProgress = false;

		private string _Uri;
		
		public event InviteReplacesRequestCallback Try;
		
		/// <summary>
		/// Builds the 400 response by hand, copying From, To and CSeq from the stored REFER, and
		/// records it on the transaction's dialog before sending it.
		/// </summary>
		private MethodInvocationResult _400BadRequest(ICallbackCapsuleArgs args)
		{
			SipDialog dialog = _TransactionDialog;
			I.Response res = new I.Responses.BadRequest();
			res.From = this._TransactionRefer.From;
			res.To = this._TransactionRefer.To;
			res.CSeq = this._TransactionRefer.CSeq;
			dialog.SetResponse(res);
			this.Ape.TransactionLayer.SendResponse(res);
			
			return new MethodInvocationResult();
		}
		
		private MethodInvocationResult _Notify(ICallbackCapsuleArgs args)
		{
			NotifyArgs notifyArgs = args as NotifyArgs;
			
			I.Methods.Notify notify = new I.Methods.Notify();
		    // The NOTIFY goes to the REFER's Contact address, comes from the local user at the
		    // unresolved domain and is addressed to the REFER's From. Its body is a
		    // message/sipfrag status line under the refer event.
		    notify.Uri = new I.Contact(_TransactionRefer.Header[I.StandardHeader.Contact]).Address;
		    notify.From = new I.ContactInfo("sip:" + Ape.UserName + "@" + Ape.UnresolvedDomain);
		    notify.To = new I.ContactInfo("<" + _TransactionRefer.From.Address + ">");
		    notify.Contact = Ape.TransactionLayer.CreateLocalContact();
		    notify.ContentType = "message/sipfrag";
			notify.SubscriptionState = notifyArgs.SubscriptionState;
			notify.Body = notifyArgs.SipFrag;
			notify.Event = "refer";

			// Registers the NOTIFY with the REFER's dialog for the call's direction before sending
			// it along that dialog's route set.
			_TransactionDialog.SetRequest(notify, _Call.Direction);
			Ape.TransactionLayer.SendRequest(notify, _TransactionDialog.RouteSet);

			return new MethodInvocationResult();
		}
		
		private MethodInvocationResult _202Accepted(ICallbackCapsuleArgs args)
		{
			Ape.TransactionLayer.SendResponse202_Accepted(_TransactionRefer);

			return new MethodInvocationResult();
		}
		
		private void _SendNotify(string subscription_state, string sip_frag)
		{
			CallbackCapsule notifyCb = new CallbackCapsule(
					new CallbackCapsuleCallback(_Notify),
					new NotifyArgs(subscription_state, sip_frag)
				);
			Ape.SipMessageDispatcher.SenderQueue.PushBack(notifyCb);
			// Waits up to 500 ms for the callback to finish; the result of the wait is not
			// checked, so the caller moves on after the timeout either way.
			notifyCb.CallCompletedEvent.WaitOne(500, false);
		}
		
		private void _Send202Accepted()
		{
			CallbackCapsule cb202 = new CallbackCapsule(
					new CallbackCapsuleCallback(_202Accepted)
				);
			// Unlike the NOTIFY and 400 paths, the 202 is queued without waiting for it to
			// complete.
			Ape.SipMessageDispatcher.SenderQueue.PushBack(cb202);
		}
		
		private void _Send400BadRequest()
		{
			CallbackCapsule cb400 = new CallbackCapsule(
					new CallbackCapsuleCallback(_400BadRequest)
				);
			Ape.SipMessageDispatcher.SenderQueue.PushBack(cb400);
			cb400.CallCompletedEvent.WaitOne(500, false);
		}

		/// <summary>
		/// On expiry the refer is reported as timed out with a 487 status, but neither the
		/// cancelled nor the terminated event fires.
		/// </summary>
		protected override void OnExpirationTimerFire()
		{
			_SendNotify("terminated;timeout", "SIP/2.0 487 Request Terminated");
            _InProgress = false;
        }

		public string RemoteUri
		{
			get
			{
				// Usable only after Transact has stored a request. Falls back to the URI built
				// from the call's remote line id when the Contact header or its address is empty.
				string remote_uri_s = _TransactionRefer.Header[I.StandardHeader.Contact];
				if (!string.IsNullOrEmpty(remote_uri_s))
				{
					I.Contact remote_contact = new I.Contact(remote_uri_s);
					if (!string.IsNullOrEmpty(remote_contact.Address))
					{
						return remote_contact.Address;
					}
					else
					{
						return _Uri;
					}
				}
				else
				{
					return _Uri;
				}
			}
		}
		
		public void Cancel()
		{
			// Stops the expiration timer before sending the 487 NOTIFY and firing the cancelled
			// event.
			if (_InProgress)
			{
				StopExpirationTimer();
				_SendNotify("terminated;timeout", "SIP/2.0 487 Request Terminated");
				_InProgress = false;
				
				FireCancelledEvent();
			}
		}

		public void Terminate()
		{
			// Same shape as Cancel, but the final NOTIFY carries 200 OK and the terminated event
			// fires.
			if (_InProgress)
			{
				StopExpirationTimer();
				_SendNotify("terminated;reason=noResourse", "SIP/2.0 200 OK");
				_InProgress = false;

				FireTerminatedEvent();
			}
		}

		public I.Request TransactionRefer
		{
			get
			{
				return _TransactionRefer;
			}
		}

		public SipDialog TransactionDialog
		{
			get 
			{
				return _TransactionDialog;
			}
		}

		public void Transact(I.Request request)
		{
			I.ContactInfo ci_refer_to = new I.ContactInfo(request.Header[I.StandardHeader.ReferTo]);
			ReferTo _REFER_TO = new ReferTo(ci_refer_to.Address);
			string _NUMBER = SipUriConverter.SIPContactToNumber(request.Header[I.StandardHeader.ReferredBy]);

			_TransactionRefer = request;
			_TransactionDialog = _Call.DialogPool.GetDialog(request);

			// Both a non-empty Referred-By number and a Refer-To suited to blind transfer are
			// required; otherwise the peer gets 400 Bad Request and the cancelled event fires.
			if ( !String.IsNullOrEmpty(_NUMBER) && _REFER_TO.SuitableForBlindTransfer )
			{
				_Send202Accepted();

				// With no Try handler attached, the REFER is still accepted with 202, but only the
				// cancelled event follows.
				if (Try != null)
				{
					// Marks the transaction active and starts the timer before Try runs, so a
					// Cancel or Terminate issued from the handler finds it in progress.
					_InProgress = true;

					StartExpirationTimer();
					// The expires value is the whole seconds left on the timer, truncated by the
					// int cast: 29.8 s left gives active;expires=29.
					_SendNotify("active;expires=" + (int)ExpirationTimerCounter.TimeLeft.TotalSeconds, "SIP/2.0 100 Trying");

				    Try(_REFER_TO, _NUMBER);
				}
				else
				{
					FireCancelledEvent();
				}
			}
			else
			{
				_Send400BadRequest();
				FireCancelledEvent();
			}
		}
		
		public override void Dispose()
		{
			// Drops the references to the call, the REFER and the dialog; RemoteUri and the send
			// callbacks cannot be used afterwards.
			this._Call = null;
            this._TransactionRefer = null;
			this._TransactionDialog = null;
			
			base.Dispose();
		}

		public ReferServerTransaction(SipCall call)
            : base(call)
		{
			_Call = call;
			_Uri = "sip:" + call.RemoteLineId + "@" + Ape.UnresolvedDomain;
		}
	}
}
