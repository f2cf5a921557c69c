using System.Xml;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
	/// <summary>
	/// Class for parsing and generating &lt;remote-identity> elements of dialog-info's.
	/// </summary>
	public class DialogRemoteIdentityElement : DialogIdentityBaseElement
	{
		/// <summary>
		/// Builds from an existing XML element, reading identity data through the base class.
		/// </summary>
		public DialogRemoteIdentityElement( XmlElement element ) : base( element )
		{
		}

		/// <summary>
		/// Builds an empty element marked as the remote identity, for generating XML.
		/// </summary>
		public DialogRemoteIdentityElement() : base( DialogIdentityElementType.Remote )
		{
		}
	}
}
