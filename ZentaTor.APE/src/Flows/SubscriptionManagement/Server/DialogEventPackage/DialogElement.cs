/*
 * Models one dialog entry of a dialog-info XML document, built by parsing a received element or
 * from a call id, tags and duration, and written back out by ToXmlElement. The parsing constructor
 * reads only the local, remote, state and duration children and the id and direction attributes,
 * so replaces and referred-by stay null or empty unless set through properties. The call-id
 * constructor gets its parts from Initialise instead. Serialisation adds the attributes first,
 * then the children in a fixed order: state, duration, replaces, referred-by, local, remote.
 */
using System;
using System.Xml;

using ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage
{
    public class DialogElement : SipDialogBaseElement
    {
        #region Initialisation

        /// <summary>
        /// Gives every part a fresh default: new state and identity elements, no replaces,
        /// Initiator direction, and an empty referred-by and id. _Duration is left untouched, so
        /// the value the call-id constructor stored first survives.
        /// </summary>
        protected void Initialise()
        {
            this._state = new DialogStateElement();
            this._localIdentity = new DialogLocalIdentityElement();
            this._remoteIdentity = new DialogRemoteIdentityElement();
            this._replaces = null;
            this._direction = DialogDirectionType.Initiator;
            this._referredBy = "";
            this._id = "";
        }

        #endregion

        #region Properties

        public DialogStateElement State
        {
            get { return this._state; }
            set { this._state = value; }
        }

        public DialogLocalIdentityElement LocalIdentity
        {
            get { return this._localIdentity; }
            set { this._localIdentity = value; }
        }

        public DialogRemoteIdentityElement RemoteIdentity
        {
            get { return this._remoteIdentity; }
            set { this._remoteIdentity = value; }
        }

        public string ReferredBy
        {
            get { return this._referredBy; }
            set { this._referredBy = value; }
        }

        public string Id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public DialogDirectionType Direction
        {
            get { return this._direction; }
            set { this._direction = value; }
        }

        public DialogReplacesElement Replaces
        {
            get { return this._replaces; }
            set { this._replaces = value; }
        }
		#endregion

        #region Serialisation

        /// <summary>
        /// Extends the base element. State and LocalIdentity are used without a null check, so both
        /// must be set before this runs; the call-id constructor ensures that, but a parsed element
        /// sets them only when those children existed.
        /// </summary>
        public override XmlElement ToXmlElement( XmlDocument xml_factory )
        {
            XmlElement result = base.ToXmlElement( xml_factory );
            
            XmlAttribute attribute;
            
            attribute = xml_factory.CreateAttribute( "direction" );
            // Lowercasing the enum name gives initiator or recipient, which the parsing
            // constructor reads back case-insensitively.
            attribute.Value = this.Direction.ToString().ToLowerInvariant();
            result.SetAttributeNode( attribute );
            
            attribute = xml_factory.CreateAttribute( "id" );
            attribute.Value = this.Id;
            result.SetAttributeNode( attribute );

            result.AppendChild( this.State.ToXmlElement( xml_factory ) );

            XmlElement tmp = xml_factory.CreateElement( "duration", XmlNamespace );
            // The int cast drops fractional seconds, so a duration of 90.7 s is written as 90.
            tmp.InnerXml = ( (int)this._Duration.TotalSeconds ).ToString();
            result.AppendChild( tmp );

            // Replaces is optional and is emitted only when it was assigned.
            if ( null != this.Replaces )
                result.AppendChild( this.Replaces.ToXmlElement( xml_factory ) );

            // Referred-by is written only when non-empty; the parsing constructor never reads it
            // back.
            if ( !String.IsNullOrEmpty( this.ReferredBy ) )
            {
                XmlElement referredBy = xml_factory.CreateElement( "referred-by", XmlNamespace );
                referredBy.InnerText = this.ReferredBy;
                result.AppendChild( referredBy );
            }

            result.AppendChild( this.LocalIdentity.ToXmlElement( xml_factory ) );

            // By default our clients always establish calls with P-Asserted-Identity, so 
            // we can expose <remote> part of the dialog to the presence server.
            if ( null != this._remoteIdentity )
                result.AppendChild( this.RemoteIdentity.ToXmlElement( xml_factory ) );

            return result;
        }

        #endregion
        
        #region Data members

        private DialogStateElement _state;
        private DialogLocalIdentityElement _localIdentity;
        private DialogRemoteIdentityElement _remoteIdentity;
        /// <summary>
        /// These initialisers are what a parsed element keeps when its id or direction attribute is
        /// missing.
        /// </summary>
        private string _referredBy = String.Empty;
        private string _id = String.Empty;
        private DialogDirectionType _direction = DialogDirectionType.Initiator;
        private DialogReplacesElement _replaces;
        /// <summary>
        /// No property exposes this value. It stays zero when a parsed element has no duration
        /// child.
        /// </summary>
        private TimeSpan _Duration;

        #endregion

        #region Construction

        /// <summary>
        /// The string indexer returns the first child element with exactly that qualified name, so
        /// a child with a namespace prefix is not found and its field stays unset.
        /// </summary>
        public DialogElement( XmlElement element )
            : base( element )
        {
            XmlElement localParticipant = element[ "local" ];
            if ( null != localParticipant )
                this._localIdentity = new DialogLocalIdentityElement( localParticipant );

            XmlElement remoteParticipant = element[ "remote" ];
            if ( null != remoteParticipant )
                this._remoteIdentity = new DialogRemoteIdentityElement( remoteParticipant );

            XmlElement state = element[ "state" ];
            if ( null != state )
                this._state = new DialogStateElement( state );

            XmlElement duration = element[ "duration" ];
            if( null != duration )
            {
                try
                {
                    // Any exception from parsing or from FromSeconds, such as non-numeric text or
                    // a value beyond TimeSpan's range, resets the duration to zero. The text is
                    // parsed with the current culture.
                    this._Duration = TimeSpan.FromSeconds( Double.Parse( duration.InnerXml ) );
                }
                catch
                {
                    this._Duration = TimeSpan.FromSeconds( 0 );
                }
            }

            XmlAttribute idAttribute = element.Attributes[ "id" ];
            if ( null != idAttribute ) this._id = idAttribute.Value;

            XmlAttribute directionAttribute = element.Attributes[ "direction" ];
            if ( null != directionAttribute )
                try
                {
                // Parsing ignores case, so recipient maps to Recipient; a numeric string such as 0
                // also parses.
                this._direction = ( DialogDirectionType )Enum.Parse( typeof( DialogDirectionType ), directionAttribute.Value, true );
                }
                catch { /* If parsing fails, there is nothing we can do, stay on the default direction information */ }
        }

        /// <summary>
        /// Builds a new dialog for publishing. The base receives the element name dialog together
        /// with the call id and tags, then Initialise supplies the default parts.
        /// </summary>
        public DialogElement( String callId, String remote_tag, String local_tag, TimeSpan duration )
            : base( "dialog", callId, remote_tag, local_tag )
        {
            this._Duration = duration;
            this.Initialise();
        }
        #endregion
    }
}
