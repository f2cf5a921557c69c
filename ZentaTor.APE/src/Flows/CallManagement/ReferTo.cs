using System;

using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.CallManagement {

	/// <summary>
	/// Parses a Refer-To value into the transfer target and an optional Replaces part that
	/// identifies a dialog for consult transfer.
	/// </summary>
	public class ReferTo {

		private bool _Valid = false;
		private string _RemoteLineId;
		private Replaces _Replaces;
		private string _Uri;

		public bool SuitableForBlindTransfer {
			get {
				return this._Valid;
			}
		}

		/// <summary>
		/// Consult transfer also needs a Replaces part that parsed as valid.
		/// </summary>
		public bool SuitableForConsultTransfer {
			get {
				return this._Valid && _Replaces != null && _Replaces.Valid;
			}
		}

		public Replaces Replaces {
			get {
				return this._Replaces;
			}
		}

		public string RemoteLineId {
			get {
				return this._RemoteLineId;
			}
		}

		public string Uri {
			get {
				return _Uri;
			}
		}

		// Anything following the "?" is header information for INVITE and MUST be
		// escaped using % HEX HEX where HEX is a hexadecimal digit.
		// The Replaces header field, defined below, is one example of a header.
		public ReferTo(string refer_to) {

			if (!string.IsNullOrEmpty(refer_to)) {
				// ex.: Refer-To: <sip:bob@192.0.2.4;is-focus?Replaces=12345%40192.0.2.1%3Bto-tag%3D12345%3Bfrom-tag%3D5FFE-3994>

				string[] seembers = refer_to.Split(new string[] { "?Replaces=" }, StringSplitOptions.RemoveEmptyEntries); // 1st split
				// Only the exact spellings "?Replaces=" and "?REPLACES=" are recognised; other
				// casings leave the whole value as the target.
				if (seembers.Length < 2) {
					seembers = refer_to.Split(new string[] { "?REPLACES=" }, StringSplitOptions.RemoveEmptyEntries); // 1st split
				}
				_RemoteLineId = SipUriConverter.SIPContactToNumber(seembers[0]);
				// Valid only when a line id can be taken from the target part.
				_Valid = !string.IsNullOrEmpty(_RemoteLineId);
				if (_Valid) {
					_Uri = seembers[0].Split(';')[0];
				}
				if (seembers.Length >= 2) {
					_Replaces = new Replaces(seembers[1]);
				}
			}
		}
	}

}
