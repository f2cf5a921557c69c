/*
 * Models a PIDF presence document with RPID and data-model extensions: a list of tuples, a list of
 * persons (each holding RPID activity groups), an entity and a top-level note. It can be built
 * with one open or closed tuple and person, or parsed from XML, where ParsePresenceElement fills
 * the lists from person, tuple and note elements. XMLBody and ToString rebuild a fresh XmlDocument
 * on every call through GenerateXMLBody, which needs a non-empty Entity. The Person* and
 * TupleStatus properties read or write the first person or tuple, creating one when missing, and
 * Clone round-trips through ToString and the parsing constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ZentaTor.APE.Exception;

namespace ZentaTor.APE.Flows.Presence
{
    /// <summary>
    /// Mutable presence state whose lists are exposed directly, so callers edit Tuples and Persons
    /// in place and then call Update to notify PresenceChanged subscribers.
    /// </summary>
    public class PresenceState : ICloneable
    {
        /// <summary>
        /// Namespace for PIDF body
        /// </summary>
        public const string PidfNamespace = "urn:ietf:params:xml:ns:pidf";
        /// <summary>
        /// Namespace for RPID extension
        /// </summary>
        public const string RpidNamespace = "urn:ietf:params:xml:ns:pidf:rpid";
        /// <summary>
        /// Namespace for Data-Model extension
        /// </summary>
        public const string DataModelNamespace = "urn:ietf:params:xml:ns:pidf:data-model";

        // Collections
        private readonly List<PidfTuple> _Tuples = new List<PidfTuple>();
        /// <summary>
        /// Both lists are readonly references handed out by Tuples and Persons; the parsing
        /// constructor fills them in document order, the other constructors add one entry to each.
        /// </summary>
        private readonly List<PidfDataModelPerson> _Persons = new List<PidfDataModelPerson>();

        // Attributes
        private string _Entity = "";
        /// <summary>
        /// Entity and note start empty rather than null and their setters reject null, so checks
        /// elsewhere only need IsNullOrEmpty.
        /// </summary>
        private string _Note = "";

        /// <summary>
        /// PresenceState constructor for presence from non-Sip protocols
        /// </summary>
        /// <param name="xmlNotifyBody">PIDF xml body</param>
        public PresenceState(string xmlNotifyBody)
        {
            // Load xml
            XmlDocument doc = new XmlDocument();
            // Any failure inside, including the ApeExceptions thrown below, is caught by the outer
            // catch and rethrown as a new ApeException whose message is 'Presence xml body is
            // invalid.' followed by the inner message.
            try
            {
                // Unlike the other constructors, no default tuple or person is added here: the
                // lists hold only what the XML contains and may stay empty.
                doc.LoadXml(xmlNotifyBody);
                // The root must be 'presence' in the PIDF namespace; a 'presence' root in any
                // other namespace is rejected too.
                XmlElement presence = doc.DocumentElement;

                // Check, if root element is presence for right namespace
                if (presence.LocalName != "presence" || presence.NamespaceURI != PidfNamespace)
                {
                    throw new ApeException("Presence xml body has no 'presence' root element.");
                }

                // Parse 'entity' attribute
                try
                {
                    // With no such attribute the indexer returns null, so reading Value throws and
                    // is turned into the MUST message.
                    _Entity = presence.Attributes["entity"].Value;
                }
                catch (System.Exception)
                {
                    throw new ApeException("There MUST be attribute 'entity' for 'presence'");
                }

                // Read all additional data
                ParsePresenceElement(presence);
            }
            catch (System.Exception ex)
            {
                throw new ApeException("Presence xml body is invalid.\n" + ex.Message);
            }
        }

        /// <summary>
        /// PresenceState default constructor
        /// </summary>
        public PresenceState()
        {
            // Initialization
            PidfTuple tuple = new PidfTuple();
            // Starts as available: one open tuple and one open person, each with a fresh id from
            // GenerateId (with the counter at 0, id-1 for the tuple and id-2 for the person).
            // Entity stays empty, so XMLBody throws until it is set.
            tuple.Status = PresenceBasicStatus.open;
            Tuples.Add(tuple);
            PidfDataModelPerson person = new PidfDataModelPerson();
            person.Status = PresenceBasicStatus.open;
            Persons.Add(person);
        }

        public PresenceState(bool offline)
        {
            // Initialization
            PidfTuple tuple = new PidfTuple();
            // Same layout as the default constructor, but offline makes both statuses closed
            // instead of open.
            tuple.Status = (offline) ? PresenceBasicStatus.closed : PresenceBasicStatus.open;
            Tuples.Add(tuple);
            PidfDataModelPerson person = new PidfDataModelPerson();
            person.Status = (offline) ? PresenceBasicStatus.closed : PresenceBasicStatus.open;
            Persons.Add(person);
        }

        /// <summary>
        /// Main XML document
        /// </summary>
        public XmlDocument XMLBody
        {
            // Built anew on each read, so edits to the returned document are not kept, and later
            // changes to this object do not show in a document read earlier.
            get { return GenerateXMLBody(); }
        }

        /// <summary>
        /// List of Tuple elements
        /// </summary>
        public IList<PidfTuple> Tuples
        {
            // Returns the live list, not a copy; items added through it appear in the next
            // generated body.
            get { return _Tuples; }
        }

        /// <summary>
        /// List of Person elements
        /// </summary>
        public IList<PidfDataModelPerson> Persons
        {
            get { return _Persons; }
        }

        /// <summary>
        /// Entity attribute
        /// </summary>
        public string Entity
        {
            get { return _Entity; }
            set
            {
                // Null is rejected, but an empty string is accepted; generating the body then
                // fails in AddAttributeEntity.
                if (value == null) throw new NullReferenceException("Trying to set PresenceState.Entity to null");
                _Entity = value;
            }
        }

        /// <summary>
        /// Note attribute
        /// </summary>
        public string Note
        {
            get { return _Note; }
            set
            {
                // Empty is allowed and simply leaves out the top-level note element.
                if (value == null) throw new NullReferenceException("Trying to set PresenceState.Note to null");
                _Note = value;
            }
        }

        /// <summary>
        /// Shortcut to the first activity string of the first activity group of the first person.
        /// </summary>
        public string PersonActivity
        {
            get
            {
                lock (this)
                {
                    // Any missing level yields an empty string instead of an exception.
                    if (Persons.Count >= 1 &&
                        Persons[0].Activities.Count >= 1 &&
                        Persons[0].Activities[0].Activities.Count >= 1)
                    {
                        return Persons[0].Activities[0].Activities[0];
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            set
            {
                if (value == null)
                    throw new NullReferenceException("Trying to set PresenceState.PersonActivity to null");

                lock (this)
                {
                    // Missing levels are created on demand: a new person with open status, then an
                    // empty activity group; other groups and persons are left as they are.
                    if (Persons.Count < 1)
                    {
                        PidfDataModelPerson person = new PidfDataModelPerson();
                        person.Status = PresenceBasicStatus.open;
                        Persons.Add(person);
                    }
                    if (Persons[0].Activities.Count < 1)
                    {
                        Persons[0].Activities.Add(new PidfRpidActivities());
                    }
                    // The group is cleared so it holds only the new value: setting 'busy' on a
                    // default state gives [busy], and setting 'meeting' afterwards gives
                    // [meeting], not [busy, meeting].
                    Persons[0].Activities[0].Activities.Clear();
                    Persons[0].Activities[0].Activities.Add(value);
                }
            }
        }

        /// <summary>
        /// Basic status of the first person; with no persons the getter reports open.
        /// </summary>
        public PresenceBasicStatus PersonStatus
        {
            get
            {
                lock (this)
                {
                    if (Persons.Count >= 1)
                    {
                        return Persons[0].Status;
                    }
                    else
                    {
                        return PresenceBasicStatus.open;
                    }
                }
            }
            set
            {
                lock (this)
                {
                    if (Persons.Count < 1)
                    {
                        // A person created here has status none only until the assignment below.
                        PidfDataModelPerson person = new PidfDataModelPerson();
                        Persons.Add(person);
                    }
                    Persons[0].Status = value;
                }
            }
        }

        /// <summary>
        /// Note of the first person; empty when there are no persons.
        /// </summary>
        public string PersonNote
        {
            get
            {
                lock (this)
                {
                    if (Persons.Count >= 1)
                    {
                        return Persons[0].Note;
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            set
            {
                if (value == null)
                    throw new NullReferenceException("Trying to set PresenceState.PersonNote to null");

                lock (this)
                {
                    if (Persons.Count < 1)
                    {
                        // A person created here keeps status none, so unless PersonStatus is set
                        // its generated element has no status child.
                        PidfDataModelPerson person = new PidfDataModelPerson();
                        Persons.Add(person);
                    }
                    Persons[0].Note = value;
                }
            }
        }

        /// <summary>
        /// Basic status of the first tuple; open when there are no tuples.
        /// </summary>
        public PresenceBasicStatus TupleStatus
        {
            get
            {
                lock (this)
                {
                    if (Tuples.Count >= 1)
                    {
                        return Tuples[0].Status;
                    }
                    else
                    {
                        return PresenceBasicStatus.open;
                    }
                }
            }
            set
            {
                lock (this)
                {
                    if (Tuples.Count < 1)
                    {
                        // A tuple created here gets a fresh generated id and its status from the
                        // assignment below.
                        PidfTuple tuple = new PidfTuple();
                        Tuples.Add(tuple);
                    }
                    Tuples[0].Status = value;
                }
            }
        }

        /// <summary>
        /// Backing delegate for PresenceChanged; the add and remove accessors update it without
        /// locks.
        /// </summary>
        private PresenceChangedEventHandler _PresenceChanged;

        /// <summary>
        /// Fires PresenceChanged after user has changed state with proper method.
        /// </summary>
        public void Update()
        {

            // Fire event
            if (_PresenceChanged != null) _PresenceChanged();
        }

        /// <summary>
        /// Each accessor combines or removes the handler on a snapshot and publishes it with
        /// Interlocked.CompareExchange, retrying when another thread replaced the delegate in
        /// between, so concurrent subscriptions do not overwrite each other.
        /// </summary>
        public event PresenceChangedEventHandler PresenceChanged
        {
            add
            {
                PresenceChangedEventHandler initialHandler = _PresenceChanged;
                PresenceChangedEventHandler computedHandler;
                do
                {
                    computedHandler = initialHandler;
                    PresenceChangedEventHandler newHandler = (PresenceChangedEventHandler)Delegate.Combine(computedHandler, value);
                    // CompareExchange returns the value it found; when that differs from the
                    // snapshot, the loop runs again with the newer delegate.
                    initialHandler = System.Threading.Interlocked.CompareExchange<PresenceChangedEventHandler>(ref _PresenceChanged, newHandler, computedHandler);
                } while (initialHandler != computedHandler);
            }

            remove
            {
                PresenceChangedEventHandler initialHandler = _PresenceChanged;
                PresenceChangedEventHandler computedHandler;
                do
                {
                    computedHandler = initialHandler;
                    // Delegate.Remove takes out the last occurrence of the handler; removing a
                    // handler that is not subscribed leaves the delegate unchanged and the
                    // exchange still succeeds.
                    PresenceChangedEventHandler newHandler = (PresenceChangedEventHandler)Delegate.Remove(computedHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange<PresenceChangedEventHandler>(ref _PresenceChanged, newHandler, computedHandler);
                } while (initialHandler != computedHandler);
            }
        }

        /// <summary>
        /// Compost xml body from entity-, state-attributes, tuples and extensions
        /// </summary>
        /// <returns>XmlDocument</returns>
        protected XmlDocument GenerateXMLBody()
        {
            // Create xml document
            XmlDocument doc = CreateXMLDocument();

            // Create presence element
            XmlElement presence = AddPresenceElement(doc);
            // Entity comes first because it throws on an empty Entity before any child is built;
            // children then follow in fixed order: tuples, persons, top-level note.
            AddAttributeEntity(doc, presence);
            AddTupleElements(doc, presence);
            AddPersonElements(doc, presence);
            AddAdditionalElements(doc, presence);

            return doc;
        }

        protected XmlDocument CreateXMLDocument()
        {
            XmlDocument doc = new XmlDocument();
            // Only the declaration is added here; the presence root is appended by
            // AddPresenceElement.
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
            return doc;
        }

        protected XmlElement AddPresenceElement(XmlDocument doc)
        {
            // The root is created in the PIDF namespace without a prefix, which makes PIDF the
            // default namespace.
            XmlElement presence = doc.CreateElement("presence", PidfNamespace);
            doc.AppendChild(presence);
            // These xmlns attributes declare the default namespace and the rp and dm prefixes;
            // GetPrefixOfNamespace reads them, so the tuple, person and activity builders get an
            // empty prefix for PIDF, 'rp' for RPID and 'dm' for the data model.
            XmlAttribute atr = doc.CreateAttribute("xmlns");
            atr.Value = PidfNamespace;
            presence.Attributes.Append(atr);
            atr = doc.CreateAttribute("xmlns:rp");
            atr.Value = RpidNamespace;
            presence.Attributes.Append(atr);
            atr = doc.CreateAttribute("xmlns:dm");
            atr.Value = DataModelNamespace;
            presence.Attributes.Append(atr);
            return presence;
        }

        protected void AddAdditionalElements(XmlDocument doc, XmlElement presence)
        {
            // Uses the PIDF prefix found on presence, which is empty in the generated root, so the
            // note is written unprefixed.
            if (!string.IsNullOrEmpty(Note))
            {
                XmlElement el = doc.CreateElement(presence.GetPrefixOfNamespace(PidfNamespace), "note", PidfNamespace);
                el.InnerText = Note;
                presence.AppendChild(el);
            }
        }

        protected void AddPersonElements(XmlDocument doc, XmlElement presence)
        {
            foreach (PidfDataModelPerson person in Persons)
            {
                // Each person builds its element against the same presence node, so prefixes
                // resolve from its declarations.
                XmlElement el = person.GetXmlElement(presence);
                // InnerXml excludes attributes, so a person whose element holds only its id, with
                // no status, user-input, activities or note, is left out.
                if (!string.IsNullOrEmpty(el.InnerXml)) presence.AppendChild(el);
            }
        }

        protected void AddTupleElements(XmlDocument doc, XmlElement presence)
        {
            foreach (PidfTuple tuple in Tuples)
            {
                XmlElement el = tuple.GetXmlElement(presence);
                // A tuple with status none and empty user input and note produces an element
                // holding only its id and is left out for the same reason.
                if (!string.IsNullOrEmpty(el.InnerXml)) presence.AppendChild(el);
            }
        }

        protected void AddAttributeEntity(XmlDocument doc, XmlElement presence)
        {
            // A null or empty Entity makes generation fail, which also makes XMLBody, ToString and
            // Clone throw.
            if (!string.IsNullOrEmpty(Entity))
            {
                XmlAttribute atr = doc.CreateAttribute("entity");
                atr.Value = Entity;
                presence.Attributes.Append(atr);
            }
            else
            {
                throw new ApeException("Can't generate PIDF XML body with empty 'Entity'.");
            }
        }

        #region ParseClasses

        /// <summary>
        /// Static counter shared by all PresenceState instances and by persons and tuples alike, so
        /// generated ids keep rising across documents: id-1, id-2, and so on.
        /// </summary>
        private static int _UniqueID;
        protected static string GenerateId()
        {
            _UniqueID++;
            return "id-" + _UniqueID;
        }

        /// <summary>
        /// Persons are read before tuples and the top-level note; each step only adds to the lists
        /// and the Note field.
        /// </summary>
        protected void ParsePresenceElement(XmlElement presence)
        {
            // Parse person-elements
            ParsePersonElements(presence);

            // Parse tuple-elements
            ParseTupleElements(presence);

            // Parse additional-elements
            ParseAdditionalElements(presence);
        }

        protected void ParseAdditionalElements(XmlElement presence)
        {
            // Only direct PIDF note children of presence are read. Several are appended to the
            // top-level Note, with no separator.
            foreach (XmlNode element in presence.ChildNodes)
            {
                if (element is XmlElement && element.LocalName == "note" && element.NamespaceURI == PidfNamespace)
                    _Note += element.InnerText;
            }
        }

        protected void ParseTupleElements(XmlElement presence)
        {
            // GetElementsByTagName searches all descendants, not only direct children, so tuple
            // elements at any depth under presence are picked up.
            foreach (XmlElement element in presence.GetElementsByTagName("tuple", PidfNamespace))
            {
                _Tuples.Add(new PidfTuple(element));
            }
        }

        protected void ParsePersonElements(XmlElement presence)
        {
            // Person elements are likewise collected at any depth in the data-model namespace, in
            // document order.
            foreach (XmlElement element in presence.GetElementsByTagName("person", DataModelNamespace))
            {
                _Persons.Add(new PidfDataModelPerson(element));
            }
        }
        #endregion

        /// <summary>
        /// Creates a copy by formatting and parsing the PIDF body again
        /// </summary>
        public PresenceState Clone()
        {
            // Because the copy is parsed from generated XML, event subscribers are not carried
            // over, persons and tuples skipped as empty during generation are missing, and it
            // throws when Entity is empty.
            return new PresenceState(ToString());
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Returns indented PIDF xml body
        /// </summary>
        public override string ToString()
        {
            string result;
            lock (this)
            {
                try
                {
                    // Writes indented UTF-8 into a memory buffer, then rewinds it and reads it
                    // back as text.
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.NewLineOnAttributes = false;
                    settings.Encoding = Encoding.UTF8;
                    using (MemoryStream stream = new MemoryStream())
                    {
                        XMLBody.Save(XmlWriter.Create(stream, settings));
                        stream.Flush();
                        stream.Seek(0, SeekOrigin.Begin);
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Formatting failures, such as an empty Entity, are rethrown as ApeException
                    // with the original as inner exception.
                    throw new ApeException("Error occured while PresenceState pidf body was formatted", ex);
                }
            }
            // Two newlines are appended after the XML text.
            return result + "\n\n";
        }

        /// <summary>
        /// A data-model person: an id, a basic status starting at none, an RPID user-input string,
        /// a data-model note and a list of RPID activity groups. It is built either with a
        /// generated id or from a person element, and writes itself back through GetXmlElement.
        /// </summary>
        public class PidfDataModelPerson
        {
            private readonly List<PidfRpidActivities> _Activities = new List<PidfRpidActivities>();
            private readonly string _Id;
            private string _Note = "";
            private string _UserInput = "";
            /// <summary>
            /// none means no status element is written; it is also what a status element without a
            /// parseable basic leaves.
            /// </summary>
            private PresenceBasicStatus _Status = PresenceBasicStatus.none;

            /// <summary>
            /// PidfDataModelPerson constructor
            /// </summary>
            public PidfDataModelPerson()
            {
                // Initialization
                _Id = GenerateId();
            }

            /// <summary>
            /// PidfDataModelPerson constructor
            /// </summary>
            /// <param name="element">person element</param>
            public PidfDataModelPerson(XmlElement element)
            {
                // Parse id attribute
                try
                {
                    // The id is taken from the XML as it stands, so parsed persons keep their ids
                    // and do not advance the shared counter.
                    _Id = element.Attributes["id"].Value;
                }
                catch (System.Exception)
                {
                    throw new ApeException("There MUST be attribute 'id' for 'person'");
                }

                ParsePersonElement(element);
            }

            /// <summary>
            /// List of Activity elements
            /// </summary>
            public IList<PidfRpidActivities> Activities
            {
                get { return _Activities; }
            }

            /// <summary>
            /// Note attribute
            /// </summary>
            public string Note
            {
                get { return _Note; }
                set
                {
                    if (value == null)
                        throw new NullReferenceException("Trying to set PidfDataModelPerson.Note to null");
                    _Note = value;
                }
            }

            /// <summary>
            /// Optional tuple element to say what user wants to say to other peoples
            /// </summary>
            public string UserInput
            {
                get { return _UserInput; }
                set
                {
                    if (value == null)
                        throw new NullReferenceException("Trying to set PidfDataModelPerson.UserInput to null");
                    _UserInput = value;
                }
            }

            /// <summary>
            /// Basic status attribute
            /// </summary>
            public PresenceBasicStatus Status
            {
                get { return _Status; }
                set { _Status = value; }
            }

            /// <summary>
            /// Returns generated 'person' element
            /// </summary>
            /// <param name="presence">'presence' node</param>
            /// <returns></returns>
            public XmlElement GetXmlElement(XmlElement presence)
            {
                XmlDocument doc = presence.OwnerDocument;
                // Prefixes are looked up on the presence element, so they come from the
                // declarations added by AddPresenceElement.
                string dmPrefix = presence.GetPrefixOfNamespace(DataModelNamespace);
                string rpPrefix = presence.GetPrefixOfNamespace(RpidNamespace);
                string pfPrefix = presence.GetPrefixOfNamespace(PidfNamespace);
                // Children are appended in this order: status, user-input, activities, note.
                XmlElement element = CreatePersonElement(doc, dmPrefix);
                AddStatusElement(doc, pfPrefix, element);
                AddUserInputElement(doc, rpPrefix, element);
                AddActivityElements(presence, element);
                AddNoteElement(doc, dmPrefix, element);
                return element;
            }

            /// <summary>
            /// Create person element and add 
            /// </summary>
            /// <param name="doc"></param>
            /// <param name="dmPrefix"></param>
            private XmlElement CreatePersonElement(XmlDocument doc, string dmPrefix)
            {
                // The id attribute is always written, even when no child follows; the caller then
                // drops such an element.
                XmlElement element = doc.CreateElement(dmPrefix, "person", DataModelNamespace);
                XmlAttribute atr = doc.CreateAttribute("id");
                atr.Value = _Id;
                element.Attributes.Append(atr);
                return element;
            }

            /// <summary>
            /// Add 'status' element to parent node, if PersonalStatus is not none
            /// </summary>
            /// <param name="doc"></param>
            /// <param name="pfPrefix"></param>
            /// <param name="element"></param>
            private void AddStatusElement(XmlDocument doc, string pfPrefix, XmlElement element)
            {
                // Status.ToString() gives the enum member name, so open and closed are written as
                // 'open' and 'closed' inside basic.
                if (Status != PresenceBasicStatus.none)
                {
                    XmlElement status = doc.CreateElement(pfPrefix, "status", PidfNamespace);
                    XmlElement basic = doc.CreateElement(pfPrefix, "basic", PidfNamespace);
                    basic.InnerText = Status.ToString();
                    status.AppendChild(basic);
                    element.AppendChild(status);
                }
            }

            /// <summary>
            /// Add 'user-input' element to parent node, if UserInput is not empty
            /// </summary>
            /// <param name="doc"></param>
            /// <param name="rpPrefix"></param>
            /// <param name="element"></param>
            private void AddUserInputElement(XmlDocument doc, string rpPrefix, XmlElement element)
            {
                if (!string.IsNullOrEmpty(UserInput))
                {
                    XmlElement userInput = doc.CreateElement(rpPrefix, "user-input", RpidNamespace);
                    userInput.InnerText = UserInput;
                    element.AppendChild(userInput);
                }
            }

            /// <summary>
            /// Add 'activities' elements to parent node
            /// </summary>
            /// <param name="presence">parent node</param>
            /// <param name="element"></param>
            private void AddActivityElements(XmlElement presence, XmlElement element)
            {
                foreach (PidfRpidActivities act in Activities)
                {
                    XmlElement el = act.GetXmlElement(presence);
                    // An activity group with no activities and no note yields an empty element and
                    // is skipped.
                    if (!string.IsNullOrEmpty(el.InnerXml)) element.AppendChild(el);
                }
            }

            /// <summary>
            /// Add 'note' element to parent node, if _Note is not empty
            /// </summary>
            /// <param name="doc"></param>
            /// <param name="dmPrefix"></param>
            /// <param name="element"></param>
            private void AddNoteElement(XmlDocument doc, string dmPrefix, XmlElement element)
            {
                if (!string.IsNullOrEmpty(Note))
                {
                    // The person note goes in the data-model namespace, unlike the tuple note,
                    // which uses PIDF.
                    XmlElement note = doc.CreateElement(dmPrefix, "note", DataModelNamespace);
                    note.InnerText = Note;
                    element.AppendChild(note);
                }
            }

            /// <summary>
            /// Parse person element. Fill all class with data from xml.
            /// </summary>
            /// <param name="element">person element</param>
            private void ParsePersonElement(XmlElement element)
            {
                // The four steps set separate fields, so their order does not change the result.
                ParseNoteElement(element);
                ParseActivityElements(element);
                ParseStatusElement(element);
                ParseUserInputElement(element);
            }

            private void ParseNoteElement(XmlElement element)
            {
                // Every data-model note anywhere inside the person is concatenated into Note, with
                // no separator.
                foreach (XmlElement a in element.GetElementsByTagName("note", DataModelNamespace))
                {
                    _Note += a.InnerText;
                }
            }

            private void ParseActivityElements(XmlElement element)
            {
                // Each RPID activities element inside the person becomes one PidfRpidActivities,
                // in document order.
                foreach (XmlElement a in element.GetElementsByTagName("activities", RpidNamespace))
                {
                    _Activities.Add(new PidfRpidActivities(a));
                }
            }

            private void ParseStatusElement(XmlElement element)
            {
                // For each status element the status is reset to none, then set from the first
                // basic text naming a PresenceBasicStatus member, ignoring case; texts that fail
                // to parse are skipped. The last status element decides, so one holding only
                // <basic>bogus</basic> leaves none.
                foreach (XmlElement a in element.GetElementsByTagName("status", PidfNamespace))
                {
                    Status = PresenceBasicStatus.none;
                    foreach (XmlElement b in a.GetElementsByTagName("basic", PidfNamespace))
                    {
                        try
                        {
                            Status = (PresenceBasicStatus) Enum.Parse(typeof (PresenceBasicStatus), b.InnerText, true);
                            break;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }

            private void ParseUserInputElement(XmlElement element)
            {
                foreach (XmlElement a in element.GetElementsByTagName("user-input", RpidNamespace))
                {
                    // With several user-input elements, the last one wins.
                    _UserInput = a.InnerText;
                }
            }
        }

        /// <summary>
        /// A PIDF tuple with an id, a basic status starting at none, an RPID user-input and a PIDF
        /// note, parsed and generated like a person but without activities.
        /// </summary>
        public class PidfTuple
        {
            private readonly string _Id;
            private string _Note = "";
            private string _UserInput = "";
            private PresenceBasicStatus _Status = PresenceBasicStatus.none;

            /// <summary>
            /// PidfTuple constructor. Parse tuple node and save it to class.
            /// </summary>
            /// <param name="element"></param>
            public PidfTuple(XmlElement element)
            {
                // Parse id attribute
                try
                {
                    // A missing id attribute makes the indexer return null, so reading Value
                    // throws and becomes the MUST message; a present id is kept as it stands.
                    _Id = element.Attributes["id"].Value;
                }
                catch (System.Exception)
                {
                    throw new ApeException("There MUST be attribute 'id' for 'tuple'");
                }

                ParseTupleElement(element);
            }

            /// <summary>
            /// PidfTuple default constructor
            /// </summary>
            public PidfTuple()
            {
                _Id = GenerateId();
            }

            /// <summary>
            /// Note element
            /// </summary>
            public string Note
            {
                get { return _Note; }
                set
                {
                    if (value == null) throw new NullReferenceException("Trying to set PidfTuple.Note to null");
                    _Note = value;
                }
            }

            /// <summary>
            /// UserInput element
            /// </summary>
            public string UserInput
            {
                get { return _UserInput; }
                set
                {
                    if (value == null) throw new NullReferenceException("Trying to set PidfTuple.UserInput to null");
                    _UserInput = value;
                }
            }

            /// <summary>
            /// Basic state attribute
            /// </summary>
            public PresenceBasicStatus Status
            {
                get { return _Status; }
                set { _Status = value; }
            }

            /// <summary>
            /// Returns generated 'tuple' element
            /// </summary>
            /// <param name="presence">'presence' node</param>
            /// <returns></returns>
            public XmlElement GetXmlElement(XmlElement presence)
            {
                XmlDocument doc = presence.OwnerDocument;
                string rpPrefix = presence.GetPrefixOfNamespace(RpidNamespace);
                string pfPrefix = presence.GetPrefixOfNamespace(PidfNamespace);
                // Children are appended as status, user-input, note; the PIDF parts use the prefix
                // declared on presence.
                XmlElement element = CreateTupleElement(doc, pfPrefix);
                AddStatusElement(doc, pfPrefix, element);
                AddUserInputElement(doc, rpPrefix, element);
                AddNoteElement(doc, pfPrefix, element);
                return element;
            }

            /// <summary>
            /// Create tuple element and add 
            /// </summary>
            /// <param name="doc"></param>
            /// <param name="pfPrefix"></param>
            private XmlElement CreateTupleElement(XmlDocument doc, string pfPrefix)
            {
                XmlElement element = doc.CreateElement(pfPrefix, "tuple", PidfNamespace);
                XmlAttribute atr = doc.CreateAttribute("id");
                atr.Value = _Id;
                element.Attributes.Append(atr);
                return element;
            }

            /// <summary>
            /// Add note element to parent node. Data is taked from Note-property of class.
            /// </summary>
            /// <param name="doc">document</param>
            /// <param name="pfPrefix">prefix of person namespace</param>
            /// <param name="element">parent node</param>
            private void AddNoteElement(XmlDocument doc, string pfPrefix, XmlElement element)
            {
                if (!string.IsNullOrEmpty(Note))
                {
                    // Tuple notes are written in the PIDF namespace.
                    XmlElement note = doc.CreateElement(pfPrefix, "note", PidfNamespace);
                    note.InnerText = Note;
                    element.AppendChild(note);
                }
            }

            /// <summary>
            /// Add user-input element to parent node. Data is taked from UserInput-property of class.
            /// </summary>
            /// <param name="doc">document</param>
            /// <param name="rpPrefix">prefix of rpid namespace</param>
            /// <param name="element">parent node</param>
            private void AddUserInputElement(XmlDocument doc, string rpPrefix, XmlElement element)
            {
                if (!string.IsNullOrEmpty(UserInput))
                {
                    XmlElement userInput = doc.CreateElement(rpPrefix, "user-input", RpidNamespace);
                    userInput.InnerText = UserInput;
                    element.AppendChild(userInput);
                }
            }

            /// <summary>
            /// Add status element to parent node. Data is taked from Status-property of class.
            /// </summary>
            /// <param name="doc">document</param>
            /// <param name="pfPrefix">prefix of person namespace</param>
            /// <param name="element">parent node</param>
            private void AddStatusElement(XmlDocument doc, string pfPrefix, XmlElement element)
            {
                if (Status != PresenceBasicStatus.none)
                {
                    XmlElement status = doc.CreateElement(pfPrefix, "status", PidfNamespace);
                    XmlElement basic = doc.CreateElement(pfPrefix, "basic", PidfNamespace);
                    basic.InnerText = Status.ToString();
                    status.AppendChild(basic);
                    element.AppendChild(status);
                }
            }

            private void ParseTupleElement(XmlElement element)
            {
                ParseNoteElement(element);
                ParseStatusElement(element);
                ParseUserInputElement(element);
            }

            private void ParseStatusElement(XmlElement element)
            {
                // Same rule as for persons: the last status element wins, its first parseable
                // basic sets the value, and none remains if no basic parses.
                foreach (XmlElement a in element.GetElementsByTagName("status", PidfNamespace))
                {
                    Status = PresenceBasicStatus.none;
                    foreach (XmlElement b in a.GetElementsByTagName("basic", PidfNamespace))
                    {
                        try
                        {
                            Status = (PresenceBasicStatus) Enum.Parse(typeof (PresenceBasicStatus), b.InnerText, true);
                            break;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }

            private void ParseUserInputElement(XmlElement element)
            {
                foreach (XmlElement a in element.GetElementsByTagName("user-input", RpidNamespace))
                {
                    // With several user-input elements, the last one wins.
                    _UserInput = a.InnerText;
                }
            }

            private void ParseNoteElement(XmlElement element)
            {
                // All PIDF note elements anywhere inside the tuple are concatenated into Note,
                // with no separator.
                foreach (XmlElement a in element.GetElementsByTagName("note", PidfNamespace))
                {
                    _Note += a.InnerText;
                }
            }
        }

        /// <summary>
        /// One RPID activities element: an ordered list of activity names and a note. Names found
        /// in the standard list are written as empty elements named after them; any other name is
        /// wrapped in an 'other' element with the name as its text.
        /// </summary>
        public class PidfRpidActivities
        {
            private readonly List<string> _Activities = new List<string>();
            private string _Note = "";

            public PidfRpidActivities()
            {
            }

            public PidfRpidActivities(XmlElement element)
            {
                ParseActivitiesElement(element);
            }

            public IList<string> Activities
            {
                get { return _Activities; }
            }

            public string Note
            {
                get { return _Note; }
                set
                {
                    if (value == null)
                        throw new NullReferenceException("Trying to set PidfDataModelPerson.Note to null");
                    _Note = value;
                }
            }

            /// <summary>
            /// Names written as their own elements; List.Contains matches them exactly and
            /// case-sensitively.
            /// </summary>
            private readonly static List<string> _StandartActivity = new List<string>(new[]
                                                                                          {
                                                                                              "appointment",
                                                                                              "away",
                                                                                              "breakfast",
                                                                                              "busy",
                                                                                              "dinner",
                                                                                              "holiday",
                                                                                              "in-transit",
                                                                                              "looking-for-work",
                                                                                              "meal",
                                                                                              "meeting",
                                                                                              "on-the-phone",
                                                                                              "performance",
                                                                                              "permanent-absence",
                                                                                              "playing",
                                                                                              "presentation",
                                                                                              "shopping",
                                                                                              "sleeping",
                                                                                              "spectator",
                                                                                              "steering",
                                                                                              "travel",
                                                                                              "tv",
                                                                                              "vacation",
                                                                                              "working",
                                                                                              "worship",
                                                                                              "unknown"
                                                                                          });

            /// <summary>
            /// Returns the same list instance, shared by every PidfRpidActivities.
            /// </summary>
            public static IList<string> StandartActivity
            {
                get { return _StandartActivity; }
            }

            /// <summary>
            /// Returns generated 'activities' element
            /// </summary>
            /// <param name="parentNode">'presence' node</param>
            /// <returns></returns>
            public XmlElement GetXmlElement(XmlElement parentNode)
            {
                XmlDocument doc = parentNode.OwnerDocument;
                string rpPrefix = parentNode.GetPrefixOfNamespace(RpidNamespace);
                // Created in the RPID namespace with the prefix resolved from the node passed in.
                XmlElement activity = doc.CreateElement(rpPrefix, "activities", RpidNamespace);

                // For Activities [busy, gaming] this writes <rp:busy/> and
                // <rp:other>gaming</rp:other>; parsing that back yields [busy, gaming] again.
                foreach (string act in Activities)
                {
                    if (StandartActivity.Contains(act))
                    {
                        activity.AppendChild(doc.CreateElement(rpPrefix, act, RpidNamespace));
                    }
                    else
                    {
                        XmlElement other = doc.CreateElement(rpPrefix, "other", RpidNamespace);
                        other.InnerText = act;
                        activity.AppendChild(other);
                    }
                }

                // The group note is written last, in the RPID namespace.
                if (!string.IsNullOrEmpty(Note))
                {
                    XmlElement note = doc.CreateElement(rpPrefix, "note", RpidNamespace);
                    note.InnerText = Note;
                    activity.AppendChild(note);
                }
                return activity;
            }

            private void ParseActivitiesElement(XmlElement element)
            {
                // Only direct children are read, and elements outside the RPID namespace are
                // skipped.
                foreach (XmlElement a in element.ChildNodes)
                {
                    // Add to Xml-object
                    if (a.NamespaceURI != RpidNamespace) continue;
                    switch (a.LocalName)
                    {
                        case "other":
                            _Activities.Add(a.InnerText);
                            break;
                        case "note":
                            _Note += a.InnerText;
                            break;
                        default:
                            // RPID elements that are neither 'other', 'note' nor a standard name
                            // are dropped; an <rp:dancing/> child, for example, adds nothing.
                            if (_StandartActivity.Contains(a.LocalName)) _Activities.Add(a.LocalName);
                            break;
                    }
                }
            }
        }
    }
}
