using System.Collections.Generic;
using System.Xml;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
	/// <summary>
	/// Base class parsing and generating the &lt;local> and &lt;remote> participant elements of
	/// &lt;dialog> elements: &lt;identity display="..">uri&lt;/identity> followed by
	/// &lt;target uri=".."> with its &lt;param pname=".." pval=".."/> children.
	/// </summary>
	public abstract class DialogIdentityBaseElement : BaseDialogNotifyBodyElement
	{
		private string _displayName = string.Empty;
		private string _identity = string.Empty;
		private string _target = string.Empty;
		private readonly Dictionary<string, string> _targetParams = new Dictionary<string, string>();

		/// <summary>
		/// The "display" attribute of &lt;identity>; left out when null or empty.
		/// </summary>
		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}

		/// <summary>
		/// The text of &lt;identity>, e.g. "sip:alice@example.com".
		/// </summary>
		public string Identity
		{
			get { return _identity; }
			set { _identity = value; }
		}

		/// <summary>
		/// The "uri" attribute of &lt;target>; with no target the element and its params are left out.
		/// </summary>
		public string Target
		{
			get { return _target; }
			set { _target = value; }
		}

		/// <summary>
		/// Target parameters by name, written as &lt;param> elements in insertion order.
		/// </summary>
		public Dictionary<string, string> TargetParams
		{
			get { return _targetParams; }
		}

		/// <summary>
		/// &lt;identity> is always written, empty when there is no identity; &lt;target> only when
		/// Target is set.
		/// </summary>
		public override XmlElement ToXmlElement( XmlDocument xml_factory )
		{
			XmlElement ret = xml_factory.CreateElement( ElementName, XmlNamespace );

			XmlElement identity = xml_factory.CreateElement( "identity", XmlNamespace );
			if( !string.IsNullOrEmpty( DisplayName ) )
			{
				XmlAttribute display_attribute = xml_factory.CreateAttribute( "display" );
				display_attribute.Value = DisplayName;
				identity.SetAttributeNode( display_attribute );
			}
			// Setting even an empty InnerText adds a text node and gives <identity></identity>.
			if( !string.IsNullOrEmpty( Identity ) )
			{
				identity.InnerText = Identity;
			}
			ret.AppendChild( identity );

			if( !string.IsNullOrEmpty( Target ) )
			{
				XmlElement target = xml_factory.CreateElement( "target", XmlNamespace );
				XmlAttribute uri_attribute = xml_factory.CreateAttribute( "uri" );
				uri_attribute.Value = Target;
				target.SetAttributeNode( uri_attribute );

				foreach( KeyValuePair<string, string> param in TargetParams )
				{
					XmlElement param_element = xml_factory.CreateElement( "param", XmlNamespace );
					XmlAttribute pname_attribute = xml_factory.CreateAttribute( "pname" );
					pname_attribute.Value = param.Key;
					param_element.SetAttributeNode( pname_attribute );
					XmlAttribute pval_attribute = xml_factory.CreateAttribute( "pval" );
					pval_attribute.Value = param.Value;
					param_element.SetAttributeNode( pval_attribute );
					target.AppendChild( param_element );
				}
				ret.AppendChild( target );
			}

			return ret;
		}

		/// <summary>
		/// Reads the first &lt;identity> and &lt;target> children; missing parts stay empty. A
		/// repeated param name keeps the last value, and params without a pname are skipped.
		/// </summary>
		protected DialogIdentityBaseElement( XmlElement element )
			: base( element.LocalName )
		{
			XmlElement identity = _FirstChildElement( element, "identity" );
			if( null != identity )
			{
				XmlAttribute display_attribute = identity.Attributes[ "display" ];
				if( null != display_attribute )
				{
					_displayName = display_attribute.Value;
				}
				_identity = identity.InnerText.Trim();
			}

			XmlElement target = _FirstChildElement( element, "target" );
			if( null != target )
			{
				XmlAttribute uri_attribute = target.Attributes[ "uri" ];
				if( null != uri_attribute )
				{
					_target = uri_attribute.Value;
				}

				foreach( XmlNode node in target.ChildNodes )
				{
					XmlElement param = node as XmlElement;
					if( null == param || param.LocalName != "param" )
					{
						continue;
					}
					XmlAttribute pname_attribute = param.Attributes[ "pname" ];
					XmlAttribute pval_attribute = param.Attributes[ "pval" ];
					if( null != pname_attribute )
					{
						_targetParams[ pname_attribute.Value ] = null != pval_attribute ? pval_attribute.Value : string.Empty;
					}
				}
			}
		}

		/// <summary>
		/// Builds an empty &lt;local> or &lt;remote> element.
		/// </summary>
		protected DialogIdentityBaseElement( DialogIdentityElementType type )
			: base( type == DialogIdentityElementType.Local ? "local" : "remote" )
		{
		}

		/// <summary>
		/// Matches on the local name, so a prefixed element is found too.
		/// </summary>
		private static XmlElement _FirstChildElement( XmlElement parent, string local_name )
		{
			foreach( XmlNode node in parent.ChildNodes )
			{
				XmlElement child = node as XmlElement;
				if( null != child && child.LocalName == local_name )
				{
					return child;
				}
			}
			return null;
		}
	}
}
