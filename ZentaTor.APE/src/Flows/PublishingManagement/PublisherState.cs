namespace ZentaTor.APE.Flows.PublishingManagement
{
    /// <summary>
    /// Publisher state.
    /// </summary>
    public enum PublisherState
    {
        /// <summary>
        /// Initial is the default value (0) of an unassigned PublisherState.
        /// </summary>
        Initial,
        Published,
        NotSupported,
		Error
	}
}
