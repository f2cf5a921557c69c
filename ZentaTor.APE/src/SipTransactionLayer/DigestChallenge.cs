using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZentaTor.APE.SipTransactionLayer
{
	/// <summary>
	/// One Digest challenge from a WWW-Authenticate or Proxy-Authenticate header (RFC 2617 with
	/// MD5, qop auth or none), and the credentials that answer it.
	/// </summary>
	internal sealed class DigestChallenge
	{
		public string Realm = string.Empty;
		public string Nonce = string.Empty;
		public string Opaque;
		public string Algorithm;
		/// <summary>The qop chosen from the offered list: "auth", or null when none was offered.</summary>
		public string Qop;
		public bool Stale;
		/// <summary>False for other schemes, other algorithms, or a qop list without auth.</summary>
		public bool IsSupported;

		/// <summary>
		/// Parses a challenge such as: Digest realm="x", nonce="y", qop="auth",
		/// algorithm=MD5, opaque="z", stale=FALSE. Returns null for a scheme other than Digest.
		/// </summary>
		public static DigestChallenge Parse(string header)
		{
			if (header == null)
			{
				return null;
			}
			string text = header.Trim();
			// Six is the length of "Digest". It must either end the text or be followed by
			// whitespace, so "DigestX" counts as another scheme.
			if (!text.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)
				|| (text.Length > 6 && !char.IsWhiteSpace(text[6])))
			{
				return null;
			}

			DigestChallenge challenge = new DigestChallenge();
			Dictionary<string, string> parameters = _ParseParameters(text.Substring(6));
			string value;
			if (parameters.TryGetValue("realm", out value))
			{
				challenge.Realm = value;
			}
			if (parameters.TryGetValue("nonce", out value))
			{
				challenge.Nonce = value;
			}
			if (parameters.TryGetValue("opaque", out value))
			{
				challenge.Opaque = value;
			}
			if (parameters.TryGetValue("stale", out value))
			{
				challenge.Stale = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
			}
			// A challenge without an algorithm counts as MD5. Algorithm then stays null, and MD5
			// is written in the answer.
			challenge.IsSupported = true;
			if (parameters.TryGetValue("algorithm", out value) && value.Length > 0)
			{
				challenge.Algorithm = value;
				challenge.IsSupported = string.Equals(value, "MD5", StringComparison.OrdinalIgnoreCase);
			}
			if (parameters.TryGetValue("qop", out value))
			{
				bool auth = false;
				// For qop="auth,auth-int", auth is chosen. A list without auth, such as
				// "auth-int", marks the challenge unsupported.
				foreach (string option in value.Split(','))
				{
					auth |= string.Equals(option.Trim(), "auth", StringComparison.OrdinalIgnoreCase);
				}
				if (auth)
				{
					challenge.Qop = "auth";
				}
				else
				{
					challenge.IsSupported = false;
				}
			}
			return challenge;
		}

		/// <summary>
		/// The Authorization (or Proxy-Authorization) value for one request. uri is the
		/// Request-URI as sent.
		/// </summary>
		public string CreateAuthorization(string user, string password, string method, string uri, string cnonce)
		{
			// The nonce count never advances, so every answer claims to be the first use of the
			// nonce.
			const string nc = "00000001";
			string ha1 = _Md5Hex(user + ":" + Realm + ":" + password);
			string ha2 = _Md5Hex(method + ":" + uri);
			// With qop, the nc, cnonce and qop values enter the hash and must match the fields
			// written below. Without qop, the shorter form leaves them out.
			string response = Qop == null
				? _Md5Hex(ha1 + ":" + Nonce + ":" + ha2)
				: _Md5Hex(ha1 + ":" + Nonce + ":" + nc + ":" + cnonce + ":" + Qop + ":" + ha2);

			StringBuilder sb = new StringBuilder("Digest ");
			sb.Append("username=").Append(_Quote(user));
			sb.Append(", realm=").Append(_Quote(Realm));
			sb.Append(", nonce=").Append(_Quote(Nonce));
			sb.Append(", uri=").Append(_Quote(uri));
			sb.Append(", response=").Append(_Quote(response));
			sb.Append(", algorithm=").Append(string.IsNullOrEmpty(Algorithm) ? "MD5" : Algorithm);
			if (Qop != null)
			{
				sb.Append(", cnonce=").Append(_Quote(cnonce));
				sb.Append(", qop=").Append(Qop);
				sb.Append(", nc=").Append(nc);
			}
			if (Opaque != null)
			{
				sb.Append(", opaque=").Append(_Quote(Opaque));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Names match case-insensitively, and the first occurrence wins. A name without '=' gets
		/// an empty value, and a quoted value loses its backslash escapes.
		/// </summary>
		private static Dictionary<string, string> _ParseParameters(string text)
		{
			Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			int i = 0;
			while (i < text.Length)
			{
				while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == ','))
				{
					i++;
				}
				int nameStart = i;
				while (i < text.Length && text[i] != '=' && text[i] != ',')
				{
					i++;
				}
				string name = text.Substring(nameStart, i - nameStart).Trim();
				string value = string.Empty;
				if (i < text.Length && text[i] == '=')
				{
					i++;
					while (i < text.Length && char.IsWhiteSpace(text[i]))
					{
						i++;
					}
					if (i < text.Length && text[i] == '"')
					{
						StringBuilder sb = new StringBuilder();
						i++;
						while (i < text.Length && text[i] != '"')
						{
							if (text[i] == '\\' && i + 1 < text.Length)
							{
								i++;
							}
							sb.Append(text[i]);
							i++;
						}
						// Steps over the closing quote. On an unterminated quote this passes the
						// end, and the loop stops.
						i++;
						value = sb.ToString();
					}
					else
					{
						int valueStart = i;
						while (i < text.Length && text[i] != ',')
						{
							i++;
						}
						value = text.Substring(valueStart, i - valueStart).Trim();
					}
				}
				if (name.Length > 0 && !result.ContainsKey(name))
				{
					result.Add(name, value);
				}
			}
			return result;
		}

		private static string _Quote(string value)
		{
			// Null is written as an empty quoted string.
			return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private static string _Md5Hex(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
				StringBuilder sb = new StringBuilder(hash.Length * 2);
				foreach (byte b in hash)
				{
					sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
				}
				return sb.ToString();
			}
		}
	}
}
