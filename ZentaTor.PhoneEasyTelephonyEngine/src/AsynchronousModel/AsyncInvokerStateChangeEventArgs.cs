/*
 * Carries an asynchronous invoker's previous and new AsyncInvocationState to state-change event
 * handlers; both values are fixed by the constructor and only readable afterwards.
 */
using System;
using System.Web;
using System.Xml.Serialization;

namespace ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel
{
    #region STATE CHANGE EVENT ARGUMENTS (of AsyncActionExecutor<,>)
    public class AsyncInvokerStateChangeEventArgs : EventArgs
    {
        AsyncInvocationState _oldState;
        AsyncInvocationState _newState;

        public  AsyncInvocationState OldState 
        {
            get { return _oldState; }
        }
        public  AsyncInvocationState NewState
        {
            get { return _newState; }
		
        }

        /// <summary>
        /// The argument order is the old state, then the new state.
        /// </summary>
        public AsyncInvokerStateChangeEventArgs(AsyncInvocationState old_state, AsyncInvocationState new_state)
        {
            _oldState = old_state;
            _newState = new_state;
        }
    }
    #endregion

 }
