namespace ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel
{
	/// <summary>Determines the result of invocation.</summary>
	public enum AsyncInvokerTerminationStatus
	{
		/// <summary>Denotes invocation is not finished.</summary>
		Unavailable,

		/// <summary>Denotes the invocation has terminated successfully.</summary>
		Success,

		/// <summary>Denotes the invocation has timed out.</summary>
		Timeout,

		/// <summary>Denotes that the invocation has failed for unspecified reason.</summary>
		Failure
	}
}
