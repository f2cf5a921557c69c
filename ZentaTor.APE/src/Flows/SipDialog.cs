// PACKAGE      : ZentaTor.APE.Flows
// CLASS        : SipDialog

using System;
using System.Security.Cryptography;
using Independentsoft.Sip;
using Independentsoft.Sip.Sdp;
using NUnit.Framework;
using ZentaTor.LogUtils;
using ZentaTor.APE.Flows.CallManagement;

namespace ZentaTor.APE.Flows
{
	/// <summary>
	/// Any SIP dialog attached to a specific SIP call.
	/// </summary>
	public class SipDialog : ISipMessageSelectionCriterion
	{
		public const int TagGenSeed = 0xF00000;
		public const int TagGenMaxValue = 0xFFFFFF;

		static readonly RandomNumberGenerator _Random = RandomNumberGenerator.Create();

		public SipTransactionLayer.RecordRoute RouteSet
		{
			get { return _RouteSet; }
			set { _RouteSet = value; }
		}

		SipTransactionLayer.RecordRoute _RouteSet = null;
		string _CallId;				// Call-ID header field of the SIP message that initiated this dialog
		string _FromTag;			// From-tag header field of the SIP message that initiated this dialog
		string _ToTag;				// To-tag header field from the remote party's response
		bool _OwnCallId;			// indicates whether the callID header value is ours

		public static string GenerateTag()
		{
			byte[] bytes = new byte[4];
			_Random.GetBytes(bytes);
			// The remainder is below 0xFFFFFF, so a tag is at most six lowercase hex digits with
			// no leading zeros, e.g. 0x1000000 % 0xFFFFFF = 1 gives "1".
			return (BitConverter.ToUInt32(bytes, 0) % (uint)TagGenMaxValue).ToString("x");
		}

		public virtual string ToTag
		{
			get { return _ToTag; }
			set { _ToTag = value; }
		}

		public virtual string FromTag
		{
			get { return _FromTag; }
			set { _FromTag = value; }
		}

		public string CallId
		{
			get { return _CallId; }
			set { _CallId = value; }
		}

		public bool OwnCallId
		{
			get { return _OwnCallId; }
		}

		public virtual ContactInfo CreateToHeaderField(string to_addr)
		{
			ContactInfo to_header_field = new ContactInfo(to_addr);
			// The To-tag is only added once confirmed; an early request must go out without one.
			if (DialogState == DialogState.Confirmed)
				to_header_field.Tag = _ToTag;
			return to_header_field;
		}

		public virtual ContactInfo CreateFromHeaderField(string address)
		{
			ContactInfo from_header_field = new ContactInfo(address);
			from_header_field.Tag = _FromTag;
			return from_header_field;
		}

		/// <summary>
		/// Complete the SIP request as a proper part of this dialog.
		/// </summary>
		public void SetRequest(Request request, SipCallDirection call_direction)
		{
			if (DialogState == DialogState.Confirmed)
			{
				if (call_direction == SipCallDirection.Outgoing)
				{
					request.From = CreateFromHeaderField("<" + request.From.Address + ">");
					request.To = CreateToHeaderField("<" + request.To.Address + ">");
				}
				else
				{
					request.To = CreateFromHeaderField("<" + request.To.Address + ">");
					request.From = CreateToHeaderField("<" + request.From.Address + ">");
				}
			}
			else
			{
				request.From = CreateFromHeaderField("<" + request.From.Address + ">");
				request.To = CreateToHeaderField("<" + request.To.Address + ">");
			}
			request.CallID = _CallId;
		}

		/// <summary>
		/// Complete the SIP response as a proper part of this dialog.
		/// </summary>
		public void SetResponse(Response response)
		{
			response.From = CreateFromHeaderField("<" + response.From.Address + ">");
			response.To = CreateToHeaderField("<" + response.To.Address + ">");
			response.CallID = _CallId;
		}

		public DialogState DialogState
		{
			get
			{
				// A null or empty To-tag is the only thing that makes a dialog early; setting
				// ToTag moves it to confirmed.
				return (_ToTag == null || _ToTag.Length == 0) ?
					DialogState.Early : DialogState.Confirmed;
			}
		}

		public bool IsMet(Request request)
		{			
			// Builds a throwaway dialog from the message's Call-ID and tags so the Equals rules
			// decide the match.
			SipDialog dialog = new SipDialog(request);
			if (Equals(dialog))
				return true;
			// Ok, this isn't the SIP_Dialog of the new incoming call, but we
			// have to accept Replaces headers in INVITEs
			if (request.Method == SipMethod.Invite)
			{
				Replaces replaces = new Replaces(request.Header[StandardHeader.Replaces]);
				if (!replaces.Valid)
					return false;			// Invalid Replaces header.

				// In the Replaces header there is a To-tag, because the incoming call
				// is the result of a Transfer, but we have to be aware that the
				// transfer target we are on a call with could be still in early dialog

				SipDialog replaces_dialog = new SipDialog(replaces.CallId,
					replaces.FromTag, replaces.ToTag);

				return Equals(replaces_dialog);
			}
			return false;		// this was not our INVITE and no Replaces in it
		}

		public bool IsMet(Response response)
		{
			SipDialog dialog = new SipDialog(response);
			return Equals(dialog);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			if (!(obj is SipDialog))
				return false;

			SipDialog dialogobj = obj as SipDialog;

			// While either side lacks a To-tag, match on Call-ID plus our From-tag appearing as
			// either tag, because the peer's copy may hold our tag in the To position.
			if (this.DialogState == DialogState.Early
				|| dialogobj.DialogState == DialogState.Early)
			{
				return ((dialogobj._CallId == _CallId) &&
					((dialogobj._FromTag == _FromTag) || (dialogobj._ToTag == _FromTag)));
			}
			else
			{
				// Confirmed dialogs match with tags in either order, since the same dialog seen
				// from the other direction has From and To swapped.
				return (((dialogobj._FromTag == _FromTag && dialogobj._ToTag == _ToTag) ||
					(dialogobj._FromTag == _ToTag && dialogobj._ToTag == _FromTag)) &&
					(dialogobj._CallId == _CallId));
			}
		}

		public override int GetHashCode()
		{
			// Built from the same fields Equals compares, but an early dialog can equal a
			// confirmed one with a different To-tag, so their hash codes can differ.
			string id = _CallId + _FromTag + _ToTag;
			if (string.IsNullOrEmpty(id))
				return base.GetHashCode();
			return id.GetHashCode();
		}

		public override string ToString()
		{
			System.Text.StringBuilder b = new System.Text.StringBuilder();

			string to_tag = null;
			try
			{
				to_tag = ToTag;
				if (string.IsNullOrEmpty(to_tag))
					b.Append("Early ");
			}
			catch {}

			b.Append(GetType().Name);

			try
			{
				b.Append(" - CallId: ");
				b.Append(CallId);			// - own or other
				if (OwnCallId)
					b.Append(" (ours)");

				if (!String.IsNullOrEmpty(to_tag))
				{
					b.Append(", To-tag: ");
					b.Append(to_tag);		// - known or not
				}

				b.Append(", From-tag: ");
				b.Append(FromTag);

				// do we have a RouteSet yet - our RouteSet or theirs
				if (RouteSet != null && RouteSet.IsValid)
					b.Append(" (with RouteSet)");
			}
			catch {}

			return b.ToString();
		}

		public SipDialog()
		{
			// Tick count is cast to uint so a wrapped negative count still prints without a minus
			// sign.
			_CallId = ((uint)System.Environment.TickCount).ToString() + "-APEUA-" + GenerateTag();
			_FromTag = GenerateTag();
			_OwnCallId = true;		// we've generated our own ID
		}

		public SipDialog(Request request)
		{
			_CallId = request.CallID;
			_FromTag = request.From.Tag;
			_ToTag = request.To.Tag;
			_RouteSet = new ZentaTor.APE.SipTransactionLayer.RecordRoute(request);
			_OwnCallId = false;		// our peer generated this ID from the request
		}

		public SipDialog(Response response)
		{
			_CallId = response.CallID;
			_ToTag = response.To.Tag;
			_FromTag = response.From.Tag;
			_RouteSet = new ZentaTor.APE.SipTransactionLayer.RecordRoute(response);
			_OwnCallId = false;		// our peer generated this ID from the response
		}

		public SipDialog(string call_id, string from_tag, string to_tag)
		{
			_CallId = call_id;
			_FromTag = from_tag;
			_ToTag = to_tag;
			_OwnCallId = false;		// our peer generated this ID
		}
	}
}
