using System;
using System.Threading;

namespace ZentaTor.PhoneEasyTelephonyEngine.MultiTimer
{
	/// <summary>
	/// Class encapsulating elements required for a counter.
	/// </summary>
	/// <remarks>
	/// This class provides various methods used by MultiTimer.
	/// </remarks>
	public class TimerCounter
	{
		/// <summary>
		/// Used when the constructor gets zero or a negative timeout.
		/// </summary>
		private int _timeout = 5000;
		private int _timeElapsed;

		/// <summary>
		/// Add span milliseconds of time to _timeElapsed.
		/// </summary>
		/// <param name="span">Time interval in milliseconds</param>
		/// <returns>True if timeout is elapsed.</returns>
		/// <remarks>
		/// When Increment method gets called and _timeElapsed has not reached _timeout,
		/// span(our default action time in MultiTimer) ms is added to _timeElapsed.
		/// If _timeElapsed has reached _timeout the method returns true and
		/// _timeout unit of time is subtracted from _timeElapsed.
		/// </remarks>
		public bool Increment(int span)
		{
			bool timeout = false;
			// Read outside the lock, so with concurrent callers two threads can both see the same
			// expiry.
			timeout = _timeElapsed >= _timeout;
			
			// locked zone START
			lock (this)
			{
				// On expiry the overshoot is kept rather than cleared: timeout 5000, elapsed 5200
				// gives 200, and no span is added on that call. Expiry is reported one call after
				// the threshold is reached.
				_timeElapsed = timeout ? _timeElapsed - _timeout : _timeElapsed + span;
			}
			// locked zone END

			return timeout;
		}
		
		/// <summary>
		/// Resets _timeElapsed to 0.
		/// </summary>
		/// <remarks>
		/// Resets _timeElapsed to 0.  This is useful if you want to reuse a
		/// TimerCounter object.
		/// </remarks>
		public void Reset()
		{
			// Not locked; a concurrent Increment can overwrite this reset.
			_timeElapsed = 0;
		}

		/// <summary>
		/// Time remaining is a read-only attribute that returns the amount of
		/// time remaining on the TimerCounter object.
		/// </summary>
		public int TimeRemaining
		{
			// Goes negative once elapsed passes the timeout but before the next Increment
			// subtracts it, e.g. 5000 - 5200 = -200.
			get { return _timeout - _timeElapsed; }
		}
		
		/// <summary>
		/// Timeout is a read-only attribute that returns the amount of
		/// time that passes until the timer expires in milliseconds.
		/// </summary>
		public int Timeout 
		{ 
			get { return this._timeout; }
		}
		
		/// <summary>
		/// Time elapsed is a read-only attribute that returns the amount of
		/// time that has elapsed in milliseconds.
		/// </summary>
		public int TimeElapsed
		{
			get { return this._timeElapsed; }
		}

	    /// <summary>
	    /// Constructs a new TimerCounter object.
	    /// </summary>
	    /// <param name="timeout">The amount of time in milliseconds
	    /// before the timer expires.</param>
        public TimerCounter(int timeout)
        {
			// Non-positive values keep the 5000 ms default rather than throwing.
			if (timeout > 0) {
				this._timeout = timeout;
			}
        }
        
        /// <summary>
        /// Constructs a Timer object using a TimeSpan instance.
        /// </summary>
        /// <param name="timeout">
        /// a <see cref="TimeSpan"/>
        /// </param>
        public TimerCounter(TimeSpan timeout) : this((int)timeout.TotalMilliseconds) { }
	}
}
