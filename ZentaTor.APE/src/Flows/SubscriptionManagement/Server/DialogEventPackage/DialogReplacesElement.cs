using System.Xml;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
	/// <summary>
	/// Class for parsing and generating &lt;replaces> elements of dialog-info's.
	/// </summary>
	public class DialogReplacesElement : SipDialogBaseElement
	{
		/// <summary>
		/// Reads call-id and tags from an existing &lt;replaces&gt; element.
		/// </summary>
		public DialogReplacesElement( XmlElement element )
			: base( element )
		{
		}

		/// <summary>
		/// The remote tag comes before the local tag here, matching the base constructor's order.
		/// </summary>
		public DialogReplacesElement( string callId, string remote_tag, string local_tag ) 
			: base( "replaces", callId, remote_tag, local_tag )
		{
		}
	}
}
