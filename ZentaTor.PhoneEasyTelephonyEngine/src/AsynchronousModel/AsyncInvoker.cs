/*
 * Runs one asynchronous operation of an IAsyncInvokable under a timeout, moving through the states
 * Initial, Executing and Terminated. Invoke subscribes to the invokable's InvocationTerminated
 * event, schedules this object on the MultiTimer singleton and then starts the operation.
 * Whichever comes first, the completion event or the MultiTimer's Timeout callback, makes the move
 * to Terminated under _critSection, and the other path then does nothing. The path that terminates
 * records Success, Failure or Timeout, detaches the handler and raises StateChange outside the
 * lock. An exception while starting also ends in Terminated with Failure.
 */
using System;
using System.Threading;
using ZentaTor.LogUtils;
using ZentaTor.PhoneEasyTelephonyEngine.MultiTimer;
using ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation;

namespace ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel
{
    // <summary>
    // Implements the invocation mechanism for an object implementing <see cref="IAsyncInvokable"/>.
    // </summary>
    // <remarks>
    // Internal objects must use AsyncInvoker to invoke asynchronous tasks described in a type satisfying IAsyncInvokable. 
    // </remarks>
    public class AsyncInvoker : ITimeoutable
    {
        /// <summary>
        /// The state only moves forward, and Invoke throws Bug unless it is Initial, so an instance
        /// runs at most one invocation.
        /// </summary>
        private AsyncInvocationState _state = AsyncInvocationState.Initial;
        /// <summary>
        /// Guards every state transition so that the completion handler, the timer callback and
        /// Invoke's failure path cannot each terminate the invocation.
        /// </summary>
        private object _critSection = new object();
        /// <summary>
        /// Stays Unavailable until the first termination. It is then set to Success, Failure or
        /// Timeout by the path that terminated.
        /// </summary>
        private AsyncInvokerTerminationStatus _terminationStatus = AsyncInvokerTerminationStatus.Unavailable;

        private IAsyncInvokable _invokable = null;
        /// <summary>
        /// Counter handed to the MultiTimer by Invoke; ScheduleObject resets it before use.
        /// </summary>
        private TimerCounter _timeout;
        //--------------------------------------------------------------

        public event EventHandler<AsyncInvokerStateChangeEventArgs> StateChange;
        //--------------------------------------------------------------

        private void _fireStateChange(AsyncInvokerStateChangeEventArgs args)
        {
            // Handler exceptions are logged and swallowed, so a faulty subscriber cannot break the
            // paths that call this, which include the MultiTimer thread.
            try
            {
                if (StateChange != null)
                {
                    StateChange(this, args);
                }
            }
            catch (Exception e)
            {
                ApplicationLog<PeteLogCategories>.WriteEntry(e.ToString(), LogDetailLevel.Medium, PeteLogCategories.Threading);
            }
        }
        //--------------------------------------------------------------

        private void _handleInvocableTerminated(object sender, AsyncInvocationResultEventArgs e)
        {
            bool already_terminated = false;

            // Taken before the lock and reported as the old state in the StateChange event.
            AsyncInvocationState state_snapshot = _state;
            lock (_critSection)
            {
                // Only an Executing invoker completes here. If Timeout or Invoke's failure path
                // already set Terminated, this late completion is ignored.
                if (_state == AsyncInvocationState.Executing)
                {
                    _state = AsyncInvocationState.Terminated;
                }
                else
                {
                    already_terminated = true;
                }
            }

            if (!already_terminated)
            {
                // Removing the timer entry prevents a later Timeout call. A timeout that already
                // fired was removed by the MultiTimer, because IsOneShot is true.
                MultiTimer.MultiTimer.Instance.UnScheduleObject(this);

                // Unsubscribe
                _invokable.InvocationTerminated -= _handleInvocableTerminated;

                // Invocation termination status
                if (e.IsFailure)
                {
                    _terminationStatus = AsyncInvokerTerminationStatus.Failure;
                }
                else
                {
                    _terminationStatus = AsyncInvokerTerminationStatus.Success;
                }

                _fireStateChange(new AsyncInvokerStateChangeEventArgs(state_snapshot, AsyncInvocationState.Terminated));
            }
        }
        //--------------------------------------------------------------

        bool ITimeoutable.IsOneShot
        {
            // One-shot, so the MultiTimer drops this entry after its first expiry and Timeout runs
            // at most once per scheduling.
            get { return true; }
        }

        /// <summary>
        /// Called on the MultiTimer thread after the timer's lock is released. The state test under
        /// _critSection decides whether the timeout or the completion handler wins.
        /// </summary>
        void ITimeoutable.Timeout(object state)
        {
            bool was_timed_out = false;
            lock (_critSection)
            {
                // Move to Terminated state
                if (_state != AsyncInvocationState.Terminated)
                {
                    if (_state == AsyncInvocationState.Initial)
                    {
                        // Scheduling only happens inside Invoke, after the state is Executing, so
                        // a timeout in the Initial state means that order was broken.
                        throw new Bug("AsyncInvoker.Timeout[name: " + _invokable.Name + "]: dispatched on Initial state - this is a bug!!! Fix it immediately.");
                    }
                    was_timed_out = true;

                    _state = AsyncInvocationState.Terminated;
                    // Invocation termination status
                    _terminationStatus = AsyncInvokerTerminationStatus.Timeout;

                    // Unsubscribe
                    _invokable.InvocationTerminated -= _handleInvocableTerminated;
                }
            }
            if (was_timed_out)
            {
                // Raised after leaving the lock, so subscribers can call back into this object
                // without _critSection being held.
                _fireStateChange(new AsyncInvokerStateChangeEventArgs(AsyncInvocationState.Executing, AsyncInvocationState.Terminated));
            }
        }

        object ITimeoutable.State
        {   
            // No per-object data is needed; the MultiTimer passes this null back into Timeout.
            get { return null; }
        }
        //--------------------------------------------------------------

        public void Invoke()
        {
            AsyncInvocationState state_snapshot;
            // Test and set happen under the lock, so two concurrent Invoke calls cannot both pass;
            // the second one throws Bug.
            lock (_critSection)
            {
                if (_state != AsyncInvocationState.Initial)
                {
                    throw new Bug("AsyncInvoker.Invoke[name: " + _invokable.Name + "]: a call to Invoke is allowed only when the object is in the Initial state. The call was dispatched while the object was in the "
                                   + _state + " state. This is a bug!");
                }
                _state = AsyncInvocationState.Executing;
            }
            // Subscribers see Executing before the operation starts, so a fast completion still
            // follows it as Executing to Terminated.
            _fireStateChange(new AsyncInvokerStateChangeEventArgs(AsyncInvocationState.Initial, AsyncInvocationState.Executing));

            // no need to lock the following code as _state is set to Executing, 
            // and Timeout is a non-public method that will not be queued on the MultiTimer thread
            // until after we call the Invoke method of the IAsyncInvokable
            try
            {
                // Subscribing before _invokable.Invoke means a completion raised from inside that
                // call still reaches the handler.
                _invokable.InvocationTerminated += _handleInvocableTerminated;

                // schedule timeout mechanism
                MultiTimer.MultiTimer.Instance.ScheduleObject(this, _timeout);

                // Start the async invocation
                _invokable.Invoke();
            }
            catch (Exception e)
            {
                // Unsubscribe
                _invokable.InvocationTerminated -= _handleInvocableTerminated;

                // An exception from subscribing, scheduling or starting the invokable ends the
                // invocation as Failure instead of propagating to the caller.
                ApplicationLog<PeteLogCategories>.WriteEntry(e.ToString(), LogDetailLevel.Medium, PeteLogCategories.Threading);
                _terminationStatus = AsyncInvokerTerminationStatus.Failure;
                lock (_critSection)
                {
                    // Re-read here because the completion handler or Timeout may already have
                    // moved the state on; the value read becomes the old state in the event.
                    state_snapshot = _state;
                    _state = AsyncInvocationState.Terminated;
                }
                _fireStateChange(new AsyncInvokerStateChangeEventArgs(state_snapshot, AsyncInvocationState.Terminated));
            }
        }
        //--------------------------------------------------------------

        // <summary>Returns the <see cref="AsyncInvokerTerminationStatus"/> of the last invoke session.</summary>
        // <remarks>If the invoker is currently in the <see cref="AsyncInvocationState.Executing"/> state the return value of this property is 
        // <see cref="AsyncInvokerTerminationStatus.Unavailable"/>.</remarks>
        public AsyncInvokerTerminationStatus TerminationStatus
        {
            get { return _terminationStatus; }
        }
        //--------------------------------------------------------------
        // <summary>Returns the <see cref="AsyncInvocationState"/> of the invoker.</summary>
        public AsyncInvocationState State
        {
            get { return _state; }
        }
        //--------------------------------------------------------------
        // <summary>Returns the <see cref="IAsyncInvokable"/> encapsulated in the invoker.</summary>
        public IAsyncInvokable Invokable
        {
            get { return _invokable; }
        }
        //--------------------------------------------------------------

        public AsyncInvoker(IAsyncInvokable invokable)
            : this(invokable, Telephony.Implementation.PeteTimeouts.AsyncInvokerDefault) { }

        /// <summary>
        /// Both arguments are validated before anything is stored, so a constructed invoker always
        /// has an invokable and a positive timeout.
        /// </summary>
        public AsyncInvoker(IAsyncInvokable invokable, TimeSpan timeout)
        {
            if (invokable == null)
            {
                throw new ArgumentNullException("invokable == null!");
            }
            // Rejects zero and negative spans. TimeSpan.Zero gives 0 ms and a span of -5 s gives
            // -5000 ms, and both are at or below double.Epsilon.
            if (timeout.TotalMilliseconds <= double.Epsilon)
            {
                throw new ArgumentException("[invokable name: " + invokable.Name + "]: timeout == " + timeout.TotalMilliseconds + " ms");
            }
            _invokable = invokable;
            _timeout = new TimerCounter(timeout);
        }
    }
}
