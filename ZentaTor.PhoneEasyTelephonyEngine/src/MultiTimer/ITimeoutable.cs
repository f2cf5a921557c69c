namespace ZentaTor.PhoneEasyTelephonyEngine.MultiTimer
{
	/// <summary>
	/// Interface encapsulating elements required for an object that is scheduled for a timeout.
	/// </summary>
	/// <remarks>
	/// A timer manipulated via this class instance must be scheduled via MultiTimer.ScheduleObject()
	/// method. <see cref="ITimeoutErrorHandler"/> for error handling.
	/// </remarks>
	public interface ITimeoutable
	{
		/// <summary>
		/// Called when the timer counter of the object elapses.
		/// </summary>
		/// <param name="state">dynamic state object</param>
		void Timeout(object state);
        
		/// <summary>
		/// Defines whether an instance of this object will not exist after the TimerCounter elapsed.
		/// </summary>
		bool IsOneShot
		{
			// When false the object is rescheduled after each timeout.
			get;
		}
		
		/// <summary>
		/// Specifies the state of the timeoutable instance. Set null it if not required.
		/// </summary>
		object State
		{
			// Passed back as the argument of Timeout.
			get;
		}
	}
}
