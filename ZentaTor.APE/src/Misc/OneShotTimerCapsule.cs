namespace ZentaTor.APE.Misc
{
	/// <summary>
	/// Represents a capsule of time related required information to invoke a defined callback member function.
	/// </summary>
	public class OneShotTimerCapsule:TimerCallbackCapsule
	{
		#region Methods
		
		/// <summary>
		/// Unregisters this instance from the invoking timer and invokes the main callback method associated with it.
		/// </summary>
		public override void InvokeMainCallback(MultipleCounterTimer invokingTimer)
		{
			// Unregistering comes before the callback runs, so the capsule is removed even if the
			// callback throws. With no invoking timer, as from the parameterless call, nothing is
			// unregistered and the callback still runs.
			if(invokingTimer != null)
				invokingTimer.UnregisterCapsule(this);

			// The timer is passed on so any further override still receives it.
			base.InvokeMainCallback(invokingTimer);
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a ne instance of OneShotTimerCapsule
		/// </summary>
		/// <param name="main_callback"><see cref="CallbackCapsuleCallback"/></param>
		/// <param name="args"><see cref="ICallbackCapsuleArgs"/></param>
		/// <param name="error_callback"><see cref="ErrorCallback"/></param>
		public OneShotTimerCapsule(CallbackCapsuleCallback main_callback, ICallbackCapsuleArgs args,
			ErrorCallback error_callback)
            : base(main_callback, args, error_callback)
		{
		}

		/// <summary>
		/// Initializes a ne instance of OneShotTimerCapsule
		/// </summary>
		/// <param name="main_callback"><see cref="CallbackCapsuleCallback"/></param>
		/// <param name="args"><see cref="ICallbackCapsuleArgs"/></param>
		/// <param name="error_callback"><see cref="ErrorCallback"/></param>
		/// <param name="identifier">An object to assign to this instance to identifie it uniquely</param>
		public OneShotTimerCapsule(CallbackCapsuleCallback main_callback, ICallbackCapsuleArgs args, 
			ErrorCallback error_callback, object identifier)
			: base(main_callback, args, error_callback, identifier)
		{
		}

		#endregion
	}
}
