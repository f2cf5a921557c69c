using System.Net;
using Independentsoft.Sip.Sdp;
using Independentsoft.Sip;

namespace ZentaTor.APE.Misc
{
	/// <summary>
	/// Handles the SDP negotiation when in the call originator role.
	/// </summary>
	public class UACSdpHandler : SdpHandlerBase
	{
		public SessionDescription GenerateUACOfferSdp( IPEndPoint owner_ip, int media_port )
		{
			return GenerateUACOfferSdp( owner_ip, media_port, null );
		}

		public SessionDescription GenerateUACOfferSdp( IPEndPoint owner_ip, int media_port, string session_mode )
		{
			//Session description construct
			SupportedCodec[] codecs = SupportedCodecs;

			// The base is expected to create exactly one media entry; Media[0] would throw
			// otherwise.
			SessionDescription sdp = PreCreateSessionDescription( owner_ip, media_port );

			Media m = sdp.Media[0];

			foreach( SupportedCodec c in codecs )
			{
				SetMedia( c, m );
			}

			// telephone-event
			m.MediaFormats.Add( "101" );
			m.Attributes.Add( "rtpmap", "101 telephone-event/8000" );

			// mode
			if( string.IsNullOrEmpty( session_mode ) )
			{
				if( owner_ip.Address.ToString() == "0.0.0.0" )
					m.Attributes.Add( "sendonly" );
				else
					m.Attributes.Add( "sendrecv" );
			}
			else
			{
				m.Attributes.Add( session_mode );
			}

			return sdp;
		}

		public UACSdpHandler( Ape ape ) : base( ape )
		{
		}
	}
}
