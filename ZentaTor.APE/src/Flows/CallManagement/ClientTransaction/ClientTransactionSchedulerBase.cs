/*
 * Runs one outgoing transaction for a call through the SIP sender queue, holding it back while
 * server transactions are pending and retrying after 491 Request Pending. BeginTask queues a
 * capsule. On its thread, the main callback waits for a time window and for the server-transaction
 * count to reach zero, claims the in-progress flag, runs TransactionLogic, then raises Finished
 * and sets TaskCompleted. The error callback clears the flag; on 491 it requeues the capsule with
 * randomized windows, and on other errors it raises Cancelled. Incoming server transactions call
 * PermissionToInitiateNewServerTransaction and then NewServerTransactionInitiated, sharing the
 * count under a lock on this.
 */
using System;
using Independentsoft.Sip;
using ZentaTor.APE.Flows.CallManagement.ClientTransaction;
using ZentaTor.APE.Flows.CallManagement.ServerTransaction;
using ZentaTor.LogUtils;
using Independentsoft.Sip.Sdp;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.SipTransactionLayer;
using System.Threading;
using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
    abstract class ClientTransactionSchedulerBase
    {
        // Used on ACK for 200 and on CANCEL.

		public event TransactionEvent Cancelled;

		public event TransactionEvent Finished;

		// Returns True if another transaction may be started now.

		public bool PermissionToInitiateNewServerTransaction()
		{
			lock (this)
			{
				// Permission is refused while a client transaction holds the flag. Otherwise the
				// pending server transaction is counted before true is returned, so the scheduler
				// waits until it ends or is withdrawn.
				bool transaction_in_progress_already = _InProgress;
				if (!transaction_in_progress_already)
					this._ServerTransactionsRemaining++;
				return !transaction_in_progress_already;
			}
		}

		// Call this whenever a new server transaction is created.

		public void NewServerTransactionInitiated(ServerTransactionBase transaction)
		{
			lock (this)
			{
				if (transaction != null)
				{
					transaction.Terminated += new TransactionEvent(_ServerTransaction_TerminatedOrCancelled);
					transaction.Cancelled  += new TransactionEvent(_ServerTransaction_TerminatedOrCancelled);
				}
				else
				{
					// A null transaction withdraws the count taken when permission was granted.
					// The event is set so a waiting scheduler rechecks the count.
					_ServerTransactionsRemaining--;
					// Just in case all the rest have terminated before this new one was started.
					   _FewerServerTransactionsRemainingEvent.Set();
				}
			}
		}

		void _ServerTransaction_TerminatedOrCancelled()
		{
			lock (this)
				_ServerTransactionsRemaining = Math.Max(0, _ServerTransactionsRemaining - 1);
			_FewerServerTransactionsRemainingEvent.Set();
		}

        // Returns false if can't get permission to start transaction within 2 minutes.

        bool _CapsuleThread_WaitToStartTransaction(TimeWindows availableWindows)
        {
			bool resetInProgress = false;
			bool success = true;
            do
            {
				if (availableWindows.AllWindowsMissed)
                {
					success = false;
                    break;
                }

				// False means no window opened within 120000 ms, which ends this attempt as a
				// failure.
				if (false == availableWindows.WaitForWindow(120000))
                {
					success = false;
                    break;
                }

                // Wait for zero server transactions before starting our new INVITE.

                while (!_InProgress)
                {
                    // The event is reset before the count is tested, so a Set from a transaction
                    // that ends after this point still wakes the WaitOne.
                    _FewerServerTransactionsRemainingEvent.Reset();

                    // If transactions terminate, we get notified.
                    if (_ServerTransactionsRemaining > 0 &&
                        !_FewerServerTransactionsRemainingEvent.WaitOne(120000, false))	// give up
					{
						success = false;
						break;
					}

					lock (this)
					{
						if (_ServerTransactionsRemaining == 0)
						{
							// Records whether this call claimed the flag, so the failure path
							// clears only a flag it set itself.
							resetInProgress = _InProgress == false;
							_InProgress = true;
						}
					}
                }
			} while (success && !availableWindows.WindowOpen);

			if (!success)
				if (resetInProgress)
					lock (this)
						_InProgress = false;	// We got stuck and gave up before proceeding.

			return success;
		}

		MethodInvocationResult _CapsuleThread_MainCallback(ICallbackCapsuleArgs args)
		{
			MethodInvocationResult result = null;

			ClientTransactionSchedulerBaseArgs seedInfo =
				args as ClientTransactionSchedulerBaseArgs;
            if (seedInfo != null)
			{
                TimeWindows availableWindows = seedInfo.AvailableWindows;
				if (_CapsuleThread_WaitToStartTransaction(availableWindows))
                {
                    // ****** CALL-SPECIFIC STUFF DONE HERE ******
                    result = TransactionLogic(_TransactionArguments);
					// *******************************************

					lock (this)
						_InProgress = false;

					// On a false result nothing is signalled here; the flag has already been
					// released above.
					if (result)
                    {
						if (Finished != null)
							Finished.Invoke();
						_TaskCompletedEvent.Set();
                    }
				}
			}

			if (result != null)
				return result;

            // Reached when args are not scheduler args or when waiting for permission failed.
            return new MethodInvocationResult("W907");	// The dude can't wait; I quit
		}

		void _CapsuleThread_ErrorCallback(MethodInvocationResult result)
		{
			// The flag is cleared first so a requeued retry can claim it again.
			lock (this)
				_InProgress = false;		// dialog transfer might have been interrupted

			if (result.SipError != null && result.SipError.StatusCode == 491)
			{
                ApplicationLog<ApeLogCategories>.WriteEntry("The INVITE transaction failed with " +
                    "error 491 Request Pending", LogDetailLevel.Debug_3,
                    ApeLogCategories.Warning, 0,
                    System.Diagnostics.EventLogEntryType.Information);

                // _AttemptNumber starts at 1, so a 491 on attempts 1, 2 and 3 is retried, and the
                // next 491 goes to TransactionRetriesExhausted.
                if (_AttemptNumber <= 3)
                {
                    int delayIfMySecondReholdOnSameDialog = 0;
                    // Shifts this retry past the 4100 ms span reserved by the previous retry on
                    // this scheduler.
                    if (_NoFurtherRetrysUntilTime > DateTime.Now)
                    {
                        delayIfMySecondReholdOnSameDialog =
                            (int)(_NoFurtherRetrysUntilTime.Subtract(DateTime.Now).TotalMilliseconds);
                    }

                    Random random = new Random();

                    TimeWindows availableWindows = new TimeWindows();

                    if (result.SipError.Dialog.OwnCallId)		// If my own INVITE.
                    {
                        // The Call-ID owner starts later than its peer. Here random_delay is 0 to
                        // 1400 in steps of 10, so the start is 2100 to 3500 ms: 500 gives 2600 and
                        // 1500. The peer's start is 0 to 1500 ms, which keeps the two ends from
                        // re-sending together.
                        int random_delay = random.Next(141) * 10;
                        availableWindows.Add(new TimeWindow(new TimeSpan(0, 0, 0, 0, 2100 + random_delay + delayIfMySecondReholdOnSameDialog),
                                                            new TimeSpan(0, 0, 0, 0, 2000 - random_delay + delayIfMySecondReholdOnSameDialog)));
                    }
                    else
                    {
                        int random_delay = random.Next(151) * 10;
                        availableWindows.Add(new TimeWindow(new TimeSpan(0, 0, 0, 0, random_delay + delayIfMySecondReholdOnSameDialog),
                                                            new TimeSpan(0, 0, 0, 0, 2000 - random_delay + delayIfMySecondReholdOnSameDialog)));
                    }

                    // Add overall timeout.
					availableWindows.Add(new TimeWindow(new TimeSpan(0, 0, 0, 0, 2000 + 2000 + 100 + delayIfMySecondReholdOnSameDialog)));

					// Records the end of this retry's span for the delay calculation of any
					// following 491.
					_NoFurtherRetrysUntilTime = DateTime.Now.AddMilliseconds(2000 + 2000 + 100);

					_AttemptNumber++;
                    // The same capsule is reused; only its args change for each attempt.
                    _TaskCapsule.Args = new ClientTransactionSchedulerBaseArgs(availableWindows);
                    _SipCall.Ape.SipMessageDispatcher.SenderQueue.PushBack(_TaskCapsule);
                    return;
                }
				TransactionRetriesExhausted(result);
				return;
			}

			if (Cancelled != null)
				Cancelled.Invoke();

            _TaskCompletedEvent.Set();
		}
	
		// Must override TransactionLogic and return true for success and false to retry.

		protected abstract MethodInvocationResult TransactionLogic(ICallbackCapsuleArgs args);
		protected abstract void TransactionRetriesExhausted(MethodInvocationResult lastFailure);

		Response _lastResponse;
		public Response LastResponse
		{
			get { return _lastResponse;}
			protected set { _lastResponse = value; }
		}

		public void BeginTask()
		{
			// Only the first call queues the capsule, so repeated calls do nothing.
			if (_AttemptNumber == 0)
			{
				_AttemptNumber = 1;

				_NoFurtherRetrysUntilTime = DateTime.MinValue;
				_TaskCapsule.Args = new ClientTransactionSchedulerBaseArgs(new TimeWindows(true));
				_SipCall.Ape.SipMessageDispatcher.SenderQueue.PushBack(_TaskCapsule);
			}
		}

		public bool InProgress
		{
			get { return _InProgress; }
		}

		public EventWaitHandle TaskCompleted
		{
			get { return _TaskCompletedEvent; }
		}

		public SipCall SipCall
		{
			get { return _SipCall; }
		}

		public ClientTransactionSchedulerBase(SipCall sipCall, ICallbackCapsuleArgs transactionArguments)
		{
			_SipCall = sipCall;
			_TransactionArguments = transactionArguments;
			_TaskCompletedEvent = new ManualResetEvent(false);
			_FewerServerTransactionsRemainingEvent = new ManualResetEvent(false);

			// The capsule ties the main and error callbacks to this instance. Its args are set
			// just before each push to the sender queue.
			_TaskCapsule = new CallbackCapsule(_CapsuleThread_MainCallback, null, _CapsuleThread_ErrorCallback);
		}

		SipCall _SipCall;
		ManualResetEvent _TaskCompletedEvent;

		int _AttemptNumber;		// 0 = not started; 1 = first attempt; 2+ = retry[s]
		DateTime _NoFurtherRetrysUntilTime;
		CallbackCapsule _TaskCapsule;
		protected ICallbackCapsuleArgs _TransactionArguments;
		bool _InProgress;

        int _ServerTransactionsRemaining = 0;
        ManualResetEvent _FewerServerTransactionsRemainingEvent;
	}
}
