using System;
using System.Diagnostics;

namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// Success is true only from the parameterless constructor. Every other constructor sets it
    /// false.
    /// </summary>
    public class MethodInvocationResult
    {
        public readonly System.Exception Exception; // .NET exception describing what happened, if an .NET exception was caught during process.
        public readonly bool Success; // For which this instance provides the means of return (along with a possible error message or exception).
        public readonly string Message; // A possible "soft" error message
        public readonly Enum Enum; // A possible Enum error information
        public readonly SipError SipError; // A possible SIP error

        /// <summary>
        /// Returns an instance describing a successfull completion.
        /// </summary>
        public MethodInvocationResult()
        {
            this.Success = true;
            this.Exception = null;
            this.Message = null;
        }

        /// <summary>
        /// Returns an instance describing that execution has completed with a SIP error
        /// </summary>
        /// <param name="error">The SIP error information</param>
        public MethodInvocationResult( SipError error )
        {
            this.Success = false;
            this.SipError = error;
            this.Exception = null;
            this.Message = null;
        }

        /// <summary>
        /// Returns an instance describing that execution has completed with a top-level exception.
        /// </summary>
        /// <param name="exception">The complete top-level exception information.</param>
        public MethodInvocationResult( System.Exception exception )
        {
            this.Exception = exception;
            this.Message = null;
            this.Success = false;
        }

        /// <summary>
        /// Returns an instance describing that execution has completed with an Enum status/error.
        /// </summary>
        /// <param name="enumeration">An enum error information.</param>
        public MethodInvocationResult( Enum enumeration )
        {
            Enum = enumeration;
            Exception = null;
            Message = null;
            Success = false;
        }

        /// <summary>
        /// Returns an instance describing that execution has completed with an error message.
        /// </summary>
        /// <param name="message">The complete error message.</param>
        public MethodInvocationResult( String message )
        {
            if ( String.IsNullOrEmpty( message ) )
            {
                StackTrace st = new StackTrace( false );
                String dbgString = "CallbackCapsuleCallbackResult.ctor( string ) assertion failed:\nThe passed in message is null or empty!\nCall Stack:\n" + st;
            }

            this.Message = message;
            this.Exception = null;
            this.Success = false;
        }

        /// <summary>
        /// Checked in priority order: success, exception, message, SIP error with a non-zero status
        /// code, then the enum. A result built from an exception reads "Unsuccess. Exception:"
        /// followed by the exception.
        /// </summary>
        public override string ToString()
        {
            String retValue = String.Empty;

            if ( Success )
            {
                retValue = "Success";
            }
            else if ( null != Exception )
            {
                retValue = "Unsuccess. Exception:\n" + Exception;
            }
            else if ( Message != null )
            {
                retValue = "Unsuccess. Message:\n" + Message;
            }
            else if ( 0 != this.SipError.StatusCode )
            {
                retValue = "Unsuccess. Sip error:\n" + this.SipError.Message;
            }
            else
            {
                retValue = "Unsuccess. Error code: " + this.Enum;
            }
            return retValue;
        }
        /// <summary>
        /// Lets a result be tested as a bool. A null result counts as failure.
        /// </summary>
        public static implicit operator bool( MethodInvocationResult result )
        {
            return result != null && result.Success;
        }
    }
}
