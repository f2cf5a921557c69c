/*
 * Exception for XML handling errors; given a node, it appends the node's outer XML to the message.
 */
using System;
using System.Xml;

namespace ZentaTor.APE.Exception
{
    class ApeXmlException : ApeException
    {
        public ApeXmlException(string message)
            : base(message)
        {
        }

        public ApeXmlException(string message, XmlNode node)
            : base(message + "\n with node:\n" + node.OuterXml)
        { }
    }
}
