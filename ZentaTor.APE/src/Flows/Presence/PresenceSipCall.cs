using System;
using System.Xml;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.Presence
{
	public class PresenceSipCall
	{
		private string _RemoteNumber;

		private PresenceSipLine _Line;
		private SipCallDirection _CallDirection;
		private SipCallState _CallState;
		private string _CallId;
		private string _LocalLineIdentity;
		private string _RemoteLineIdentity; 

		/// <summary>
		/// A missing attribute reads as the empty string, so the string comparisons below never see
		/// null.
		/// </summary>
		private string _GetAttrValue( XmlAttribute attr )
		{
			if( attr == null ) { return string.Empty; }
			else { return attr.Value; }
		}
		/// <summary>
		/// The element must not be null. A missing "state" throws.
		/// </summary>
		private string _GetElemValue( XmlElement element )
		{ return element.InnerText; }


        /// <summary>
        /// Extracts the call status/information from the notify body for the call object.
        /// </summary>
        /// <param name="notify_body">the dialog-info document</param>
		private void _ParseXml( XmlDocument notify_body )
		{
			// Throws when the document has no <dialog-info> root. Only the first <dialog> child is
			// read.
			XmlElement raw_dialog_state = notify_body["dialog-info"];
			XmlElement call_dialog = raw_dialog_state["dialog"];

			// maybe an invalid parameter
			if( call_dialog != null )
			{
				// whose call is it anyway? and who's calling?
				string direction_str = _GetAttrValue( call_dialog.Attributes["direction"] );
				// Any direction other than "initiator" is treated as incoming, including a missing
				// attribute.
				if( direction_str.ToLower() == "initiator" ) 
				{ _CallDirection = SipCallDirection.Outgoing; }
				else
				{ _CallDirection = SipCallDirection.Incoming; }

				XmlAttribute call_id_attr = call_dialog.Attributes["call-id"];
				if( call_id_attr != null )
				{ this._CallId = _GetAttrValue( call_id_attr ); }
				else { _CallId = string.Empty; }
                XmlElement local = call_dialog["local"];
				XmlElement remote = call_dialog["remote"];

                if (local != null) //Case Outbound and Self in Local
                {
                    XmlElement local_identity = local["identity"];
                    
                    if (local_identity != null)
                    { 
                        this._LocalLineIdentity = _GetElemValue(local_identity);
                    }

                    else
                    {
						// check for a pickup target
						XmlElement local_target = local["target"];
						if( local_target != null )
						{ 
							XmlAttribute local_uri = local_target.Attributes["uri"];
							if( local_uri != null ) 
							{ this._LocalLineIdentity = local_uri.Value; }
							else
							{ this._LocalLineIdentity = "unknown"; }
						}
						else
						{ this._LocalLineIdentity = "sip:" + _Line.LineId + "@" + _Line.Ape.UnresolvedDomain; }
					}

					// The return value is discarded. The local identity keeps its URI form.
					SipUriConverter.SIPContactToNumber(_LocalLineIdentity);
                }

                else
                {
                    this._LocalLineIdentity = _Line.LineId;
                }

                if (remote == null)//Case Inbound and Remote
                {
                    _RemoteLineIdentity = "Unknown";
                    _RemoteNumber = "Unknown";
                }
                else
                {
                    XmlElement remote_identity = remote["identity"];
                    XmlElement remote_target = remote["target"];
                    XmlAttribute remote_uri = remote_target == null ? null : remote_target.Attributes["uri"];
                    if (remote_identity != null)
                    { this._RemoteLineIdentity = _GetElemValue(remote_identity); }
                    else if (remote_uri != null)
                    { this._RemoteLineIdentity = remote_uri.Value; }
                    else
                    { this._RemoteLineIdentity = "Unknown"; }
					_RemoteNumber = (remote_identity == null && remote_uri == null) ? "Unknown" : SipUriConverter.SIPContactToNumber(_RemoteLineIdentity);
                }

				// what's the call state?
				string call_state_literal = _GetElemValue( call_dialog["state"] );
				// Only "confirmed" and "early" are recognised. Every other value, or an empty one,
				// maps to Terminated.
				if( call_state_literal.ToLower() == "confirmed" )
				{ _CallState = SipCallState.Active; }
				else if( call_state_literal.ToLower() == "early" )
				{ _CallState = SipCallState.Early; }
				else
				{ _CallState = SipCallState.Terminated; }

			}//End of judgement if the dialog is null
		}//End of ParseXml

		internal bool UpdateCall( XmlDocument notify_body )
		{
			// A null body is taken as the call ending. The state is set to Terminated and true is
			// returned without a Call-ID check.
			if( notify_body != null )
			{
				// I can only update the call if the Call-ID matches the call-id 
				// in the notify to be processed
				XmlElement raw_dialog_state = notify_body["dialog-info"];
				// Throws when the document has no <dialog-info> root.
				XmlElement call_dialog = raw_dialog_state["dialog"];
				XmlAttribute call_id_attr = call_dialog == null ? null : call_dialog.Attributes["call-id"];

				// does the call in the notify have a call id that matches mine
				if( call_id_attr != null )
				{
					string notify_call_id = _GetAttrValue( call_id_attr );
					// A call created without a call-id holds an empty id. An update whose call-id
					// is empty therefore still matches it.
					if( notify_call_id == _CallId )
					{
						_ParseXml( notify_body );
						return true;
					}
				}

				// no match
				return false;
			}//End of inputed bodyXml is not null
			else
			{
				_CallState = SipCallState.Terminated;
				return true;
			}
		}
        /// <summary>
        /// The line must be set before parsing, because the identity fallbacks read it.
        /// </summary>
        internal PresenceSipCall(XmlDocument notify_body, PresenceSipLine line)
        {
            _Line = line;
            _ParseXml(notify_body);
        }

		public SipCallState CallState
		{ get { return _CallState; } }
		public string RemoteNumber
		{ get { return _RemoteNumber; } }
		public string CallID
		{ get { return _CallId; } }
		public PresenceSipLine LocalLine
		{ get { return _Line; } }
		public SipCallDirection CallDirection
		{ get { return _CallDirection; } }
		public override string ToString()
		{
			return _CallDirection + " call: " + _CallState + ". Call from " + InitiatorPhoneNumber + " to " + RecipientPhoneNumber;
		}
		public string InitiatorPhoneNumber
		{
			// Outgoing calls start at the local line, so the line id is the initiator and the
			// remote number is the recipient. Incoming calls are the other way round.
			get
			{
				if (_CallDirection == SipCallDirection.Outgoing) { return _Line.LineId; }
				else { return _RemoteNumber; }
			}
		}
		public string RecipientPhoneNumber
		{
			get
			{
				if (_CallDirection == SipCallDirection.Outgoing) { return _RemoteNumber; }
				else { return _Line.LineId; }
			}
		}
		public string LocalLineIdentity
		{ get { return _LocalLineIdentity; } }
		public string RemoteLineIdentity
		{ get { return _RemoteLineIdentity; } }
	}//End of PresenceSipCall
}//End of ZentaTor.APE.Flows.Presence
