using System;
using System.Collections.Generic;
using System.Threading;

using ZentaTor.LogUtils;

namespace ZentaTor.PhoneEasyTelephonyEngine.Threading
{
  /// <summary>
  /// Dispatcher manages invocation of requests in sequential order and by
  /// a dedicated thread.
  /// Thread safe.
  /// </summary>
  public class Dispatcher
  {
    public event EventHandler<UnhandledErrorEventArgs> UnhandledError;

    Queue<Work> _queue;
    Thread _thread;
    bool _terminate;
    ManualResetEvent _terminationEvent;

    /// <summary>
    /// Main thread function.
    /// </summary>
    void _threadProc()
    {
      // _terminate is read outside the lock here; Stop sets it under the lock and pulses, so a
      // waiting thread wakes and checks it again.
      while (!_terminate)
      {
        Work w = null;

        lock (_queue)
        {
          if (_queue.Count > 0)
          {
            w = _queue.Dequeue();
          }
          else
          {
            // After waking, the loop goes round again instead of dequeueing at once, which also
            // handles spurious or termination wakeups.
            Monitor.Wait(_queue);
          }
        }

        if (w != null)
        {
          try
          {
            w();
          }
          catch (Exception e)
          {
            // Exceptions from work never end the thread; with no subscriber they are dropped.
            if (UnhandledError != null)
            {
              try
              {
                UnhandledError(this, new UnhandledErrorEventArgs(e));
              }
              catch (Exception innerE)
              {
                // A failing error handler is logged only so the dispatcher keeps running.
                ApplicationLog<PeteLogCategories>.WriteEntry("Error occurred in the UnhandledError" +
                    " handler: " + innerE, LogDetailLevel.High,
                    PeteLogCategories.Uncategorized, 0,
                    System.Diagnostics.EventLogEntryType.Error);
              }
            }
          }
        }
      }

      // Work still queued at shutdown is discarded without running.
      _queue.Clear();
      // Wakes callers blocked in Invoke, which then throw WorkAbortedException.
      _terminationEvent.Set();
    }

    /// <summary>
    /// Stops the dispatcher thread.
    /// Non-blocking; dispatcher thread terminates asynchronously.
    /// </summary>
    public void Stop()
    {
      lock (_queue)
      {
        _terminate = true;
        Monitor.PulseAll(_queue);
      }
    }

    /// <summary>
    /// Invokes the specified work asynchronously -- either immediately, if executed from the
    /// Dispatcher's thread, or at some later undetermined point.
    /// Non-blocking.
    /// </summary>
    /// <param name="work">Work to perform</param>
    public void BeginInvoke(Work work)
    {
      if (work == null)
      {
        throw new ArgumentNullException();
      }

      // Called from the dispatcher thread, work runs inline at once, ahead of anything already
      // queued.
      if (this.InvokeRequired())
      {
        lock (_queue)
        {
          _queue.Enqueue(work);
          Monitor.PulseAll(_queue);
        }
      }
      else
      {
        work();
      }
    }

    /// <summary>
    /// Invokes the work synchronously -- either immediately, if executed from the
    /// Dispatcher's thread, or later.
    /// Blocking.
    /// </summary>
    /// <param name="work">Work to perform</param>
    public void Invoke(Work work)
    {
      if (work == null)
      {
        throw new ArgumentNullException();
      }

      if (this.InvokeRequired())
      {
        Exception error = null;
        AutoResetEvent sync_event = new AutoResetEvent(false);

        // Add work into the work queue for dispatcher to execute
        Work w = () =>
        {
          try
          {
            work();
          }
          catch (Exception e)
          {
            error = e;
          }
          
          sync_event.Set();
        };

        lock (_queue)
        {
          _queue.Enqueue(w);
          Monitor.PulseAll(_queue);
        }

        // Wait for work to end or the request for dispatcher
        // termination
        int wait_res = WaitHandle.WaitAny(new WaitHandle[] { sync_event, _terminationEvent });
        // Index 1 is the termination event: the dispatcher stopped before signalling this work.
        if (wait_res == 1)
        {
          throw new WorkAbortedException();
        }

        if (error != null)
        {
          // re-throw error raised while performing dispatched work on this thread
          throw error;
        }
      }
      else
      {
        // Inline call on the dispatcher thread avoids a deadlock from waiting on itself.
        work();
      }
    }

    /// <summary>
    /// Returns an indication whether or not the current thread is required to invoke
    /// in order to trigger the dispatched call by the Dispatcher's internal thread.
    /// </summary>
    /// <returns>Requirement of invoking.</returns>
    public bool InvokeRequired()
    {
      return !((Thread.CurrentThread.ManagedThreadId == _thread.ManagedThreadId));
    }

    /// <summary>
    /// Constructs a Dispatcher that runs on its own thread.
    /// </summary>
    public Dispatcher()
    {
      _terminationEvent = new ManualResetEvent(false);
      _queue = new Queue<Work>();
      _thread = new Thread(this._threadProc);
      _thread.Name = "PETEDispatcher";
      // The thread is started in the constructor, so work can be queued as soon as construction
      // ends.
      _thread.Start();
    }
  }
}
