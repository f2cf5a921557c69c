namespace ZentaTor.APE.Flows.SubscriptionManagement.Client
{
   /// <summary>
    /// SipEventSubscriber states.
    /// </summary>
    public enum SubscriberState
	{
		/// <summary>
		/// Subscribed is the default value (0) of an unassigned SubscriberState.
		/// </summary>
		Subscribed,
		Unsubscribed,
		TrySubscribing
    }
}
