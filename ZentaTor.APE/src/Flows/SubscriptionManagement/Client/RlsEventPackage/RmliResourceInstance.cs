/*
 * Read-only value type carrying an id, a cid and a state, each set once through the constructor.
 */
namespace ZentaTor.APE.Flows.SubscriptionManagement.Client.RlsEventPackage {

	public struct RmliResourceInstance {
		private string _Id;
		private string _Cid;
		private RmliResourceInstanceState _State;

		public string Id {
			get {
				return this._Id;
			}
		}

		public string Cid {
			get {
				// A null cid, whether passed in or left by a default struct, reads as an empty
				// string; Id has no such mapping.
				if (this._Cid != null) {
					return _Cid;
				} else {
					return string.Empty;
				}
			}
		}

		public RmliResourceInstanceState State {
			get {
				return this._State;
			}
		}

		public RmliResourceInstance(string AId, string ACid, RmliResourceInstanceState AState) {
			this._Id = AId;
			this._Cid = ACid;
			this._State = AState;
		}

	}

}
