/*
 * Local identity of a dialog: one constructor parses an existing element, the other creates an
 * empty element tagged Local; the base class does the work.
 */
using System.Xml;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
    public class DialogLocalIdentityElement : DialogIdentityBaseElement
    {
        #region Constructor

        public DialogLocalIdentityElement( XmlElement element )
            : base( element )
        {
        }

        public DialogLocalIdentityElement()
            : base( DialogIdentityElementType.Local ) 
        {
        }

        #endregion
    }
}
