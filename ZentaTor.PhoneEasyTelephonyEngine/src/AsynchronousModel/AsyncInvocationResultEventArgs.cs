/*
 * Carries the outcome of one asynchronous invocation, where true means it failed; AsyncInvoker
 * reads IsFailure to choose a Failure or Success termination status.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel
{
    public class AsyncInvocationResultEventArgs : EventArgs
    {
        private bool _isFailure = false;
        //--------------------------------------------------------------

        public bool IsFailure 
        {
            get { return _isFailure; }
        }

        public AsyncInvocationResultEventArgs(bool is_failure)
        {
            _isFailure = is_failure;
        }
    }
}
