using System;
using System.Diagnostics;
using Independentsoft.Sip;
using Independentsoft.Sip.Sdp;
using ZentaTor.LogUtils;
using ZentaTor.APE.Misc;
using ZentaTor.APE.SipTransactionLayer;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
    /// <summary>
    /// The music-on-hold leg of a third-party-controlled hold. It sends an INVITE without an offer
    /// to the MoH extension and takes the offer of its 2xx as MohSdp. Hold is then raised with that
    /// offer; the handler re-INVITEs the peer with it and hands back the peer's answer, which goes
    /// into the ACK of the MoH leg. Terminated follows a successful ACK. Any failure (no final
    /// response, an error response, no offer, or Hold refused) raises Cancelled instead, after the
    /// leg has been ACKed and, when it was set up, released with a BYE.
    /// </summary>
    public class MohInviteClientTransaction
    {
        public event TransactionEvent Cancelled;
        public event TransactionEvent Terminated;
        public event MohHoldEventHandler Hold;

        private readonly SipCall _SipCall;
        private readonly CallbackCapsule _TransactionCapsule;
        private SipDialog _TransactionDialog;
        private Contact _RemoteContact;
        private SessionDescription _MohSdp;
        private volatile bool _InProgress;
        private bool _Ended;

        /// <summary>
        /// The dialog of the MoH leg; the one given to LodgeTransaction.
        /// </summary>
        public SipDialog TransactionDialog
        {
            get { return _TransactionDialog; }
        }

        /// <summary>
        /// The Contact of the MoH server's 2xx; until then, or without one, the MoH URI.
        /// </summary>
        public Contact RemoteContact
        {
            get { return _RemoteContact; }
        }

        /// <summary>
        /// True from LodgeTransaction until Terminated or Cancelled is raised.
        /// </summary>
        public bool InProgress
        {
            get { return _InProgress; }
        }

        /// <summary>
        /// The offer of the MoH server's 2xx; set before Hold is raised.
        /// </summary>
        public SessionDescription MohSdp
        {
            get { return _MohSdp; }
        }

        /// <summary>
        /// The capsule that runs the transaction; its CallCompletedEvent is set when the
        /// transaction has ended, after Terminated or Cancelled.
        /// </summary>
        public CallbackCapsule TransactionCapsule
        {
            get { return _TransactionCapsule; }
        }

        /// <summary>
        /// Queues the transaction on the sender queue. Only the first call does anything.
        /// </summary>
        public void LodgeTransaction(MohInviteClientTransactionArgs args)
        {
            lock (this)
            {
                if (_InProgress || _TransactionCapsule.Args != null)
                {
                    return;
                }
                _InProgress = true;
                _TransactionDialog = args.Dialog;
                _RemoteContact = new Contact("<" + _MohUri(args) + ">");
                _TransactionCapsule.Args = args;
            }
            _SipCall.Ape.SipMessageDispatcher.SenderQueue.PushBack(_TransactionCapsule);
        }

        private string _MohUri(MohInviteClientTransactionArgs args)
        {
            return "sip:" + args.MohExtension + "@" + _SipCall.Ape.UnresolvedDomain;
        }

        private Independentsoft.Sip.Methods.Invite _CreateInvite(MohInviteClientTransactionArgs args)
        {
            Ape ape = _SipCall.Ape;
            Independentsoft.Sip.Methods.Invite invite = new Independentsoft.Sip.Methods.Invite();
            invite.Uri = _MohUri(args);
            invite.From = new ContactInfo("sip:" + ape.UserName + "@" + ape.UnresolvedDomain);
            invite.To = new ContactInfo(_MohUri(args));
            invite.Contact = ape.TransactionLayer.CreateLocalContact();
            args.Dialog.SetRequest(invite, SipCallDirection.Outgoing);
            invite.Allow = "INVITE, ACK, CANCEL, BYE, NOTIFY";
            // No offer: the MoH server makes it in its 2xx.
            invite.Accept = "application/sdp";
            return invite;
        }

        /// <summary>
        /// ACK for a final response; a 2xx ACK is a transaction of its own, so it gets a new
        /// branch and may carry the answer.
        /// </summary>
        private void _SendAck(Response response, Request last_invite, SessionDescription answer)
        {
            Ape ape = _SipCall.Ape;
            Independentsoft.Sip.Methods.Ack ack = new Independentsoft.Sip.Methods.Ack(response);
            ack.Contact = new Contact(last_invite.Header[StandardHeader.Contact]);
            ack.Via = last_invite.Via;
            if (response.StatusCode < 200 || response.StatusCode > 299)
            {
                ack.Uri = last_invite.Uri;
            }
            else
            {
                string branch = SipClientTransaction.GetFirstViaBranch(last_invite.Via);
                if (!string.IsNullOrEmpty(branch))
                {
                    ack.Via = last_invite.Via.Replace(branch, ape.TransactionLayer.GenerateUniqueBranch());
                }
            }
            if (answer != null)
            {
                ack.SessionDescription = answer;
            }
            ape.TransactionLayer.SendRequest(ack, _TransactionDialog.RouteSet).WaitForFinalTaskResponse();
        }

        private void _SendBye(MohInviteClientTransactionArgs args)
        {
            Ape ape = _SipCall.Ape;
            Independentsoft.Sip.Methods.Bye bye = new Independentsoft.Sip.Methods.Bye();
            bye.Uri = _RemoteContact.Address;
            bye.To = new ContactInfo(_MohUri(args));
            bye.From = new ContactInfo("sip:" + ape.UserName + "@" + ape.UnresolvedDomain);
            _TransactionDialog.SetRequest(bye, SipCallDirection.Outgoing);
            new ReasonHeader(16, true, "Music-on-Hold not used").InsertIntoRequest(bye);
            ape.TransactionLayer.SendRequest(bye, _TransactionDialog.RouteSet);
        }

        private MethodInvocationResult _TransactionLogic(ICallbackCapsuleArgs capsuleArgs)
        {
            MohInviteClientTransactionArgs args = capsuleArgs as MohInviteClientTransactionArgs;
            Ape ape = _SipCall.Ape;

            Independentsoft.Sip.Methods.Invite invite = _CreateInvite(args);
            SipClientTransaction.InviteTaskResponseWait invite_wait =
                ape.TransactionLayer.SendRequest(invite, _TransactionDialog.RouteSet) as SipClientTransaction.InviteTaskResponseWait;
            Response response = invite_wait.WaitForFinalTaskResponse();

            // The INVITE actually sent, for example after an authentication retry.
            Request last_invite = invite_wait.LastInvite != null ? invite_wait.LastInvite : invite;

            if (response == null)
            {
                ape.TransactionLayer.CancelInvite(last_invite, new ReasonHeader(16, true, "Music-on-Hold timed out"));
                return new MethodInvocationResult("Music-on-Hold INVITE got no final response");
            }

            if (response.StatusCode >= 300)
            {
                _SendAck(response, last_invite, null);
                return new MethodInvocationResult(new SipError(response, _TransactionDialog));
            }

            // The MoH leg is confirmed by its 2xx.
            _TransactionDialog.ToTag = response.To.Tag;
            if (!string.IsNullOrEmpty(response.Header[StandardHeader.RecordRoute]))
            {
                _TransactionDialog.RouteSet = new RecordRoute(response);
            }
            if (response.Contact != null && !string.IsNullOrEmpty(response.Contact.Address))
            {
                _RemoteContact = response.Contact;
            }
            _MohSdp = response.SessionDescription;

            SessionDescription answer = null;
            bool held = false;
            MohHoldEventHandler hold = Hold;
            if (_MohSdp != null && hold != null)
            {
                held = hold(new UASSdpHandler(ape, _MohSdp), out answer);
            }

            if (!held || answer == null)
            {
                // The 2xx still needs its ACK; the leg is then released.
                _SendAck(response, last_invite, null);
                _SendBye(args);
                return new MethodInvocationResult(_MohSdp == null ?
                    "Music-on-Hold 2xx carried no offer" : "Hold with the Music-on-Hold offer failed");
            }

            _SendAck(response, last_invite, answer);

            _InProgress = false;
            _Ended = true;
            TransactionEvent terminated = Terminated;
            if (terminated != null)
            {
                terminated();
            }
            return new MethodInvocationResult();
        }

        private void _TransactionFailed(MethodInvocationResult result)
        {
            ApplicationLog<ApeLogCategories>.WriteEntry(
                "Music-on-Hold leg failed: " + (result == null ? "no result" : result.ToString()),
                LogDetailLevel.ExternalMessage, ApeLogCategories.CALLCONTROL_SIP, 0, EventLogEntryType.Warning);

            _InProgress = false;
            // A Terminated handler that throws ends up here too; the transaction has ended
            // already then.
            if (_Ended)
            {
                return;
            }
            _Ended = true;
            TransactionEvent cancelled = Cancelled;
            if (cancelled != null)
            {
                cancelled();
            }
        }

        public MohInviteClientTransaction(SipCall sipCall)
        {
            _SipCall = sipCall;
            _TransactionCapsule = new CallbackCapsule(_TransactionLogic, null, _TransactionFailed);
        }
    }
}
