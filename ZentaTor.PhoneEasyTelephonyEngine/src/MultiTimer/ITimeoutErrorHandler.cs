using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.MultiTimer
{
	/// <summary>
	/// Interface describing a handler for errors thrown during Timeouts.
	/// </summary>
	public interface ITimeoutErrorHandler
	{
		/// <summary>
		/// Called by MultiTimer whenever an object throws an exception.
		/// </summary>
		/// <param name="error">The exception that was thrown.</param>
		void OnError(Exception error);
	}
}
