namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
	/// <summary>
	/// Base for the elements of a dialog-info document (RFC 4235): all of them live in the
	/// dialog-info namespace, whatever the parsed source used.
	/// </summary>
	public abstract class BaseDialogNotifyBodyElement : XmlNotifyBodyElement
	{
		private const string _dialogInfoNamespace = "urn:ietf:params:xml:ns:dialog-info";

		protected BaseDialogNotifyBodyElement( string elementName )
			: base( elementName, _dialogInfoNamespace )
		{
		}
	}
}
