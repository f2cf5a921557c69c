/*
 * Base for XML notification bodies: each instance owns one XmlDocument that serves both as node
 * factory and as output, and ToString returns that document's OuterXml.
 */
using System.Xml;

using ZentaTor.APE.Exception;

using NUnit.Framework;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server
{
	public abstract class XmlNotifyBody : XmlNotifyBodyElement
	{	public abstract EventPackage EventPackage { get; }	
		private XmlDocument _XmlFactory;
		
		protected XmlDocument XmlFactory
		{	get { return _XmlFactory; }
		}
		
		public override string ToString()
		{	return XmlFactory.OuterXml;
		}
		
		public XmlNotifyBody(string elementName, string xmlNamespace)
			: base(elementName, xmlNamespace)
		{	_XmlFactory = new XmlDocument();
		}

	}
}
