/*
 * Parses a SIP Replaces header value into its call ID, to-tag and from-tag. The constructor first
 * percent-decodes a fixed set of escapes and drops angle brackets. It then matches the result
 * against ReplacesParser: on success the three fields are filled, otherwise Valid stays false and
 * the raw and decoded values are logged. Parameters after the from-tag are matched but dropped,
 * and InviteFormatHeader rebuilds the header from the three parts.
 */
using System;
using System.Text.RegularExpressions;
using ZentaTor.LogUtils;
using ZentaTor.APE.Flows;

namespace ZentaTor.APE.Flows.CallManagement
{
	/// <summary>
	/// Class representing and parsing "Replaces" headers.
	/// </summary>
	public class Replaces
	{
		/// <summary>
		/// The regex used for parsing.
		/// </summary>
		public static Regex ReplacesParser = new Regex( @"^(?<CallID>[\w-\.!%\*_\+`'~\(\)<>\\:\""/\[\]\?\{\}@]+){1};to-tag={1}(?<ToTag>[\w-\.!%\*_\+`'~]+){1};from-tag={1}(?<FromTag>[\w-\.!%\*_\+`'~]+){1}([&;](?<Rest>[\w-\.!%\*_\+`'~\(\)<>\\:\""/\[\]\?\{\}@#=]+))*$" );
		/**
         * Regex1:
         * ^
         * (?<CallID>     [\w-\.!%\*_\+`'~\(\)<>\\:\"/\[\]\?\{\}@]+){1}   # 1 or more char. callID
         * ;to-tag=
         * (?<ToTag>      [\w-\.!%\*_\+`'~]+){1}                          # 1 or more char. to-tag
         * ;from-tag=
         * (?<FromTag>    [\w-\.!%\*_\+`'~]+){1}                          # 1 or more char. from-tag
         * ([&;]
         * (?<Rest>       [\w-\.!%\*_\+`'~\(\)<>\\:\"/\[\]\?\{\}@#=]+) )* # 0 or more (other header (ignored by regex))
         * $       		
         * */
		private bool _Valid;
		private string _Replaces;

		private string _CallId;
		private string _FromTag;
		private string _ToTag;

		/// <summary>
		/// Decodes %25 first, so a doubly escaped sequence such as %252d becomes %2d and then -.
		/// Only the listed escapes are handled, in lower and upper case, and every &lt; and &gt; is
		/// removed.
		/// </summary>
		private string _UnEscapseString( string s )
		{
			if( string.IsNullOrEmpty( s ) )
				return s;

			string res = s.Replace( "%25", "%" );
			res = res.Replace( "%2d", "-" );
			res = res.Replace( "%2b", "+" );
			res = res.Replace( "%40", "@" );
			res = res.Replace( "%3b", ";" );
			res = res.Replace( "%3a", ":" );
			res = res.Replace( "%2c", "," );
			res = res.Replace( "%2e", "." );
			res = res.Replace( "%20", " " );
			res = res.Replace( "%2a", "*" );
			res = res.Replace( "%2f", "/" );
			res = res.Replace( "%5c", "\\" );
			res = res.Replace( "%3f", "?" );
			res = res.Replace( "%21", "!" );
			res = res.Replace( "%3d", "=" );

			res = res.Replace( "%2D", "-" );
			res = res.Replace( "%2B", "+" );
			res = res.Replace( "%40", "@" );
			res = res.Replace( "%3B", ";" );
			res = res.Replace( "%3A", ":" );
			res = res.Replace( "%2C", "," );
			res = res.Replace( "%2E", "." );
			res = res.Replace( "%20", " " );
			res = res.Replace( "%2A", "*" );
			res = res.Replace( "%2F", "/" );
			res = res.Replace( "%5C", "\\" );
			res = res.Replace( "%3F", "?" );
			res = res.Replace( "%3D", "=" );

			res = res.Replace( "<", "" );
			res = res.Replace( ">", "" );
			return res;
		}

		/// <summary>
		/// true = as expected
		/// </summary>
		public bool Valid
		{
			get { return _Valid; }
		}

		/// <summary>
		/// The original header provided.
		/// </summary>
		public string OriginalHeader
		{
			get { return _Replaces; }
		}

		/// <summary>
		/// For "Invite" header.
		/// </summary>
		public string InviteFormatHeader
		{
			// Puts to-tag before from-tag and omits any extra parameters; when parsing failed the
			// fields are null, which concatenates as empty, giving ;to-tag=;from-tag=.
			get { return _CallId + ";to-tag=" + _ToTag + ";from-tag=" + _FromTag; }
		}

		public string CallId
		{
			get { return _CallId; }
		}

		public string FromTag
		{
			get { return _FromTag; }
		}

		public string ToTag
		{
			get { return _ToTag; }
		}

		public Replaces( string replaces_header )
		{
			if( string.IsNullOrEmpty( replaces_header ) )
			{
				_Valid = false;
			}
			else
			{
				// Example: abc%40host;to-tag=1;from-tag=2 decodes to abc@host;to-tag=1;from-tag=2,
				// giving CallId abc@host, ToTag 1 and FromTag 2.
				Match parser_result = ReplacesParser.Match( _UnEscapseString( replaces_header ) );
				_Valid = parser_result.Success;
				if( _Valid )
				{
					_CallId = parser_result.Result( @"${CallID}" );
					_FromTag = parser_result.Result( @"${FromTag}" );
					_ToTag = parser_result.Result( @"${ToTag}" );
				}
				else
				{
					ApplicationLog<ApeLogCategories>.WriteEntry( "The replaces header was not parsed." +
						"\nRaw value: " + replaces_header + "\nProcessed value: " + _UnEscapseString( replaces_header ),
						LogDetailLevel.Extended, ApeLogCategories.Flows, 56 );
				}
			}
			// Keeps the undecoded input, and stores it even when parsing fails or the input is
			// null or empty.
			_Replaces = replaces_header;
		}
	}
}
