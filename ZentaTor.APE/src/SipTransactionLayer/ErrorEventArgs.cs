using System;

namespace ZentaTor.APE.SipTransactionLayer
{
	/// <summary>
	/// Argument to the ErrorEvent.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		/// <summary>
		/// True if the error is a terminal error to the SIP stack instance's operation.
		/// </summary>
		public readonly bool TerminalError;

		/// <summary>
		/// The exception object describing the error occured.
		/// </summary>
		public readonly System.Exception Exception;

		/// <summary>
		/// A user friendly message describing the error.
		/// </summary>
		public readonly string UserFriendlyMessage;

		/// <summary>
		/// Creates this class' instance.
		/// </summary>
		public ErrorEventArgs( bool terminalError, System.Exception exception, string userFriendlyMessage )
		{
			// Fields are readonly, so the values set here are the only ones an instance ever
			// carries; handlers can read them from any thread without copying.
			this.TerminalError = terminalError;
			this.Exception = exception;
			this.UserFriendlyMessage = userFriendlyMessage;
		}
	}
}
