namespace ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel
{
	/// <summary>
	/// Describes possible states of an AsyncInvoker.
	/// </summary>
	public enum AsyncInvocationState
	{
		/// <summary>Denotes initial state.</summary>
		Initial,

		/// <summary>Denotes executing state..</summary>
		Executing,

		/// <summary>Denotes the termination state.</summary>
		Terminated
	}
}
