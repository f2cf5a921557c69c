/*
 * Represents a dialog element identified by call-id, local-tag and remote-tag attributes, either
 * read from an existing XmlElement or built from values, and writes it back as XML. Derived
 * elements such as replaces pass their element name to the base class, whose XmlNamespace is used
 * when writing.
 */
using System;
using System.Xml;
using ZentaTor.LogUtils;
using ZentaTor.APE.Flows;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
	/// <summary>
	/// Base class parsing and generating &lt;local> and &lt;remote> elements of &lt;dialog> elements of dialog-info XMLs.
	/// </summary>
	public abstract class SipDialogBaseElement : BaseDialogNotifyBodyElement
	{
		protected string _callId = string.Empty;
		protected string _remoteTag = string.Empty;
		protected string _localTag = string.Empty;

		/// <summary>
		/// Attribute names are compared in lower case; unknown attributes are ignored, and missing
		/// ones leave the field as an empty string.
		/// </summary>
		public SipDialogBaseElement( XmlElement element )
			: base( element.Name )
		{
			foreach( XmlAttribute attr in element.Attributes )
			{
				if( attr.Name.ToLower() == "remote-tag" )
				{
					_remoteTag = attr.Value;
				}
				if( attr.Name.ToLower() == "local-tag" )
				{
					_localTag = attr.Value;
				}
				if( attr.Name.ToLower() == "call-id" )
				{
					_callId = attr.Value;
				}
			}
		}

		public SipDialogBaseElement( string element_name, string callId, string remote_tag, string local_tag )
			: base( element_name )
		{
			CallId = callId;
			RemoteTag = remote_tag;
			LocalTag = local_tag;
		}

		public string CallId
		{
			get
			{
				return _callId;
			}
			set
			{
				_callId = value;
			}
		}

		public string RemoteTag
		{
			get
			{
				return _remoteTag;
			}
			set
			{
				_remoteTag = value;
			}
		}

		public string LocalTag
		{
			get
			{
				return _localTag;
			}
			set
			{
				_localTag = value;
			}
		}

		/// <summary>
		/// call-id and local-tag are always written, even when empty or null; remote-tag is written
		/// only when non-empty, so an empty remote tag reads back as an empty string.
		/// </summary>
		public override XmlElement ToXmlElement( XmlDocument xml_factory )
		{
			XmlElement ret = xml_factory.CreateElement( ElementName, XmlNamespace );

			XmlAttribute callid_attribute = xml_factory.CreateAttribute( "call-id" );
			callid_attribute.Value = CallId;
			ret.SetAttributeNode( callid_attribute );

			XmlAttribute local_tag_attribute = xml_factory.CreateAttribute( "local-tag" );
			local_tag_attribute.Value = LocalTag;
			ret.SetAttributeNode( local_tag_attribute );

			if( !string.IsNullOrEmpty( RemoteTag ) )
			{
				XmlAttribute remote_tag_attribute = xml_factory.CreateAttribute( "remote-tag" );
				remote_tag_attribute.Value = RemoteTag;
				ret.SetAttributeNode( remote_tag_attribute );
			}

			return ret;
		}
	}
}
