using ZentaTor.APE.Flows.CallManagement;

namespace ZentaTor.APE.Flows
{
	/// <summary>
	/// Decides whether a SIP request or response belongs to one dialog, identified by its Call-ID
	/// and its From and To tags.
	/// </summary>
	public class DialogCriterion : ISipMessageSelectionCriterion
	{	private string _CallID;
		/// <summary>
		/// Dialog classification field: CallID
		/// <br>If only the CallID is set, the criterion will be met by
		/// <br>   - a Response to the Request which Call-ID field they share OR
		/// <br>   - an outgoing Request (probably from Refer-To → Replaces in an INVITE)
		/// </summary>
		public string CallID
		{	get { return _CallID; }
			set { _CallID = value; }
		}
		
		private string _FromTag;
		/// <summary>
		/// Dialog classification field: From tag
		/// <br>If only the From tag is set, the criterion will be met by
		/// <br>   - a Response to the Request which Call-ID field they share AND
		/// <br>   - which From tags are equal OR
		/// <br>   - an outgoing Request (probably from Refer-To → Replaces in an INVITE)
		/// </summary>
		public string FromTag
		{	get { return _FromTag; }
			set { _FromTag = value; }
		}
		
		private string _ToTag;
		/// <summary>
		/// Dialog classification field: To tag
		/// <br>If only the To tag is set, the criterion will be met by
		/// <br>   - a Response to the Request which Call-ID field they share AND
		/// <br>   - which To tags are equal OR
		/// <br>   - an outgoing Request (probably from Refer-To → Replaces in an INVITE)
		/// </summary>
		public string ToTag
		{	get { return _ToTag; }
			set { _ToTag = value; }
		}
		
		/// <summary>
		/// For an INVITE with a valid Replaces header, the replaced dialog's identifiers stand in
		/// for the request's own, so an INVITE that replaces this dialog is matched.
		/// </summary>
		public bool IsMet(Independentsoft.Sip.Request request)
		{	string call_id = request.CallID;
			string from_tag = request.From.Tag;
			string to_tag = request.To.Tag;
			if (request.Method == Independentsoft.Sip.SipMethod.Invite)
			{	Replaces replaces = new Replaces(request.Header[Independentsoft.Sip.StandardHeader.Replaces]);	
				if (replaces.Valid)
				{	call_id = replaces.CallId;
					from_tag = replaces.FromTag;
					to_tag = replaces.ToTag;
				}
			}
			// Every comparison is plain string equality, so a null criterion field matches only a
			// null value in the message.
			bool call_ids_match = _CallID == call_id;
			bool from_tags_match = _FromTag == from_tag;
			bool to_tags_match = _ToTag == to_tag;
			// These two cross checks let a request flowing the other way match, where the remote
			// side's From tag equals the criterion's To tag.
			bool criterion_to_tag_and_requests_from_tag_match = _ToTag == from_tag;
			bool criterion_from_tag_and_requests_to_tag_match = _FromTag == to_tag;
			if (call_ids_match && from_tags_match && to_tags_match)
			{	return true;
			}
			// CANCEL, INVITE and UPDATE are accepted when the To tag differs, which covers
			// requests sent before or while the To tag was known.
			if (call_ids_match && from_tags_match)
			{	// resends of the Confirmed or Early dialog state request 
				if (request.Method == Independentsoft.Sip.SipMethod.Cancel ||
				    request.Method == Independentsoft.Sip.SipMethod.Invite ||
				    request.Method == Independentsoft.Sip.SipMethod.Update)
				{	return true;
				}
			}
			if (call_ids_match && criterion_from_tag_and_requests_to_tag_match && request.Method == Independentsoft.Sip.SipMethod.Update)
			{	// UPDATE sent by the ref. 2 REFER-receiving UA from the REFER-sending UA
				return true;
			}
			if (call_ids_match && criterion_to_tag_and_requests_from_tag_match && criterion_from_tag_and_requests_to_tag_match)
			{	return true;
			}
			return false;
		}
		
		/// <summary>
		/// For responses the To tag is computed but never required, so a response matches on
		/// Call-ID and From tag alone.
		/// </summary>
		public bool IsMet(Independentsoft.Sip.Response response)
		{	bool call_ids_match = _CallID == response.CallID;
			bool from_tags_match = _FromTag == response.From.Tag;
			bool to_tags_match = _ToTag == response.To.Tag;
			// the To tag is not required: sometimes, the tag is not sent
			if (call_ids_match && from_tags_match)
			{	return true;
			}
			return false;
		}
	}
}
