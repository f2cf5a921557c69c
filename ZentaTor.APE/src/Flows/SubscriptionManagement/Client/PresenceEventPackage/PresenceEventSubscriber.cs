using System;

using Independentsoft.Sip;
using Independentsoft.Sip.Methods;

using ZentaTor.APE.Exception;
using ZentaTor.APE.Flows.Presence;

using ZentaTor.LogUtils;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Client.PresenceEventPackage {

	/// <summary>
	/// Client that subscribes to a remote extension's presence and keeps the latest PIDF state
	/// taken from NOTIFY bodies.
	/// </summary>
	public class PresenceEventSubscriber : Subscriber {

		/// <summary>
		/// Starts with a default state so readers get an object before the first NOTIFY arrives.
		/// </summary>
		private PresenceState  _presenceState = new PresenceState(true);

		public PresenceState PresenceState
		{
			get
			{
				return _presenceState;
			}
		}

		/// <summary>
		/// A NOTIFY with an empty body keeps the previous state; a body that fails to parse is
		/// logged and also keeps the previous state.
		/// </summary>
		protected override void OnNotify(Independentsoft.Sip.Request notify) {
			if (notify.ContentLength > 0) {
				try {
					try {
						// parse content structure
						_presenceState = new PresenceState(notify.Body);
					} catch (System.Exception e) {
						throw new ApeException(notify.ToString(), e);
					}
				} catch (ApeException x) {
					ApplicationLog<ApeLogCategories>.WriteEntry(x.ToString(), LogDetailLevel.Exceptional, ApeLogCategories.ProcessControl, 0, System.Diagnostics.EventLogEntryType.Error);
				}
			}
		}

		/// <summary>
		/// Takes the base requests and marks each one as a presence subscription that accepts PIDF
		/// bodies.
		/// </summary>
		protected override Subscribe[] GenerateSubscribeRequests() {
			Subscribe[] rqsts = base.GenerateSubscribeRequests();

			foreach (Subscribe rqst in rqsts) {
				///8. Body of the SUBSCRIBE request:
				///The event package define the content type of the event body for the
				///SUBSCRIBE request(s) sent by a subscriber.If the presence event
				///package is used, the requestor MUST indicate it supports the
				///"application/pidf+xml" event body.
				rqst.Accept = "application/pidf+xml";

				///10. Event Package Name
				///The package name is a token representing the higher-level package
				///that the package belongs to.Package names are case insensitive.New
				///event packages MUST register a package name with IANA following
				///the procedures defined in Section 10.
				rqst.Event = "presence";
			}
			return rqsts;
		}

		#region ISubscriber implementation

		public override void AcceptVisitor(ISubscriberVisitor subscriber_visitor) {
			subscriber_visitor.Visit(this);
		}

		#endregion

		/// <summary>
		/// Text depends on subscription state; any other state gives an empty string.
		/// </summary>
		public override string ToString() {
			string str = string.Empty;

			switch (State) {

			case SubscriberState.Unsubscribed:
				str = "Unsubscribed. " + LastError;
				break;

			case SubscriberState.Subscribed:
				if (PresenceState != null) {
					str = PresenceState.TupleStatus + "; " + PresenceState.PersonActivity + "; " + PresenceState.PersonNote;
				}
				break;

			case SubscriberState.TrySubscribing:
				str = "Attempting to subscribe. Last error: " + LastError;
				break;
			}

			return str;
		}

		public PresenceEventSubscriber(Ape ape, String remote_extension) : base(ape, remote_extension) {
		}
	}

}
