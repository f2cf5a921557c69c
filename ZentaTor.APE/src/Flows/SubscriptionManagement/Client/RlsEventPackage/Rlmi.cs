/*
 * Parses an RLMI list element from a resource-list NOTIFY body into a list of RlmiResource
 * entries, plus the list's uri, version and fullState attributes. The constructor checks the
 * element name and namespace and requires all three attributes, throwing
 * ApeXmlFailsSchemaException when any is missing or malformed. It then converts every resource
 * element below the list, logging and skipping any that fail to parse.
 */
using System;
using System.Xml;
using ZentaTor.APE.Flows.CallManagement;
using Independentsoft.Sip;
using ZentaTor.APE.Exception;
using ZentaTor.LogUtils;
using System.Collections.Generic;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Client.RlsEventPackage
{
    /// <summary>
    /// Represents the rlmi element.
    /// </summary>
    public class Rlmi : List<RlmiResource>
    {
        #region Properties

        private String _Uri;
        /// <summary>
        /// Gets the URI of the resource list.
        /// </summary>
        public String Uri
        {
            get { return _Uri; }
        }


        private int _Version;
        /// <summary>
        /// Gets the document version number.
        /// </summary>
        public int Version
        {
            get { return _Version; }
        }


        private bool _FullState;
        /// <summary>
        /// Gets the boolean indicating whether the state is full state or partial state.
        /// </summary>
        public bool FullState
        {
            get { return _FullState; }
        }


        #endregion


        #region Constructors


        /// <summary>
        /// Constructs a new Rlmi collection of resource information from given XmlElement.
        /// </summary>
        /// <param name="element">The XmlElement representing the rlmi list with its resource states.
        /// </param>
        public Rlmi(XmlElement element)
        {
            _Uri = String.Empty;
            _Version = 0;
            _FullState = false;

            Clear();

            // Name and namespace are both compared ignoring case; any other element is rejected by
            // the exception at the end.
            if (element.Name.Equals("list", StringComparison.InvariantCultureIgnoreCase) && element.NamespaceURI.Equals("urn:ietf:params:xml:ns:rlmi", StringComparison.InvariantCultureIgnoreCase))
            {
                XmlAttribute attribute = element.Attributes["uri"];
                if (attribute != null)
                {
                    _Uri = attribute.Value;
                }
                else
                {
                    throw new ApeXmlFailsSchemaException("rlmi list", "the \"uri\" attribute is missing", element);
                }

                attribute = element.Attributes["fullState"];
                // fullState must be true or false in any letter case; an empty value is treated as
                // missing.
                if (attribute != null && String.IsNullOrEmpty(attribute.Value) == false)
                {
                    if (attribute.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _FullState = true;
                    }
                    else if (attribute.Value.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _FullState = false;
                    }
                    else
                    {
                        throw new ApeXmlFailsSchemaException("rlmi list", "the \"fullstate\" attribute is invalid", attribute);
                    }
                }
                else
                {
                    throw new ApeXmlFailsSchemaException("rlmi list", "the \"fullstate\" attribute is missing", element);
                }

                attribute = element.Attributes["version"];
                if (attribute != null && String.IsNullOrEmpty(attribute.Value) == false)
                {
                    // A value that does not parse as an int becomes -1, so the single check below
                    // rejects it together with negative numbers: 5 passes, while -2 and abc both
                    // throw.
                    if (!int.TryParse(attribute.Value, out _Version))
                    {
                        // if incorrect version attribute, exception will be thrown next line
                        _Version = -1;
                    }
                    if (_Version < 0)
                    {
                        throw new ApeXmlFailsSchemaException("rlmi list", "the \"version\" attribute is invalid", attribute);
                    }
                }
                else
                {
                    throw new ApeXmlFailsSchemaException("rlmi list", "the \"version\" attribute is missing", element);
                }
                // GetElementsByTagName searches all descendants, not only direct children, and
                // matches the qualified name resource.
                XmlNodeList resourceStates = element.GetElementsByTagName("resource");
                RlmiResource resource;
                foreach (XmlElement resourceState in resourceStates)
                {
                    try
                    {
                        // A failure in one resource is logged at debug level and that resource is
                        // left out, so the list holds only entries that parsed.
                        resource = new RlmiResource(resourceState);
                    }
                    catch (System.Exception e)
                    {
                        resource = null;
                        ApplicationLog<ApeLogCategories>.WriteEntry("Error parsing rlmi resource tag: " + e.Message, LogDetailLevel.Debug, ApeLogCategories.FlowsSubscriptionManagementClient, 0, System.Diagnostics.EventLogEntryType.Information);
                    }

                    if(resource != null)
                        this.Add(resource);
                }

            }
            else
            {
                throw new ApeXmlFailsSchemaException("rlmi list", "the node is not a urn:ietf:params:xml:ns:rlmi list tag", element);
            }
        }        


        #endregion


    }


}
