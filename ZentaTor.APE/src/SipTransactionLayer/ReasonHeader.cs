using System.Text;

using Independentsoft.Sip;

namespace ZentaTor.APE.SipTransactionLayer {
	/// <summary>
	/// Immutable Reason header value. A reason number of zero or less produces no header at all.
	/// </summary>
	public class ReasonHeader {
		public readonly int ReasonNumber;
		public readonly bool ReasonNumberIsQ850;
		public readonly string ReasonText;

		/// <summary>
		/// Removes line breaks so the value cannot span header lines. Backslashes are escaped
		/// before quotes so the quote escapes are not doubled.
		/// </summary>
		private string _quotedString(string source) {
			source = source.Replace("\r", "").Replace("\n", "");
			source = source.Replace("\\", @"\\");
			source = source.Replace("\"", "\\\"");
			return "\"" + source + "\"";
		}

		private string _constructHeader()
		{
			StringBuilder sb = new StringBuilder();
			// Example: 16, Q.850, "Normal" gives: Q.850; cause=16; text="Normal".
			if (ReasonNumber > 0) {
				sb.Append(ReasonNumberIsQ850 ? "Q.850; cause=" : "SIP; cause=");
				sb.Append(ReasonNumber);
				sb.Append("; text=");
				sb.Append(_quotedString(ReasonText));
			}
			return sb.ToString();
		}

		public void InsertIntoRequest(Request request)
		{
			string h = _constructHeader();
			// A null message or an empty header leaves the message unchanged; an existing Reason
			// header is overwritten.
			if (null != request && !string.IsNullOrEmpty(h)) {
				request.Header.Set("Reason", h);
			}
		}

		public void InsertIntoResponse(Response response) {
			string h = _constructHeader();
			if (null != response && !string.IsNullOrEmpty(h)) {
				response.Header.Set("Reason", h);
			}
		}

		/// Creates sack with fixed values. Do not call parser here.
		/// 
		/// <param name="reason_number">Reason code value. 0 means no reason header</param>
		/// <param name="reason_number_is_Q850">If true, reason number is Q850. If false, reason number is SIP.</param>
		/// <param name="reason_text">Reason text, will be escaped within quote signs.</param>

		public ReasonHeader(int reason_number, bool reason_number_is_Q850, string reason_text) {
			ReasonNumber = reason_number;
			ReasonNumberIsQ850 = reason_number_is_Q850;
			ReasonText = reason_text;
    	}
	}
}
