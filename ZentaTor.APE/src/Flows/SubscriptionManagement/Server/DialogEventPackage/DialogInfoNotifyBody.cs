/*
 * Builds and parses the XML body of a dialog event notification: a root element with version,
 * state and an optional entity attribute, holding one child element per dialog. Serialising runs
 * ToString → ToXmlElement, which asks each DialogElement in Dialogs for its own element, all
 * created by the XmlDocument inherited from XmlNotifyBody; ToString empties that document first,
 * so every call starts fresh. Parsing goes the other way through the XmlElement constructor, which
 * requires the entity attribute and builds a DialogElement for each dialog element it finds. The
 * class is also its own NUnit fixture, and its tests fix the exact serialised text.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using ZentaTor.LogUtils;
using ZentaTor.APE.Exception;

using NUnit.Framework;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
    /// <summary>
    /// NUnit creates instances of this class through the public parameterless constructor to run
    /// the test methods below, so that constructor must stay.
    /// </summary>
    [TestFixture]
    public class DialogInfoNotifyBody : XmlNotifyBody
    {
	    /// <summary>
	    /// Always written as the version attribute; the parsing constructor does not read a version
	    /// from its input.
	    /// </summary>
	    private const string _version = "0";
		
	    /// <summary>
	    /// Set to Partial by the parameterless constructor; the parsing constructor leaves it at
	    /// the enum's zero value when the state attribute is missing or unknown.
	    /// </summary>
	    protected DialogInfoStateType _state;
	    protected string _entity;
	    /// <summary>
	    /// Both constructors create this list, so Dialogs is never null and callers add to it in
	    /// place.
	    /// </summary>
	    protected List<DialogElement> _dialogs;
		
	    //--------------------------------------------------
	    public string Version
	    {	get { return _version; }
	    }
	    /// <summary>
	    /// Reports the dialog event package for every instance, whatever the element name given to
	    /// the base constructor.
	    /// </summary>
	    public override EventPackage EventPackage
	    {	get { return SubscriptionManagement.EventPackage.DIALOG; }
	    }
		
	    //--------------------------------------------------
	    public DialogInfoStateType State
	    {	get { return _state; }
		    set { _state = value; }
	    }
	    public string Entity
	    {	get { return _entity; }
		    set { _entity = value; }
	    }
	    //--------------------------------------------------
	    public List<DialogElement> Dialogs
	    {	get { return _dialogs; }
	    }
	    //--------------------------------------------------
	    public override XmlElement ToXmlElement(XmlDocument xml_factory)
	    {
		    // Any failure, including a DialogElement that throws, reaches callers as an
		    // ApeException with the same message and the original as its inner exception.
		    try
		    {	XmlElement xml_element = xml_factory.CreateElement(ElementName, XmlNamespace);
			    XmlAttribute xml_attribute;
			    xml_attribute = xml_factory.CreateAttribute("version");
			    xml_attribute.Value = Version;
			    xml_element.SetAttributeNode(xml_attribute);
			    xml_attribute = xml_factory.CreateAttribute("state");
			    // The enum name is lower-cased, so Partial becomes "partial" and Full becomes
			    // "full", as the tests expect.
			    xml_attribute.Value = State.ToString().ToLowerInvariant();
			    xml_element.SetAttributeNode(xml_attribute);
			    // The entity attribute is left out for null or empty values, so a default instance
			    // serialises without it.
			    if (! String.IsNullOrEmpty(Entity) )
			    {	xml_attribute = xml_factory.CreateAttribute("entity");
				    xml_attribute.Value = Entity;
				    xml_element.SetAttributeNode(xml_attribute);
			    }
			    // Children follow list order; a dialog whose ToXmlElement returns null is skipped
			    // rather than failing the body.
			    foreach (DialogElement dialog in Dialogs)
			    {	XmlElement xml_dialog = dialog.ToXmlElement(xml_factory);
				    if (xml_dialog != null)
				    {	xml_element.AppendChild(xml_dialog);
				    }
			    }
			    return xml_element;
		    }
		    catch (System.Exception exception)
		    {	ApeException ape_exception = new ApeException(exception.Message, exception);
			    throw ape_exception;
		    }
	    }

	    public override string ToString()
	    {	XmlFactory.RemoveAll();
		    // With no encoding or standalone value, the declaration is written as exactly <?xml
		    // version="1.0"?>.
		    XmlFactory.AppendChild(XmlFactory.CreateXmlDeclaration("1.0", null, null));
		    XmlElement xml_element = ToXmlElement(XmlFactory);
		    if (xml_element != null)
		    {	XmlFactory.AppendChild(xml_element);
		    }
		    // The base returns the document's OuterXml, which is why the document is filled before
		    // this call.
		    return base.ToString();
	    }
	    #region Constructor
	    //--------------------------------------------------
	    public DialogInfoNotifyBody(XmlElement element)
		    : base(element.Name, element.NamespaceURI)
	    {	if (element.Name.ToLower() == "dialog-info")
		    {	XmlAttribute xml_attribute = element.Attributes["entity"];
			    if (xml_attribute != null)
			    {	_entity = xml_attribute.Value;
			    }
			    else
			    {	throw new ApeException("The provided XmlElement is not a valid dialog event body: the " + "\"entity\"" + " attribute is missing");
			    }
			    // When the attribute is missing this is null and reading its Value throws inside
			    // the try below, so the missing and unparseable cases both land in the same catch.
			    XmlAttribute _stateAttribute = element.Attributes["state"];
			    try
			    {	_state = (DialogInfoStateType)Enum.Parse(typeof(DialogInfoStateType), _stateAttribute.Value, true);
			    }
			    catch 
			    {	// a missing or unknown state keeps the default
			    }
			    _dialogs = new List<DialogElement>();
			    // GetElementsByTagName searches all descendants, not only direct children, so any
			    // nested element named dialog is also turned into a DialogElement.
			    XmlNodeList dialogs = element.GetElementsByTagName("dialog");
			    foreach (XmlElement dialog in dialogs)
			    {	_dialogs.Add(new DialogElement(dialog));
			    }
		    }
		    else
		    {	throw new ApeException("The provided XmlElement is not a valid dialog event body.");
		    }
	    }
	    //--------------------------------------------------
	    public DialogInfoNotifyBody() : base("dialog-info", "urn:ietf:params:xml:ns:dialog-info")
	    {	_dialogs = new List<DialogElement>();	
		    // A new body is a partial update until State is changed.
		    _state = DialogInfoStateType.Partial;
	    }
	    //--------------------------------------------------
	    #endregion
	    #region Unit tests
	    [Test]
	    public void UnitTest_DefaultInstanceToString()
	    {	DialogInfoNotifyBody dialog_body = new DialogInfoNotifyBody();
		    // A default instance has no entity and no dialogs, so the root is self-closing and
		    // xmlns is written after the other attributes.
		    Assert.AreEqual(dialog_body.ToString(), "<?xml version=\"1.0\"?>" + 
											    "<dialog-info version=\"0\" state=\"partial\" xmlns=\"urn:ietf:params:xml:ns:dialog-info\" />",
											    "Assertion 1 failed, ToString() returns:\n    " + dialog_body.ToString() + "\n");
		    dialog_body.Entity = "sip:alice@example.com";
		    dialog_body.State = DialogInfoStateType.Full;
		    Assert.AreEqual(dialog_body.ToString(), "<?xml version=\"1.0\"?>" +
											    "<dialog-info version=\"0\" state=\"full\" entity=\"sip:alice@example.com\" xmlns=\"urn:ietf:params:xml:ns:dialog-info\" />",
											    "Assertion 2 failed, ToString() returns:\n    " + dialog_body.ToString() + "\n");
	    }

	    [Test]
	    public void UnitTest_ContainingDialogsToString()
	    {	DialogInfoNotifyBody dialog_body = new DialogInfoNotifyBody();
		    // The expected text shows that a null from tag leaves out remote-tag, while the to tag
		    // becomes local-tag.
		    DialogElement dialog = new DialogElement("testCallId", null, "testToTag", TimeSpan.Zero);
		    dialog.RemoteIdentity.Target = "sip:alice@192.168.0.2:5060";
		    dialog.LocalIdentity.Target = "sip:alice@192.168.0.2:5060";
		    dialog_body.Dialogs.Add(dialog);
		    Assert.AreEqual(dialog_body.ToString(),
				    "<?xml version=\"1.0\"?>" + 
				    "<dialog-info version=\"0\" state=\"partial\" xmlns=\"urn:ietf:params:xml:ns:dialog-info\">" +
						    "<dialog call-id=\"testCallId\" local-tag=\"testToTag\" direction=\"initiator\" id=\"\">" +
							    "<state>early</state>" +
							    "<duration>0</duration>" +
							    "<local><identity /><target uri=\"sip:alice@192.168.0.2:5060\" /></local>"+
							    "<remote><identity /><target uri=\"sip:alice@192.168.0.2:5060\" /></remote>"+
						    "</dialog>" +
				    "</dialog-info>",
				    "Assertion 1 failed, ToString() returns:\n    " + dialog_body.ToString() + "\n");
		    // A fresh body is used so that the second assertion covers only this one dialog.
		    dialog_body = new DialogInfoNotifyBody();
		    dialog = new DialogElement("testCallId", "testFromTag", "testToTag", TimeSpan.Zero);
		    dialog.Direction = DialogDirectionType.Recipient;
		    dialog.State.Value = SipDialogState.Confirmed;
		    dialog.State.Reason = "'cos I said so";
		    dialog.LocalIdentity.DisplayName = "display name";
		    dialog.LocalIdentity.Identity = "test@identity";
		    dialog.ReferredBy = "sip:bob-is-not-here@vm.example.net";
		    dialog.Replaces = new DialogReplacesElement("replacesID", "replacesFromTag", "replacesToTag");
		    dialog.RemoteIdentity.Target = "sip:alice@192.168.0.2:5060";
		    dialog.RemoteIdentity.TargetParams.Add("sip.rendering", "no");
		    dialog.LocalIdentity.Target = "sip:alice@192.168.0.2:5060";
		    dialog_body.Dialogs.Add(dialog);
		    Assert.AreEqual(dialog_body.ToString(),
				    "<?xml version=\"1.0\"?>"+ 
				    "<dialog-info version=\"0\" state=\"partial\" xmlns=\"urn:ietf:params:xml:ns:dialog-info\">"+
						    "<dialog call-id=\"testCallId\" local-tag=\"testToTag\" remote-tag=\"testFromTag\" direction=\"recipient\" id=\"\">"+
							    "<state reason=\"'cos I said so\">confirmed</state>"+
							    "<duration>0</duration>"+
							    "<replaces call-id=\"replacesID\" local-tag=\"replacesToTag\" remote-tag=\"replacesFromTag\" />"+
							    "<referred-by>sip:bob-is-not-here@vm.example.net</referred-by>"+
							    "<local>"+
							    "<identity display=\"display name\">test@identity</identity>"+
							    "<target uri=\"sip:alice@192.168.0.2:5060\" />"+
							    "</local>"+
							    "<remote><identity /><target uri=\"sip:alice@192.168.0.2:5060\"><param pname=\"sip.rendering\" pval=\"no\" /></target></remote>"+
						    "</dialog>"+
				    "</dialog-info>",
				    "Assertion 2 failed, ToString() returns:\n    " + dialog_body.ToString() + "\n");
		    // next version allows multiple dialog retrival (IETF draft-ietf-sipping-dialog-package-06 sec. 4.4.8)
		    dialog = new DialogElement("testCallId", "testFromTag", "testToTag", TimeSpan.Zero);
		    // This body still holds the dialog from assertion 2, so assertion 3 expects two
		    // dialogs in insertion order, with this one second.
		    dialog.RemoteIdentity.Target = "sip:alice@192.168.0.2:5060";
		    dialog.LocalIdentity.Target = "sip:alice@192.168.0.2:5060";
		    dialog_body.Dialogs.Add(dialog);
		    // Changing entity and state on the existing body affects only the root attributes; the
		    // dialog children stay as they were.
		    dialog_body.Entity = "sip:alice@example.com";
		    dialog_body.State = DialogInfoStateType.Full;
		    Assert.AreEqual(dialog_body.ToString(),
				    "<?xml version=\"1.0\"?>"+
				    "<dialog-info version=\"0\" state=\"full\" entity=\"sip:alice@example.com\" xmlns=\"urn:ietf:params:xml:ns:dialog-info\">"+
						    "<dialog call-id=\"testCallId\" local-tag=\"testToTag\" remote-tag=\"testFromTag\" direction=\"recipient\" id=\"\">"+
							    "<state reason=\"'cos I said so\">confirmed</state>"+
							    "<duration>0</duration>"+
							    "<replaces call-id=\"replacesID\" local-tag=\"replacesToTag\" remote-tag=\"replacesFromTag\" />"+
							    "<referred-by>sip:bob-is-not-here@vm.example.net</referred-by>"+
							    "<local>"+
							    "<identity display=\"display name\">test@identity</identity>"+
							    "<target uri=\"sip:alice@192.168.0.2:5060\" />"+
							    "</local>"+
							    "<remote><identity /><target uri=\"sip:alice@192.168.0.2:5060\"><param pname=\"sip.rendering\" pval=\"no\" /></target></remote>"+
						    "</dialog>"+
						    "<dialog call-id=\"testCallId\" local-tag=\"testToTag\" remote-tag=\"testFromTag\" direction=\"initiator\" id=\"\"><state>early</state><duration>0</duration><local><identity /><target uri=\"sip:alice@192.168.0.2:5060\" /></local><remote><identity /><target uri=\"sip:alice@192.168.0.2:5060\" /></remote></dialog>" +
				    "</dialog-info>",
				    "Assertion 3 failed, ToString() returns:\n    " + dialog_body.ToString() + "\n");
	    }
	    //--------------------------------------------------
	    [Test]
	    public void BodyFromXmlElementTest()
	    {	XmlDocument notify_document = new XmlDocument();
		    // Tabs between the elements test that whitespace in real NOTIFY bodies does not create
		    // extra dialogs or break parsing.
		    notify_document.LoadXml("<?xml version=\"1.0\"?>\t" +
				    "<dialog-info version=\"0\" state=\"full\" entity=\"sip:206@pbx.example\" xmlns=\"urn:ietf:params:xml:ns:dialog-info\">\t\t" +
					    "<dialog call-id=\"779229531-APEUA-8afbff\" local-tag=\"eb18ac\" direction=\"initiator\" id=\"89c27e\">\t\t\t" +
						    "<state>confirmed</state>\t\t\t" +
						    "<local>\t\t\t\t" +
							    "<identity>sip:206@pbx.example</identity>\t\t\t\t" +
							    "<target uri=\"sip:206@10.0.0.119:5064\"/>\t\t\t" +
						    "</local>\t\t\t" +
						    "<remote>\t\t\t\t" +
							    "<identity>sip:200@pbx.example</identity>\t\t\t" +
						    "</remote>\t\t" +
					    "</dialog>\t" +
				    "</dialog-info>");
		    // The document indexer returns the first child element with that name, or null, which
		    // the next assertion checks.
		    XmlElement xml_element = notify_document["dialog-info"];
		    
		    Assert.IsNotNull(xml_element);

		    DialogInfoNotifyBody dialog_info = new DialogInfoNotifyBody(xml_element);

		    // Only one dialog is found, and its state text "confirmed" is parsed into
		    // SipDialogState.Confirmed.
		    Assert.AreEqual(dialog_info.Dialogs.Count, 1);
		    Assert.AreEqual(dialog_info.Dialogs[0].State.Value, SipDialogState.Confirmed);
	    }
	    #endregion
    }
}
