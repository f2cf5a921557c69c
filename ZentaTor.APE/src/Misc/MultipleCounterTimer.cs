/*
 * Runs a background thread that wakes every TimerResolution, advances each registered counter by
 * that interval and, when a counter reports it is due, invokes every capsule registered under it.
 * GetTimer keeps one instance per Type. Callers Start it, RegisterCapsule with a counter, and
 * later UnregisterCapsule and Stop; RemoveTimer stops and forgets the instance. The thread works
 * only on copies of the counter-to-capsule map, so registrations from other threads take effect on
 * the next tick. _Terminate ends the loop, is handed to the shared collections and serves as the
 * lock for unregistering and listing.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using ZentaTor.ThreadingClassLibrary;
using ZentaTor.LogUtils;

namespace ZentaTor.APE.Misc {
	public class MultipleCounterTimer {

		/// <summary>
		/// One instance per Type key, guarded by lock(_Timers) in GetTimer and RemoveTimer.
		/// </summary>
		static private Dictionary<Type, MultipleCounterTimer> _Timers = new Dictionary<Type, MultipleCounterTimer>();
		/// <summary>
		/// Default tick of 500 ms. It is both the wait between passes and the amount each counter
		/// is advanced by.
		/// </summary>
		private TimeSpan _TimerResolution = new TimeSpan(0, 0, 0, 0, 500);

		// termination synchronization
		private Thread _Timer;
		/// <summary>
		/// The last stopped thread, kept so that Start can join it before launching a new one.
		/// </summary>
		private Thread _StoppedTimer;
		/// <summary>
		/// Set only by Stop(WaitHandle); the exiting timer thread signals it and then clears it.
		/// </summary>
		private WaitHandle _StopIndicationEvent;
		/// <summary>
		/// Signalled by either Stop to end the loop and reset by Start. It is also the lock object
		/// in the unregister and listing methods.
		/// </summary>
		private ManualResetEvent _Terminate = new ManualResetEvent(false);
		// callbacks synchronization
		private SharedDictionary<MultipleCounterTimerCounter, SharedList<CallbackCapsule>> _CallbackList;

		/// <summary>
		/// Private, so instances come only from GetTimer; the thread is not started here.
		/// </summary>
		private MultipleCounterTimer() {
			_CallbackList = new SharedDictionary<MultipleCounterTimerCounter, SharedList<CallbackCapsule>>(_Terminate);
		}

		private void _TimerThread() {
			try {
				ApplicationLog<ApeLogCategories>.WriteEntry("MultipleCounterTimer started. Thread #: " + Thread.CurrentThread.ManagedThreadId, LogDetailLevel.Exceptional, ApeLogCategories.MainApeRelated, 0, System.Diagnostics.EventLogEntryType.Information);

				// The wait doubles as the tick: it returns true as soon as _Terminate is set,
				// ending the loop, or false after one resolution. Counters are advanced by the
				// resolution rather than by measured time, so slow callbacks stretch the real
				// interval.
				while (!(_Terminate.WaitOne(_TimerResolution, false))) {
					// single shot copy of counters and callbacks
					Dictionary<MultipleCounterTimerCounter, SharedList<CallbackCapsule>> single_shot_copy = _CallbackList.Copy();

					// enumerate all callbacks with all counters
					foreach (MultipleCounterTimerCounter counter in single_shot_copy.Keys) {

						// increment counter as the time spent since previous iteration
						if (counter.Increment(_TimerResolution)) {

							// invoke all callbacks registered with this counter
							List<CallbackCapsule> callback_list_for_this_counter = single_shot_copy[counter].Copy();
							// The capsule list is copied too, so a callback that registers or
							// unregisters does not disturb this enumeration.
							foreach (CallbackCapsule capsule in callback_list_for_this_counter) {
								// A TimerCallbackCapsule receives this timer as an argument, so
								// its callback can reach the timer that fired it.
								if (capsule is TimerCallbackCapsule) {
									((TimerCallbackCapsule)capsule).InvokeMainCallback(this);
								} else {
									capsule.InvokeMainCallback();
								}
							}
						}
					}
				}

				// notify termination indication event
				if (_StopIndicationEvent != null) {
					// Signals the caller's handle; the second handle is created already set, so
					// the wait returns at once.
					WaitHandle.SignalAndWait(_StopIndicationEvent, new AutoResetEvent(true));
					_StopIndicationEvent = null;
				}
				ApplicationLog<ApeLogCategories>.WriteEntry("MultipleCounterTimer terminated. Thread #: " + Thread.CurrentThread.ManagedThreadId, LogDetailLevel.Exceptional, ApeLogCategories.MainApeRelated, 0, System.Diagnostics.EventLogEntryType.Information);
			} catch (System.Exception e) {
				// Any exception reaching here ends the thread. _Timer stays set, so Stop must run
				// before Start can create a new thread.
				ApplicationLog<ApeLogCategories>.WriteEntry("Unhandled exception in class MultipleCounterTimer. The timer is stopped. Thread #: "
					+ Thread.CurrentThread.ManagedThreadId + "\nException:\n" + e, LogDetailLevel.Minimal, ApeLogCategories.Unsorted, 0, System.Diagnostics.EventLogEntryType.Error);
				if (ErrorHandler != null) {
					ErrorHandler(new MethodInvocationResult(e));
				}
			}
		}

		public TimeSpan TimerResolution {
			get {
				return _TimerResolution;
			}
			// Non-positive values are ignored and the previous resolution is kept. A change is
			// picked up by the running thread on its next wait.
			set {
				if (value.TotalMilliseconds > 0) {
					_TimerResolution = value;
				}
			}
		}

		/// <summary>
		/// Calling it again while the thread is running does nothing; _Terminate is reset so the
		/// timer can run again after a Stop, once the stopped thread has ended.
		/// </summary>
		public void Start() {
			if (_Timer == null) {
				// Waits for the previous thread to finish so two loops never run at once. The join
				// is skipped when Start runs on that very thread, because a thread cannot join
				// itself.
				if (_StoppedTimer != null && Thread.CurrentThread.ManagedThreadId != _StoppedTimer.ManagedThreadId) {
					_StoppedTimer.Join();
				}
				// The reset must come before the new thread starts; otherwise its first wait would
				// see the event still set by Stop and exit at once.
				_Terminate.Reset();
				_Timer = new Thread(new ThreadStart(this._TimerThread));
				_Timer.Start();
			}
		}

		public void Stop() {
			if (_Timer != null) {
				_Terminate.Set();
				// When Stop is called from a callback on the timer thread, it does not wait; the
				// loop ends after the current pass.
				if (Thread.CurrentThread.ManagedThreadId != _Timer.ManagedThreadId) {
					// make sure we're not trying to join ourselves
					_Timer.Join();
				}
				_StoppedTimer = _Timer;
				_Timer = null;
			}
		}

		/// <summary>
		/// Returns without joining. The caller waits on stop_indication_event, which the thread
		/// signals as it exits, and the next Start joins the thread.
		/// </summary>
		public void Stop(WaitHandle stop_indication_event) {
			if (_Timer != null) {
				_StopIndicationEvent = stop_indication_event;
				_Terminate.Set();
				_StoppedTimer = _Timer;
				_Timer = null;
			}
		}

		#region Default workarounds and public interface

		/// <summary>
		/// Raised on the timer thread with the exception when the loop fails.
		/// </summary>
		public event ErrorCallback ErrorHandler;

		/// <summary>
		/// Capsules registered under the same counter key share one list and fire on the same tick.
		/// The add to that list happens after the dictionary lock is released.
		/// </summary>
		public void RegisterCapsule(CallbackCapsule capsule, MultipleCounterTimerCounter counter) {
			// Create new list if needed for current counter
			SharedList<CallbackCapsule> capsule_list = null;
			// The lookup and the Add share the lock, so two threads registering with equal counters
			// at once cannot both add the counter.
			try {
				_CallbackList.Lock();
				capsule_list = _CallbackList[counter];
				if (capsule_list == null) {
					capsule_list = new SharedList<CallbackCapsule>(_Terminate);
					_CallbackList.Add(counter, capsule_list);
				}
			} finally {
				_CallbackList.Unlock();
			}

			// register the callback with its counter
			capsule_list.Add(capsule);
		}

		public void UnregisterCapsule(CallbackCapsule capsule) {
			// Locking _Terminate serializes this method with UnregisterCapsuleByIdentifier and
			// RegisteredCapsules.
			lock (_Terminate) {
				// get copy of counters and callbacks
				Dictionary<MultipleCounterTimerCounter, SharedList<CallbackCapsule>> single_shot_copy;

				try {
					_CallbackList.Lock();
					if (_CallbackList.Count == 0) return;
					single_shot_copy = _CallbackList.WaitUntilNotEmpty();
				} finally {
					_CallbackList.Unlock();
				}

				if (single_shot_copy == null) return;

				// enumerate all callbacks with all counters
				foreach (MultipleCounterTimerCounter counter in single_shot_copy.Keys) {
					// The capsule is removed from every counter whose list was non-empty, so a
					// capsule registered under several counters is removed from all of them.
					List<CallbackCapsule> callback_list_for_this_counter = single_shot_copy[counter].Copy();
					if (callback_list_for_this_counter.Count > 0) {
						SharedList<CallbackCapsule> sl = _CallbackList[counter];
						sl.Remove(capsule);
						// A counter left with no capsules is dropped, so the timer thread stops
						// advancing it.
						if (sl.Count == 0) {
							_CallbackList.Remove(counter);
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes only TimerCallbackCapsule entries; plain CallbackCapsule entries carry no
		/// identifier and are kept.
		/// </summary>
		public void UnregisterCapsuleByIdentifier(object identifier) {
			lock (_Terminate) {
				// get copy of counters and callbacks
				Dictionary<MultipleCounterTimerCounter, SharedList<CallbackCapsule>> single_shot_copy;

				try {
					_CallbackList.Lock();
					if (_CallbackList.Count == 0) return;
					single_shot_copy = _CallbackList.WaitUntilNotEmpty();
				} finally {
					_CallbackList.Unlock();
				}

				if (single_shot_copy == null) return;

				// enumerate all callbacks with all counters
				foreach (MultipleCounterTimerCounter counter in single_shot_copy.Keys) {
					List<CallbackCapsule> callback_list_for_this_counter = single_shot_copy[counter].Copy();
					if (callback_list_for_this_counter.Count > 0) {
						SharedList<CallbackCapsule> sl = _CallbackList[counter];
						foreach (CallbackCapsule capsule in callback_list_for_this_counter) {
							if (capsule is TimerCallbackCapsule) {
								// Both sides are typed object, so this compares references: two
								// separately boxed values such as 5 and 5 do not match.
								if (identifier == (capsule as TimerCallbackCapsule).Identifier) {
									sl.Remove(capsule);
								}
							}
						}
						if (sl.Count == 0) {
							_CallbackList.Remove(counter);
						}
					}
				}
			}
		}

		/// <summary>
		/// Flattens a snapshot into one list. A capsule registered under two counters appears
		/// twice, and later changes do not affect the result.
		/// </summary>
		public List<CallbackCapsule> RegisteredCapsules() {
			List<CallbackCapsule> ret_val = new List<CallbackCapsule>();
			lock (_Terminate) {
				// enumerate all callbacks with all counters
				Dictionary<MultipleCounterTimerCounter, SharedList<CallbackCapsule>> single_shot_copy;
				
				single_shot_copy = _CallbackList.Copy();
				if (single_shot_copy != null) {
					foreach (MultipleCounterTimerCounter counter in single_shot_copy.Keys) {
						List<CallbackCapsule> callback_list_for_this_counter = single_shot_copy[counter].Copy();
						ret_val.AddRange(callback_list_for_this_counter);
					}
				}
			}
			return ret_val;
		}

		#endregion

		/// <summary>
		/// Creates the instance on the first request for a Type and returns the same one
		/// afterwards; the instance is not started.
		/// </summary>
		static public MultipleCounterTimer GetTimer(Type type) {
			lock (_Timers) {
				if (_Timers.ContainsKey(type)) {
					return _Timers[type];
				}
				MultipleCounterTimer nmct = new MultipleCounterTimer();
				_Timers.Add(type, nmct);
				return nmct;
			}
		}

		/// <summary>
		/// Stops the timer, joining its thread, before forgetting it, so a later GetTimer for the
		/// type gets a fresh, unstarted instance.
		/// </summary>
		static public void RemoveTimer(Type type) {
			lock (_Timers) {
				if (_Timers.ContainsKey(type)) {
					_Timers[type].Stop();
					_Timers.Remove(type);
				}
			}
		}

		#region Unit tests

		/// <summary>
		/// Each test keys the timer by its own fixture type and ends with RemoveTimer, so every
		/// test starts from a new instance.
		/// </summary>
		[NUnit.Framework.TestFixture]
		public class Test {
			[NUnit.Framework.Test]
			public void OneCallback1sCounter() {
				TimerTestHelper fixture = new TimerTestHelper(2, new MultipleCounterTimerCounter(new TimeSpan(0, 0, 1)));
				GetTimer(this.GetType()).Start();
				GetTimer(this.GetType()).RegisterCapsule(fixture.Capsule, fixture.Counter);

				// wait until it calls 2 times
				fixture.CompletionIndicationEvent.WaitOne();

				GetTimer(this.GetType()).UnregisterCapsule(fixture.Capsule);
				GetTimer(this.GetType()).Stop();
				fixture.Dispose();

				NUnit.Framework.Assert.AreEqual(0, GetTimer(this.GetType())._CallbackList.Count);
				// TimeElapsedMs is the mean interval between calls, so a 1 s counter must average
				// under 1100 ms.
				NUnit.Framework.Assert.IsTrue(0 < fixture.TimeElapsedMs && fixture.TimeElapsedMs < 1100);
				RemoveTimer(this.GetType());
			}

			[NUnit.Framework.Test]
			public void TwoCallbacks1sAnd2s() {

				TimerTestHelper fixture1 = new TimerTestHelper(2, new MultipleCounterTimerCounter(new TimeSpan(0, 0, 1)));
				TimerTestHelper fixture2 = new TimerTestHelper(2, new MultipleCounterTimerCounter(new TimeSpan(0, 0, 2)));
				GetTimer(this.GetType()).Start();
				GetTimer(this.GetType()).RegisterCapsule(fixture1.Capsule, fixture1.Counter);
				GetTimer(this.GetType()).RegisterCapsule(fixture2.Capsule, fixture2.Counter);

				// wait until it calls 2 times
				fixture1.CompletionIndicationEvent.WaitOne();
				fixture2.CompletionIndicationEvent.WaitOne();

				GetTimer(this.GetType()).UnregisterCapsule(fixture1.Capsule);
				GetTimer(this.GetType()).UnregisterCapsule(fixture2.Capsule);
				fixture1.Dispose();
				fixture2.Dispose();
				GetTimer(this.GetType()).Stop();

				NUnit.Framework.Assert.AreEqual(0, GetTimer(this.GetType())._CallbackList.Count);
				NUnit.Framework.Assert.IsTrue(0 < fixture1.TimeElapsedMs && fixture1.TimeElapsedMs < 1100);
				NUnit.Framework.Assert.IsTrue(0 < fixture2.TimeElapsedMs && fixture2.TimeElapsedMs < 2100);
				RemoveTimer(this.GetType());
			}

			[NUnit.Framework.Test]
			public void HundredCallbacksDifferentTimouts() {
				TimerTestHelper[] fixtures = new TimerTestHelper[100];

				for (int i = 0; i < fixtures.Length; i++) {
					// Random timeouts below 2500 ms from a fixed seed, so every run uses the same
					// set.
					fixtures[i] = new TimerTestHelper(3);
				}

				GetTimer(this.GetType()).Start();

				foreach (TimerTestHelper fixture in fixtures) {
					GetTimer(this.GetType()).RegisterCapsule(fixture.Capsule, fixture.Counter);
				}

				foreach (TimerTestHelper fixture in fixtures) {
					fixture.CompletionIndicationEvent.WaitOne();
					GetTimer(this.GetType()).UnregisterCapsule(fixture.Capsule);
					fixture.Dispose();
				}

				GetTimer(this.GetType()).Stop();

				NUnit.Framework.Assert.AreEqual(0, GetTimer(this.GetType())._CallbackList.Count);

				foreach (TimerTestHelper fixture in fixtures) {
					// Accepts an average up to one 500 ms tick plus 100 ms of slack above the
					// timeout, and 100 ms below it.
					NUnit.Framework.Assert.IsTrue(fixture.Counter.Timeout.TotalMilliseconds - 100 < fixture.TimeElapsedMs
						&& fixture.TimeElapsedMs < fixture.Counter.Timeout.TotalMilliseconds + 500 + 100
						, "\nCounter    : " + fixture.Counter.Timeout.TotalMilliseconds + "\nTimeElapsed: " + fixture.TimeElapsedMs
					);
				}
				RemoveTimer(this.GetType());
			}

			[NUnit.Framework.Test]
			public void NoCallbacks() {
				GetTimer(this.GetType()).Start();
				GetTimer(this.GetType()).Stop();
				RemoveTimer(this.GetType());
			}

			[NUnit.Framework.Test]
			public void TimerResolutionTest() {
				// Set before reusing the two-callback test, which fetches the same instance for
				// this type and so runs at 100 ms.
				GetTimer(this.GetType()).TimerResolution = new TimeSpan(0, 0, 0, 0, 100);
				TwoCallbacks1sAnd2s();
			}

			[NUnit.Framework.Test]
			public void MultipleThreadTest() {

				ThreadStart threadstart_method_set_timer = delegate() {
					TimerTestHelper fixture = new TimerTestHelper(2);
					GetTimer(this.GetType()).RegisterCapsule(fixture.Capsule, fixture.Counter);
					fixture.CompletionIndicationEvent.WaitOne();
					GetTimer(this.GetType()).UnregisterCapsule(fixture.Capsule);
					fixture.Dispose();
					lock (this) {
						NUnit.Framework.Assert.IsTrue(fixture.Counter.Timeout.TotalMilliseconds - 100 < fixture.TimeElapsedMs
							&& fixture.TimeElapsedMs < fixture.Counter.Timeout.TotalMilliseconds + 500 + 100
							, "\nCounter    : " + fixture.Counter.Timeout.TotalMilliseconds + "\nTimeElapsed: " + fixture.TimeElapsedMs
						);
					}
				};

				GetTimer(this.GetType()).Start();

				Thread[] threads = new Thread[20];
				for (int i = 0; i < threads.Length; i++) {
					threads[i] = new Thread(threadstart_method_set_timer);
					threads[i].Start();
				}

				foreach (Thread thread in threads) {
					thread.Join();
				}

				// Each worker unregisters its own capsule before finishing, so after all joins no
				// counter should remain.
				NUnit.Framework.Assert.AreEqual(0, GetTimer(this.GetType())._CallbackList.Count);

				GetTimer(this.GetType()).Stop();
				RemoveTimer(this.GetType());
			}

			private class TimerTestHelper : IDisposable {
				static private Random _Random;
				private MultipleCounterTimerCounter _Counter;
				private CallbackCapsule _Capsule;
				private int _CallCount;
				private uint _InitialTimeMs;
				private uint _TimeElapsedMs;
				private int _RetryCount;

				private AutoResetEvent _CompletionIndicationEvent = new AutoResetEvent(false);
				static private Random Random {
					get {
						if (_Random == null) {
							_Random = new Random(100);
						}
						return _Random;
					}
				}

				/// <summary>
				/// The first call marks the start; the call whose index equals _RetryCount records
				/// the elapsed ticks and signals completion, so the span covers _RetryCount
				/// intervals. E.g. with retry 2, calls 0, 1 and 2 happen and the time is measured
				/// at call 2.
				/// </summary>
				private MethodInvocationResult _MainCallback(ICallbackCapsuleArgs args) {
					if (_CallCount == 0) {
						_InitialTimeMs = (uint)Environment.TickCount;
					}
					if (_CallCount == _RetryCount) {
						_TimeElapsedMs = (uint)Environment.TickCount - _InitialTimeMs;
						_CompletionIndicationEvent.Set();
					}
					_CallCount++;
					return new MethodInvocationResult();
				}

				public AutoResetEvent CompletionIndicationEvent {
					get {
						return _CompletionIndicationEvent;
					}
				}

				public MultipleCounterTimerCounter Counter {
					get {
						return _Counter;
					}
				}

				public CallbackCapsule Capsule {
					get {
						return _Capsule;
					}
				}

				public int TimeElapsedMs {
					get {
						if (_RetryCount != 0) {
							// Averages the span over _RetryCount intervals; returns -1 when no
							// retries were requested.
							return (int)(_TimeElapsedMs / _RetryCount);
						} else {
							return -1;
						}
					}
				}

				public TimerTestHelper(int retry_count) {
					_RetryCount = retry_count;
					_Counter = new MultipleCounterTimerCounter(new TimeSpan(0, 0, 0, 0, Random.Next(2500)));
					_Capsule = new CallbackCapsule(_MainCallback, null, null);
				}

				public TimerTestHelper(int retry_count, MultipleCounterTimerCounter counter) {
					_RetryCount = retry_count;
					_Counter = counter;
					_Capsule = new CallbackCapsule(_MainCallback, null, null);
				}

				public void Dispose() {
					_Capsule.Dispose();
				}
			}
		}
		#endregion

	}

}
