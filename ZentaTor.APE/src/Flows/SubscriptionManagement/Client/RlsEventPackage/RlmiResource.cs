/*
 * Parses one RLMI resource element into its uri, the text of its name elements and its instance
 * entries; DialogInfo starts as null and is only set from outside. The constructor throws
 * ApeXmlFailsSchemaException when the element is not a resource in the rlmi namespace or has no
 * uri attribute. An instance is dropped when it has no id, or when its state is missing, empty or
 * not active, pending or terminated, and the array is trimmed to the instances kept.
 */
using System;
using System.Xml;
using ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage;
using ZentaTor.APE.Exception;


namespace ZentaTor.APE.Flows.SubscriptionManagement.Client.RlsEventPackage
{
    /// <summary>
    /// Resource Information Document. According to http://www.ietf.org/rfc/rfc4662.txt RFC-4662.
    /// </summary>
    public class RlmiResource
    {
        /// <summary>
        /// &lt;resource&gt; RLMI element
        /// </summary>
        private String _Uri;

        /// <summary>
        /// List of &lt;name&gt; RLMI elements
        /// </summary>
        private String[] _Name;

        /// <summary>
        /// List of contained &lt;instances&gt; RLMI elements
        /// </summary>
        private RmliResourceInstance[] _Instance;

        /// <summary>
        /// Associated nested resource information document
        /// </summary>
        private DialogInfoNotifyBody _DialogInfo;


        public String Uri
        {
            // Reports a null uri as an empty string.
            get { return _Uri == null ? String.Empty : _Uri; }
        }


        public String[] Name
        {
            get { return _Name; }
        }


        public RmliResourceInstance[] Instance
        {
            get { return _Instance; }
        }


        public DialogInfoNotifyBody DialogInfo
        {
            get { return _DialogInfo; }
            set { _DialogInfo = value; }
        }


        #region ctor
        /// <summary>
        /// Default Ctor.
        /// </summary>
        public RlmiResource(XmlElement element)
        {
            // Empty defaults, so Name and Instance are non-null arrays before parsing starts.
            _DialogInfo = null;
            _Name       = new String[0];
            _Instance   = new RmliResourceInstance[0];

            // parse element
            if (element.Name.Equals("resource", StringComparison.InvariantCultureIgnoreCase) &&
                element.NamespaceURI.Equals("urn:ietf:params:xml:ns:rlmi", StringComparison.InvariantCultureIgnoreCase))
            {
                XmlAttribute uri_attr = element.Attributes["uri"];

                if (uri_attr != null)
                {
                    _Uri = uri_attr.Value;
                }
                else
                {
                    // A resource without a uri attribute fails the schema check instead of
                    // producing an entry with an empty Uri.
                    throw new ApeXmlFailsSchemaException("rlmi resource", "the \"uri\" attribute is missing", element);
                }

                // GetElementsByTagName matches every descendant with this qualified name, not only
                // direct children, so nested name elements are collected too.
                XmlNodeList names = element.GetElementsByTagName("name");
                _Name = new String[names.Count];
                int name_index = 0;
                foreach (XmlElement i in names)
                {
                    _Name[name_index] = i.InnerText;
                    if (_Name[name_index] == null)
                        _Name[name_index] = String.Empty;
                    name_index++;
                }

                // The array is sized for every instance element found and later shrunk to the ones
                // accepted, because some are skipped.
                XmlNodeList instances = element.GetElementsByTagName("instance");
                _Instance = new RmliResourceInstance[instances.Count];
                int instance_index = 0;
                foreach (XmlElement instance in instances)
                {
                    RmliResourceInstanceState state;
                    String cid = String.Empty;
                    String id;

                    // An instance without an id attribute is skipped entirely.
                    XmlAttribute attr = instance.Attributes["id"];
                    if (attr != null)
                    {
                        id = attr.Value;

                        attr = instance.Attributes["state"];
                        if (attr != null && !String.IsNullOrEmpty(attr.Value))
                        {
                            // State values are matched case-insensitively, so "Active" and
                            // "ACTIVE" both map to Active.
                            if (attr.Value.Equals("active", StringComparison.OrdinalIgnoreCase)) state = RmliResourceInstanceState.Active;
                            else if (attr.Value.Equals("pending", StringComparison.OrdinalIgnoreCase)) state = RmliResourceInstanceState.Pending;
                            else if (attr.Value.Equals("terminated", StringComparison.OrdinalIgnoreCase)) state = RmliResourceInstanceState.Terminated;
                            else
                            {
                                // Nulling attr makes the check below skip an unrecognised state;
                                // the Terminated value only gives state an assignment and is never
                                // stored.
                                attr = null;
                                state = RmliResourceInstanceState.Terminated;
                            }

                            if (attr !=null)
                            {
                                attr = instance.Attributes["cid"];
                                // cid is optional and stays an empty string when absent.
                                if (attr != null) cid = attr.Value;

                                // The index advances only for accepted instances, so kept entries
                                // stay contiguous at the front of the array.
                                _Instance[instance_index++] = new RmliResourceInstance(id, cid, state);
                            }
                        }
                    }
                }
                // Example: three instance elements, one without an id and one with state
                // "unknown", fill one slot, and the three-slot array is shrunk to length 1.
                Array.Resize<RmliResourceInstance>(ref _Instance, instance_index);
            }
            else
            {
                // A matching name in another namespace, or any other element, is rejected here.
                throw new ApeXmlFailsSchemaException("rlmi resource", "the node is not a urn:ietf:params:xml:ns:rlmi resource tag", element);
            }
        }
        #endregion
    }
}
