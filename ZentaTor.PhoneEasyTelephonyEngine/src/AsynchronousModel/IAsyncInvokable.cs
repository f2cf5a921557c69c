using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel
{
	/// <summary>
	/// Basic Asynchronous supporter - used for the command pattern.
	/// </summary>
	public interface IAsyncInvokable
	{
		/// <summary>Invokes implementing object.</summary>
		void Invoke();
		
		/// <summary>Event which gets fired when the invocation has ended.</summary>
		event EventHandler<AsyncInvocationResultEventArgs> InvocationTerminated;

		/// <summary>Name of the implementing object - used in sequences.</summary>
		string Name
		{
			// Used in sequence log messages to identify the current step.
			get;
		}
	}
}
