using System.Collections.Generic;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Client
{
    /// <summary>
    /// The dialog of an outgoing subscription. A forked SUBSCRIBE may be answered by several
    /// notifiers, each with its own remote tag and Contact; the dialog keeps them in the order
    /// they became known. It stays early itself, so it selects every message with its Call-ID
    /// and its own tag, whichever notifier sent it.
    /// </summary>
    public class SubscriberSipDialog : SipDialog
    {
        private readonly List<KeyValuePair<string, string>> _RemoteTags = new List<KeyValuePair<string, string>>();

        public KeyValuePair<string, string>[] RemoteTags
        {
            get
            {
                lock (_RemoteTags)
                    return _RemoteTags.ToArray();
            }
        }

        /// <summary>
        /// Adds the remote tag, or updates the Contact URI kept for it.
        /// </summary>
        public void SetRemoteTag(string tag, string contactUri)
        {
            lock (_RemoteTags)
            {
                int index = _RemoteTags.FindIndex(t => t.Key == tag);
                KeyValuePair<string, string> remote_tag = new KeyValuePair<string, string>(tag, contactUri);
                if (index >= 0)
                    _RemoteTags[index] = remote_tag;
                else
                    _RemoteTags.Add(remote_tag);
            }
        }

        public void RemoveRemoteTag(string tag)
        {
            lock (_RemoteTags)
                _RemoteTags.RemoveAll(t => t.Key == tag);
        }
    }
}
