using System.Xml;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server
{
	/// <summary>
	/// Base for every element of an XML NOTIFY body: it knows its element name and namespace and
	/// renders itself with a caller-supplied document as node factory.
	/// </summary>
	public abstract class XmlNotifyBodyElement
	{
		private readonly string _elementName;
		private readonly string _xmlNamespace;

		public string ElementName
		{
			get { return _elementName; }
		}

		public string XmlNamespace
		{
			get { return _xmlNamespace; }
		}

		/// <summary>
		/// Creates the element (and its children) with xml_factory; the result is not appended to
		/// the document, that is left to the caller.
		/// </summary>
		public abstract XmlElement ToXmlElement( XmlDocument xml_factory );

		protected XmlNotifyBodyElement( string elementName, string xmlNamespace )
		{
			_elementName = elementName;
			_xmlNamespace = xmlNamespace;
		}
	}
}
