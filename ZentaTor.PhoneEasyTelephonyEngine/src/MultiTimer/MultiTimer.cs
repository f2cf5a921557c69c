/*
 * A singleton software timer that counts down many objects on one background thread. Each pass of
 * _threadProc waits for the rest of the resolution period. Then, under a lock on the instance, it
 * advances every scheduled TimerCounter by the resolution and collects the ones that report
 * expiry, removing one-shot objects from the map at that point. Their Timeout methods are called
 * after the lock is released. Start, Stop, ScheduleObject and UnScheduleObject share that lock,
 * and Stop wakes the waiting thread with PulseAll.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZentaTor.LogUtils;

namespace ZentaTor.PhoneEasyTelephonyEngine.MultiTimer
{
    // <remarks>The MultiTimer is a non-guaranteed-to-timeout-on-time multiple-objects-capable 
    // software timer that runs on a private thread.
    // It's main usages are for creating network timeouts, and timeouting calls and sessions
    // that are inactive for too long.</remarks>
    public class MultiTimer
    {
        /// <summary>
        /// Maps each scheduled object to its counter. An object can appear only once, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        private Dictionary<ITimeoutable, TimerCounter> _objCounterMap = new Dictionary<ITimeoutable,TimerCounter>();

        /// <summary>
        /// Defaults to 100 ms and is replaced by a positive constructor argument. It is both the
        /// target time between passes and the amount added to each counter per pass.
        /// </summary>
        private TimeSpan _timerResolution = new TimeSpan(0, 0, 0, 0, 100);
        /// <summary>
        /// _isStarted asks the thread to keep looping, while _isRunning reports that the thread is
        /// actually alive; Start needs both to be false.
        /// </summary>
        private bool _isRunning = false;
        private bool _isStarted = false;
        private Thread _multiTimerThread;
        private ThreadStart _multiTimerProcCallback;

        public static MultiTimer Instance
        {
            get { return _instance; }
        }
        //--------------------------------------------------------------

        public bool IsRunning
        {
            get { return _isRunning; }
        }
        //--------------------------------------------------------------

        public TimeSpan TimerResolution
        {
            get { return _timerResolution; }
        }
        //--------------------------------------------------------------

        public int ObjectCount
        {
            get { return _objCounterMap.Count; }
        }
        //--------------------------------------------------------------

        private void _threadProc()
        {
            // Reports running while the thread is alive. Start checks it to avoid a second
            // thread.
            _isRunning = true;
            try
            {
                // Reused across passes and cleared at the start of each one.
                List<ITimeoutable> done = new List<ITimeoutable>();
                TimeSpan prevLoopTicks = new TimeSpan(0);
                TimeSpan toSleep = new TimeSpan(0);
                while (_isStarted)
                {
                    lock (this)
                    {
                        done.Clear();
                        
                        // Subtracts the time the previous pass spent checking, to keep passes
                        // about one resolution apart. With a 100 ms resolution and a 30 ms check,
                        // the thread waits 70 ms.
                        toSleep = _timerResolution - prevLoopTicks;
                        
                        // Wait until its time to check timers
                        if (toSleep.Milliseconds > 0)
                        {
                            // If Stop is called in the meanwhile, the lock will be relinquished
                            // and the while cond will fail
                            Monitor.Wait(this, toSleep);
                        }

                        // Start of this pass's checking work; prevLoopTicks is measured from here.
                        TimeSpan now = TimeSpan.FromTicks(DateTime.Now.Ticks);

                        // check whether Stop was called
                        if (!_isStarted)
                        {
                            break;
                        }

                        if (_objCounterMap.Count > 0)
                        {
                            ITimeoutable[] waiting = new ITimeoutable[_objCounterMap.Count];

                            int j = 0;

                            // Copy the keys first, as entries may be removed while iterating
                            foreach (ITimeoutable obj in _objCounterMap.Keys)
                            {
                                waiting[j++] = obj;
                            }

                            foreach (ITimeoutable obj in waiting)
                            {
                                // The counter is advanced by the nominal resolution, not by the
                                // measured elapsed time, and the object counts as expired when
                                // Increment returns true. Objects that are not one-shot stay in
                                // the map and are reported again each time Increment returns true.
                                if (_objCounterMap[obj].Increment(_timerResolution.Milliseconds))
                                {
                                    // Called ITimeoutable timed out
                                    if (obj.IsOneShot)
                                    {
                                        // Dispose of the ITimeoutable
                                        _objCounterMap.Remove(obj);
                                    }
                                    done.Add(obj);
                                }
                            }
                        }

                        // find out how much time this pass took
                        prevLoopTicks = TimeSpan.FromTicks(DateTime.Now.Ticks) - now;

                    } // of lock

                    // Callbacks run after the lock is released, so a slow Timeout does not block
                    // ScheduleObject or UnScheduleObject on other threads.
                    foreach (ITimeoutable obj in done)
                    {
                        try
                        {
                            obj.Timeout(obj.State);
                        }
                        catch (Exception e)
                        {
                            ApplicationLog<PeteLogCategories>.WriteEntry(e.ToString(), LogDetailLevel.Medium, PeteLogCategories.MultiTimer);

                            // An object that also implements ITimeoutErrorHandler is told about
                            // its own failure. Errors from that handler are logged as well, and
                            // the loop goes on to the next object.
                            ITimeoutErrorHandler err_handler = obj as ITimeoutErrorHandler;
                            if (err_handler != null)
                            {
                                try
                                {
                                    err_handler.OnError(e);
                                }
                                catch (Exception er_err)
                                {
                                    ApplicationLog<PeteLogCategories>.WriteEntry(er_err.ToString(), LogDetailLevel.Medium, PeteLogCategories.MultiTimer);
                                }
                            }
                        }
                    }
                    done.Clear();
                }
            }
            catch (Exception e)
            {
                // Any exception escaping the loop stops the timer until Start is called again.
                _isStarted = false;
                ApplicationLog<PeteLogCategories>.WriteEntry("MultiTimer Critical Error: " + e.ToString(), LogDetailLevel.Medium, PeteLogCategories.MultiTimer);
            }
            finally
            {
                _isRunning = false;
                _multiTimerThread = null;
                // Drops every scheduled object without calling its Timeout, so nothing pending
                // fires after a stop or a crash.
                _objCounterMap.Clear();
            }
        }
        //--------------------------------------------------------------

        public void Start()
        {
            // Requiring both flags to be false prevents a second thread from starting while the
            // first is still finishing after Stop.
            if (_isRunning == false && _isStarted == false)
            {
                _isStarted = true;
                _multiTimerThread = new Thread(_multiTimerProcCallback);
                _multiTimerThread.Name = "MultiTimer";
                _multiTimerThread.Start();
            }
        }
        //--------------------------------------------------------------

        public void Stop()
        {
            if (_isStarted)
            {
                // The flag is cleared before the pulse, so the woken thread sees it as false at
                // the check after the wait and leaves the loop.
                _isStarted = false;
                lock (this)
                {
                    Monitor.PulseAll(this);
                }
            }
        }
        //--------------------------------------------------------------
        // ObjectTimeout handlers MUST NOT call Start or Stop
        public void ScheduleObject(ITimeoutable obj,TimerCounter timeout)
        {
            // A null object or a null counter is ignored without any error.
            if (obj != null && timeout != null)
            {
                lock (this)
                {
                    // Reset before insertion, so a reused counter starts a fresh count.
                    timeout.Reset();
                    // Scheduling an object that is already in the map throws ArgumentException to
                    // the caller.
                    _objCounterMap.Add(obj, timeout);
                }
            }
        }
        //--------------------------------------------------------------
        public void UnScheduleObject(ITimeoutable obj)
        {
            if (obj != null)
            {
                lock (this)
                {
                    try
                    {
                        // Removing an object that is not in the map returns false without
                        // throwing, so unscheduling twice, or after a one-shot expiry, has no
                        // effect.
                        _objCounterMap.Remove(obj);
                    }
                    catch { }
                }
            }
        }
        //--------------------------------------------------------------
        // Singleton
        private MultiTimer(int resolution)
        {
            // A zero or negative value keeps the 100 ms default.
            if (resolution > 0)
            {
                _timerResolution = TimeSpan.FromMilliseconds(resolution);
            }
            _multiTimerProcCallback = new ThreadStart(_threadProc);
        }
        /// <summary>
        /// Created with 100 ms when the class is first used; the thread does not run until Start is
        /// called.
        /// </summary>
        private static readonly MultiTimer _instance = new MultiTimer(100);
    }
}
