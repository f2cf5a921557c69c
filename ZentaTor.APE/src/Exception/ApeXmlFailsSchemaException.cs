/*
 * Exception for APE XML that does not fit its schema; the constructors build the message from the
 * offending node's OuterXml, an explanation and, optionally, what the node was contained in.
 */
using System.Xml;

namespace ZentaTor.APE.Exception
{
	internal class ApeXmlFailsSchemaException : ApeXmlException
	{
		public ApeXmlFailsSchemaException( string message )
			: base( message )
		{
		}

		public ApeXmlFailsSchemaException( XmlNode node )
			: base( "XML failed the schema with node " + node.OuterXml )
		{
		}

		public ApeXmlFailsSchemaException( string explaination, XmlNode node )
			: base( "XML failed the schema with node " + node.OuterXml + ": " + explaination )
		{
		}

		public ApeXmlFailsSchemaException( string containedIn, string explaination, XmlNode node )
			: base( "XML for " + containedIn + " failed the schema with node " + node.OuterXml + ": " + explaination )
		{
		}
	}
}
