/*
 * Turns an incoming SUBSCRIBE into a server-side subscription object. ConstructSubscription
 * validates the request, strips parameters from the Event header, parses the package name into
 * EventPackage and calls the constructor delegate registered for it in the static dictionary. Both
 * registered constructors refuse a request whose Contact address equals the local contact. An
 * invalid request, an unknown package and a throwing constructor all end in null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Independentsoft.Sip;

using ZentaTor.LogUtils;
using ZentaTor.APE.Exception;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Server {

	public class SubscriptionFactory {

		private delegate Subscription SubscriptionConstructor(Ape ape, Request subscribe);

		/// <summary>
		/// Registry from package to constructor, read by both ConstructSubscription and
		/// AllowEvents, so a new package needs only an entry in the static constructor.
		/// </summary>
		private static Dictionary<EventPackage, SubscriptionConstructor> _SubscriptionConstructor;
		private static string                                            _allowEvents = null;

		#region Private methods

		/// <summary>
		/// Throws ApeException when the Contact address matches the local contact's address;
		/// ConstructSubscription catches it and logs a warning. A request without a Contact skips
		/// the check.
		/// </summary>
		private static Subscription _ConstructDialogEventSubscription(Ape ape, Request subscribe) {
			// Do not allow dialog state control control self
			if (!string.IsNullOrEmpty(subscribe.Header[StandardHeader.Contact])) {
				Contact contact = new Contact(subscribe.Header[StandardHeader.Contact]);
				string whole_self = ape.TransactionLayer.CreateLocalContact().Address;
				if (contact.Address == whole_self) {
					throw new ApeException("Dialog Event Subscriptions to self are not allowed because of deskphone control.");
				}
			}
			return new ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage.DialogEventSubscription(ape, subscribe);
		}

		/// <summary>
		/// Same self-subscription check as the dialog case, then passes the Ape's current presence
		/// state to the new subscription.
		/// </summary>
		private static Subscription _ConstructPresenceEventSubscription(Ape ape, Request subscribe) {
			// Do not allow dialog state control control self
			if (!string.IsNullOrEmpty(subscribe.Header[StandardHeader.Contact])) {
				Contact contact = new Contact(subscribe.Header[StandardHeader.Contact]);
				string whole_self = ape.TransactionLayer.CreateLocalContact().Address;
				if (contact.Address == whole_self) {
					throw new ApeException("Dialog Event Subscriptions to self are not allowed because of deskphone control.");
				}
			}
			return new ZentaTor.APE.Flows.SubscriptionManagement.Server.PresenceEventPackage.PresenceEventSubscription(ape, subscribe, ape.CurrentPresenceState);
		}

		/// <summary>
		/// A request is valid only if it is a SUBSCRIBE whose Expires, when present, is an integer
		/// of zero or more; a non-numeric Expires fails and is logged.
		/// </summary>
		protected static bool ValidateSubscriptionRequest(Request subscribe) {
			bool result = true;

			// Method must be SUBSCRIBE
			if (subscribe.Method != SipMethod.Subscribe) {
				result = false;
			}

			int subscribe_expires_int;
			if (int.TryParse(subscribe.Header[StandardHeader.Expires], out subscribe_expires_int)) {
				if (subscribe_expires_int < 0) {
					result = false;
				}
			} else if (subscribe.Header[StandardHeader.Expires] != null) {
				ApplicationLog<ApeLogCategories>.WriteEntry("SUBSCRIBE request has malformed Expires header: " + subscribe, LogDetailLevel.Exceptional, ApeLogCategories.ProcessControl, 0, EventLogEntryType.Information);
				result = false;
			}
			return result;
		}

		#endregion

		#region Global

		static SubscriptionFactory() {
			_allowEvents = null;
			_SubscriptionConstructor = new Dictionary<EventPackage, SubscriptionConstructor>();
			_SubscriptionConstructor.Add(EventPackage.DIALOG, new SubscriptionConstructor(_ConstructDialogEventSubscription));
			_SubscriptionConstructor.Add(EventPackage.PRESENCE, new SubscriptionConstructor(_ConstructPresenceEventSubscription));
		}

		public static string AllowEvents {
			get {
				// Built on first read and cached: lower-cased keys joined by ", " in dictionary
				// enumeration order, e.g. DIALOG and PRESENCE give "dialog, presence". An empty
				// registry leaves it empty, so it is rebuilt on every read.
				if (string.IsNullOrEmpty(_allowEvents)) {
					_allowEvents = "";
					foreach (KeyValuePair<EventPackage, SubscriptionConstructor> kvp in _SubscriptionConstructor) {
						if (!string.IsNullOrEmpty(_allowEvents)) {
							_allowEvents += ", ";
						}
						_allowEvents += kvp.Key.ToString().ToLowerInvariant();
					}
				}
				return _allowEvents;
			}
		}

		public SubscriptionFactory() { }

		static public Subscription ConstructSubscription(Ape ape, Request subscribe) {

			Subscription subscription = null;

			// Any other exception during validation or header handling is swallowed by the empty
			// catch, so the caller sees only null.
			try {
				if (ValidateSubscriptionRequest(subscribe)) {
					string subscription_package = subscribe.Header[StandardHeader.Event];
					// Parameters after the first semicolon are dropped, so "presence;id=7" becomes
					// "presence". A semicolon at index 0 stays in place, and the parse below then
					// fails.
					int semicolon_index = subscription_package.IndexOf(';');
					if (semicolon_index > 0) {
						subscription_package = subscription_package.Substring(0, semicolon_index);
					}
					if (!string.IsNullOrEmpty(subscription_package)) {
						bool try_parse_result = true;
						EventPackage parsed_event_package = EventPackage.DIALOG;

						try {
							// Case-insensitive, so "Dialog" maps to DIALOG; a name that is not a
							// member throws ArgumentException and leaves the result null.
							parsed_event_package = (EventPackage)Enum.Parse(typeof(EventPackage), subscription_package, true); // support case-insensitive
						} catch (ArgumentException) {
							try_parse_result = false;
						}

						// A parsed value counts only if it has a registry entry; other enum values
						// fall through to null.
						if ((try_parse_result) && (_SubscriptionConstructor.ContainsKey(parsed_event_package))) {

							try {
								subscription = _SubscriptionConstructor[parsed_event_package](ape, subscribe);
							} catch (System.Exception e) {
								// A constructor exception, including the self-subscription
								// refusal, is logged as a warning with the request text and leaves
								// the result null.
								ApplicationLog<ApeLogCategories>.WriteEntry
								(
									"Subscription request not accepted, "
									+ e.GetType().FullName + ": " + e.Message
									+ "\n  Request: " + subscribe
									, LogDetailLevel.Exceptional, ApeLogCategories.Subscriptions, 0, EventLogEntryType.Warning
								);
							}
						}
					}
				}
			} catch (System.Exception) { }

			return subscription;
		}
		#endregion

	}

}
