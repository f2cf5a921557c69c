namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// Header names used as keys of a message's header collection.
    /// </summary>
    public static class SipHeaderField
    {
        public const string Contact = "Contact";
        public const string Expires = "Expires";
        public const string SubscriptionState = "Subscription-State";
        public const string UserAgent = "User-Agent";
    }
}
