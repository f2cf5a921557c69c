using System;
using System.Text.RegularExpressions;
using Independentsoft.Sip;

namespace ZentaTor.APE.Misc
{
	public static class SipUriConverter
	{
		/// <summary>
		/// Reduces a Contact-style value to its bare URI: the quoted display name and parameters
		/// are removed, and empty or "*" input becomes an empty string. Example: "\"Bob\"
		/// &lt;sip:b@h;x=1&gt;" gives "sip:b@h".
		/// </summary>
		public static string SIPContactToUri( this string sip_contact )
		{
			if( string.IsNullOrEmpty( sip_contact ) )
				return string.Empty;

			//Remove starting whitespaces
			string ret = sip_contact.TrimStart();
			if( ret.Length == 0 )
				return string.Empty;


			//Remove DisplayName part - first type
			if( ret[0] == '"' )
			{
				//Find the matching double quote
				bool escaped = false;
				int quoted_end = -1;
				// The last character is never examined, so a closing quote must be followed by
				// something; a value that is only a quoted name becomes empty.
				for( int i = 1; i < ret.Length - 1 && quoted_end < 0; i++ )
				{
					if( !escaped )
					{
						char c = ret[i];
						switch( c )
						{
							case '\"':
								// Keeps the first unescaped quote found; the loop ends here.
								quoted_end = i;
								break;
							case '\\':
								escaped = true;
								break;
						}
					}
					else
					{
						escaped = false;
					}
				}

				//Remove the displayName part
				if( quoted_end > 0 )
				{
					ret = ret.Substring( quoted_end + 1 );
				}
				else
				{
					ret = string.Empty;
				}
			}
			//Remove parameters - second type
			ret = ret.TrimStart(); //For the case of ' <sip:...>'
			if( ret.Length == 0 )
				return string.Empty;

			//If there are more than one SIP URIs...
			//"if it begins with "<" then the first <URI> happens to be the first clause up to and including the first '>'"
			//http://www.rfc-editor.org/rfc/rfc3261.txt page 37
			if( ret[0] == '<' )
			{ //the trailing ">" is cut
				// Captures up to the first ';', ',' or '>', so URI parameters inside the brackets
				// are dropped too.
				Regex parameter_filter = new Regex(@"<(?'uri'[^;,>]*)");
				Match parameter_filter_result = parameter_filter.Match( ret );
				if( parameter_filter_result.Success )
				{
					ret = parameter_filter_result.Result( @"${uri}" ).Trim();
				}
				else
				{
					ret = string.Empty;
				}
			}
			else
			{ //otherwise till the next ',' or ';'.
				Regex parameter_filter = new Regex( @"(?'uri'[^;,]*)" );
				Match parameter_filter_result = parameter_filter.Match( ret );
				if( parameter_filter_result.Success )
				{
					ret = parameter_filter_result.Result( @"${uri}" ).Trim();
				}
				else
				{
					ret = string.Empty;
				}
			}

			//Remove wildcards
			if( ret == "*" )
			{
				return string.Empty;
			}

			return ret;
		}

		public static string SIPContactToNumber( string sip_contact )
		{
			string uri = SIPContactToUri( sip_contact );

			// Accepts only "sip:" URIs with a user part; sips, tel or user-less URIs yield an
			// empty string.
			Regex uri_parts = new Regex( @"^<{0,1}(?<proto>sip){1}:{1}(?<user_name>[\w#\*\+\-\%]+[\w\.\+#-]*){1}@{1}(?<domain_name>\w+[\w\.-]*){1};?(?<rest>.*)?>{0,1}$" );
			Match uri_parts_matched = uri_parts.Match( uri );
			if( uri_parts_matched.Success )
			{
				return uri_parts_matched.Result( @"${user_name}" );
			}

			return string.Empty;
		}

		public static string NumberToSIPContact( string number, string domain )
		{
			// Throws on null number or domain. Only spaces are removed, not other whitespace.
			number = number.Replace( " ", "" );
			domain = domain.Replace( " ", "" );
			return string.Format( "sip:{0}@{1}", number, domain );
		}
	}
}
