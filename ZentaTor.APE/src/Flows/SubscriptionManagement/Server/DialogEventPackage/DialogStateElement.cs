using System;
using System.Xml;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
	/// <summary>
	/// Class for parsing and generating &lt;state> elements of dialog-info's, e.g.
	/// &lt;state reason="...">confirmed&lt;/state>.
	/// </summary>
	public class DialogStateElement : BaseDialogNotifyBodyElement
	{
		private SipDialogState _value = SipDialogState.Early;
		private string _reason = string.Empty;

		public SipDialogState Value
		{
			get { return _value; }
			set { _value = value; }
		}

		/// <summary>
		/// Written as the "reason" attribute, and left out when null or empty.
		/// </summary>
		public string Reason
		{
			get { return _reason; }
			set { _reason = value; }
		}

		/// <summary>
		/// The value is the lower-cased enum name, so Confirmed is written as "confirmed".
		/// </summary>
		public override XmlElement ToXmlElement( XmlDocument xml_factory )
		{
			XmlElement ret = xml_factory.CreateElement( ElementName, XmlNamespace );

			if( !string.IsNullOrEmpty( Reason ) )
			{
				XmlAttribute reason_attribute = xml_factory.CreateAttribute( "reason" );
				reason_attribute.Value = Reason;
				ret.SetAttributeNode( reason_attribute );
			}

			ret.InnerText = Value.ToString().ToLowerInvariant();
			return ret;
		}

		/// <summary>
		/// The state text is matched ignoring case and surrounding whitespace; a missing or unknown
		/// state (e.g. "trying", not in SipDialogState) keeps the default Early.
		/// </summary>
		public DialogStateElement( XmlElement element )
			: base( element.LocalName )
		{
			XmlAttribute reason_attribute = element.Attributes[ "reason" ];
			if( null != reason_attribute )
			{
				_reason = reason_attribute.Value;
			}

			string state = element.InnerText.Trim();
			if( _IsStateName( state ) )
			{
				_value = ( SipDialogState )Enum.Parse( typeof( SipDialogState ), state, true );
			}
		}

		/// <summary>
		/// A new state element is early with no reason.
		/// </summary>
		public DialogStateElement()
			: base( "state" )
		{
		}

		/// <summary>
		/// True when text is a SipDialogState name, ignoring case. Numeric text is refused, which
		/// Enum.Parse alone would accept.
		/// </summary>
		private static bool _IsStateName( string text )
		{
			foreach( string name in Enum.GetNames( typeof( SipDialogState ) ) )
			{
				if( string.Equals( name, text, StringComparison.OrdinalIgnoreCase ) )
				{
					return true;
				}
			}
			return false;
		}
	}
}
