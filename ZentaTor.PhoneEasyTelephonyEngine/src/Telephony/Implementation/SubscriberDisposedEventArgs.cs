/*
 * Event data sent when a subscriber is disposed, holding its URI, its subscription type and the
 * IsLast flag supplied by the sender.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    public class SubscriberDisposedEventArgs : EventArgs
    {
        private bool _isLast;
        private string _uri;
        private SubscriptionType _type;

        public bool IsLast
        {
            get { return _isLast; }
        }

        public string Uri
        {
            get { return _uri; }
        }

        public SubscriptionType SubscriptionType
        {
            get { return _type; }
        }

        public SubscriberDisposedEventArgs(string uri, SubscriptionType type, bool is_last)
        {
            // A null URI and an empty URI both throw, the empty one as ArgumentException; type and
            // is_last are stored without checks.
            if (uri == null)
            {
                throw new ArgumentNullException("uri == null!");
            }
            if (uri == String.Empty)
            {
                throw new ArgumentException("uri == null!");
            }
            _isLast = is_last;
            _uri = uri;
            _type = type;
        }
    }
}
