using System;
using System.Net;
using System.Collections.Generic;

using Independentsoft.Sip.Sdp;

using Attribute = Independentsoft.Sip.Sdp.Attribute;


namespace ZentaTor.APE.Misc
{
	/// <summary>
    /// Class for handling SDP.
    /// </summary>
    public class SdpHandlerBase
    {
        #region Utils

        /// <summary>
        /// Session ID for the SDP.
        /// </summary>
        private static int _SessionId;

        /// <summary>
        /// Session version for the SDP.
        /// </summary>
        private static int _SessionVersion;

        /// <summary>
        /// Ape class reference.
        /// </summary>
        private Ape _Ape;
        #endregion

        #region Common methods and properties

        /// <summary>
        /// Makes initial settings for SDP.
        /// </summary>
        /// <returns>Object of SessionDescription.</returns>
        protected SessionDescription PreCreateSessionDescription(IPEndPoint owner_ip, int media_port)
        {
            SessionDescription sd   = new SessionDescription();
            sd.Version              = 0;

            Owner owner             = new Owner();
            owner.Username          = "-";
            // Session id and version are static counters shared by every handler, and they are
            // incremented without locking.
            owner.SessionID         = _SessionId++;
            owner.Version           = _SessionVersion++;
            owner.Address           = owner_ip.Address.ToString();
            sd.Owner                = owner;
            sd.Name                 = "Ape v1.0";

            Connection conn         = new Connection();
            conn.Address            = owner_ip.Address.ToString();
            sd.Connection           = conn;

            // A "0 0" time line marks an unbounded session.
            Time time               = new Time(0, 0);
            sd.Time.Add(time);

            Media media             = new Media();
            media.Type              = "audio";
            media.Port              = media_port;
            media.TransportProtocol = "RTP/AVP";
            sd.Media.Add(media);

            return (sd);
        }

        /// <summary>
        /// Sets media settings for the SDP.
        /// </summary>
        protected void SetMedia(SupportedCodec supported_codec, Media media)
        {
            // The payload type number is the enum's integer value, so the enum values must match
            // the payload numbers used in the rtpmap lines below.
            media.MediaFormats.Add(((int)supported_codec).ToString());

            // Codecs without a case here get a format number but no rtpmap attribute.
            switch (supported_codec)
            {
                case (Misc.SupportedCodec.G711ALaw):
                    media.Attributes.Add("rtpmap", "8 pcma/8000");
                    break;

                case (Misc.SupportedCodec.G711ULaw):
                    media.Attributes.Add("rtpmap", "0 pcmu/8000");
                    break;

                case (Misc.SupportedCodec.G729A):
                    media.Attributes.Add("rtpmap", "18 g729/8000");
                    break;
            }
        }

        /// <summary>
        /// Obtains supported codecs by SDP Answer
		/// </summary>
		public virtual SupportedCodec[] SupportedCodecs
		{
			get
			{
                // Convert ApePriorities to SDP Priorities
                SupportedCodec[] codec_list = _Ape.CodecPriorities.ToArray();

                // If there is no Codecs in the list than Default codec should be PCMU (required by RFC 3261)
                if (codec_list.Length == 0)
                {
                    // An empty priority list falls back to PCMU alone, so callers always receive
                    // at least one codec.
                    codec_list = new SupportedCodec[] { SupportedCodec.G711ULaw };
                }
				return codec_list;
			}
		}
        #endregion

        public SdpHandlerBase(Ape ape) 
        {
            _Ape = ape;
        }
    }




    /// <summary>
    /// Class for handling SDP in UAS.
    /// </summary>
    public class UASSdpHandler : SdpHandlerBase
    {
        private SessionDescription _Sdp;
        #region Common methods and properties

        /// <summary>
        /// Returns session description.
        /// </summary>
        public SessionDescription SessionDescription
        {
            get { return (_Sdp); }
        }

        /// <summary>
        /// Returns session connection.
        /// </summary>
		// RFC-4566: SDP sessions can contain more than 1 media streams but a single session level connection is required.
		// Media-level connection c-line is used only in case session level connection is not present
        public Connection Connection
        {
			get 
			{
                // Falls back to the first media's connection only when there is no session-level
                // one; it throws if there is no media.
                if (_Sdp.Connection == null) return _Sdp.Media[0].Connection;
                
                return _Sdp.Connection;
			}
        }
		

        /// <summary>
        /// Returns client session mode.
        /// </summary>
        public RealTimeProtocol.RtpSessionMode ClientSessionMode
        {
            get 
            {
				// Process SDP attributes first
                if (_Sdp.Media.Count > 0) 
                {
                    // Only the first media is read, and the first direction attribute found
                    // decides the result. The mode is mirrored: a peer that sends only means we
                    // receive only.
                    foreach (Attribute attribute in _Sdp.Media[0].Attributes) 
                    {
                        if (attribute.Name.ToLower() == "sendonly")
                        {
                               return RealTimeProtocol.RtpSessionMode.RecvOnly;
                        }
                        if (attribute.Name.ToLower() == "recvonly")
                        {
                            return RealTimeProtocol.RtpSessionMode.SendOnly;
                        }
                        if (attribute.Name.ToLower() == "sendrecv")
                        {
                            return RealTimeProtocol.RtpSessionMode.SendRecv;
                        }
                        if (attribute.Name.ToLower() == "inactive")
                        {
                            // Inactive is mapped to RecvOnly here, while SessionMode maps it to
                            // ReservePortOnly.
                            return RealTimeProtocol.RtpSessionMode.RecvOnly;
                        }
                    }
                }

                //If we're unaware of an actual session mode in the media attributes
                //we fallback to a hardcoded lookup in address in ip address.
                if (this.Connection.Address == "0.0.0.0")
                {
                    return (RealTimeProtocol.RtpSessionMode.RecvOnly);
                }
                else
                {
                    return RealTimeProtocol.RtpSessionMode.SendRecv;
                }
            }
        }

        /// <summary>
        /// Returns session mode.
        /// </summary>
        public RealTimeProtocol.RtpSessionMode SessionMode
        {
            get
            {
				// With no direction attribute, or with no media at all, SendRecv is returned.
				RealTimeProtocol.RtpSessionMode listenMode = RealTimeProtocol.RtpSessionMode.SendRecv;     // assuming this to be default
				
				// Find session mode in SDP attributes
	            if (_Sdp.Media.Count > 0) 
	            {
	                foreach (Attribute attribute in _Sdp.Media[0].Attributes) 
	                {
						if (attribute.Name.ToLower() == "sendonly")
	                    {
	                        listenMode = RealTimeProtocol.RtpSessionMode.SendOnly;
							break;
	                    }
	                    if (attribute.Name.ToLower() == "recvonly")
	                    {
	                        listenMode = RealTimeProtocol.RtpSessionMode.RecvOnly;
							break;
	                    }
	                    if (attribute.Name.ToLower() == "sendrecv")
	                    {
	                        listenMode = RealTimeProtocol.RtpSessionMode.SendRecv;
		                    break;
	                    }
	                    if (attribute.Name.ToLower() == "inactive")
	                    {
	                        listenMode = RealTimeProtocol.RtpSessionMode.ReservePortOnly;
							break;
	                    }
					}
	            }
				return listenMode;
            }
            set
            {
                // Reads the current mode first so the existing direction attribute can be renamed
                // in place rather than a second one being added.
                RealTimeProtocol.RtpSessionMode sessionMode = SessionMode;
                if (value != sessionMode)
                {
                    string mediaOuterName = value.ToString().ToLower();
                    // ReservePortOnly has no attribute of its own and is written as "inactive";
                    // the other modes use their lower-case enum names.
                    if (value == RealTimeProtocol.RtpSessionMode.ReservePortOnly) 
						mediaOuterName = "inactive";

                    if (_Sdp.Media.Count > 0)
                    {
                        string mediaInnerName = sessionMode.ToString().ToLower();
                        if (sessionMode == RealTimeProtocol.RtpSessionMode.ReservePortOnly)
                            mediaInnerName = "inactive";
                        bool found = false;
                        foreach (Attribute attribute in _Sdp.Media[0].Attributes)
                        {
                            if (attribute.Name.ToLower() == mediaInnerName)
                            {
                                found = true;
								attribute.Name = mediaOuterName;
                                break;
                            }
                        }

                        if (!found)
                        {
							_Sdp.Media[0].Attributes.Add(mediaOuterName);
                        }
                    }
                    else
                    {
                        // This branch runs only when the media list is empty, so indexing Media[0]
                        // here throws.
                        _Sdp.Media[0].Attributes.Add(mediaOuterName);
                    }
                }
            }
        }      

		
        /// <summary>
        /// Generates UAS SDP answer
        /// </summary>
        public SessionDescription GenerateUASAnswerSdp(IPEndPoint owner_ip, int media_port)
        {
            return GenerateUASAnswerSdp(owner_ip, media_port, null);
        }

        /// <summary>
        /// Generates UAS SDP answer
        /// </summary>
        public SessionDescription GenerateUASAnswerSdp(IPEndPoint owner_ip, int media_port, string session_mode)
        {
            SupportedCodec[] supported_codecs = SupportedCodecs;

            if (supported_codecs.Length > 0)
            {
                // The answer carries only the top-priority codec that both sides support, plus
                // telephone-event.
                SessionDescription media_sdp = PreCreateSessionDescription(owner_ip, media_port);
                Media sdp_media = media_sdp.Media[0];
                // Codec order follows the offer's format order, filtered by our priorities.
                SetMedia(supported_codecs[0], sdp_media);

                // if session Mode is specified it should be getting via argument.
                // in this fucking case we will get some values from parameters
                if (string.IsNullOrEmpty(session_mode))
				{
					// If IP address was 0 then we should respond with "sendonly" for SDP offer
					if (owner_ip.Address.ToString() == "0.0.0.0")
						sdp_media.Attributes.Add("sendonly");
					else
						sdp_media.Attributes.Add(ClientSessionMode.ToString().ToLower());
				}
                else
                {
                    sdp_media.Attributes.Add(session_mode);
                }

                // Add rtp-events to supported formats
                sdp_media.MediaFormats.Add("101");
                sdp_media.Attributes.Add("rtpmap", "101 telephone-event/8000");

                return media_sdp;
            }
            // Returns null when the offer shares no codec with our list; callers must handle this.
            return null;
        }

        /// <summary>
        /// Obtains supported codecs by SDP Answer
        /// </summary>
        public override SupportedCodec[] SupportedCodecs 
        {
            get
            {
                List<SupportedCodec> supported_codecs = new List<SupportedCodec>();

                if (_Sdp.Media.Count > 0)
                {
                    Media media = _Sdp.Media[0];

                    // Order follows the offer's media formats. A format listed twice in the offer
                    // is added twice.
                    foreach (string format_media in media.MediaFormats) 
                    {
                        foreach (SupportedCodec format_codec in base.SupportedCodecs) 
                        {
                            if (format_media == ((int)format_codec).ToString()) {
                                supported_codecs.Add(format_codec);
                            }
                        }
                    }
                }
                return supported_codecs.ToArray();
            }
        }

        /// <summary>
        /// Ir RFC2833 supported?
        /// </summary>
        public bool IsRfc2833Supported
        {
            get
            {
                bool is_rfc2833_supported = false;

                if (_Sdp.Media.Count > 0)
                {
                    Media media = _Sdp.Media[0];

                    foreach (string format_media in media.MediaFormats) 
                    {
		        // Only the payload number 101 is checked, not the rtpmap, so a peer using a
		        // different number for telephone-event is not detected.
		        if (format_media == "101") 
		        {
		            is_rfc2833_supported = true;
		            break;
		        }
                    }
                }
		return is_rfc2833_supported;
            }
        }
        #endregion

        public UASSdpHandler(Ape ape, SessionDescription sdp) : base(ape)
        {
            _Sdp = sdp;
        }
    }
}
