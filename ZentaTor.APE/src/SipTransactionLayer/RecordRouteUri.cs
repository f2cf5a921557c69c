/*
 * Immutable holder for one Record-Route entry: the lr flag, a URI and an exact URI, each set once
 * by the constructor and exposed read-only.
 */
namespace ZentaTor.APE.SipTransactionLayer {

	public class RecordRouteUri {

		private bool _HasLr;
		private string _Uri;
		private string _ExactUri;

		public bool HasLr {
			get { return _HasLr; }
		}

		public string Uri {
			get { return _Uri; }
		}

		public string ExactUri {
			get { return _ExactUri; }
		}

		public RecordRouteUri(bool has_lr, string uri, string exact_uri) {
			_Uri = uri;
			_HasLr = has_lr;
			_ExactUri = exact_uri;
		}

	}

}
