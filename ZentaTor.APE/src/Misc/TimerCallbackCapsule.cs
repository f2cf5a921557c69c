
namespace ZentaTor.APE.Misc
{
	/// <summary>
	/// Represents a capsule of time related required information to invoke a defined callback member function
	/// </summary>
	public class TimerCallbackCapsule : CallbackCapsule
	{
		#region Variables

		/// <summary>
		/// An object to identifie this instance uniquely
		/// </summary>
		protected object _indentifier;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a ne instance of TimerCallbackCapsule
		/// </summary>
		/// <param name="main_callback"><see cref="CallbackCapsuleCallback"/></param>
		/// <param name="args"><see cref="ICallbackCapsuleArgs"/></param>
		/// <param name="error_callback"><see cref="ErrorCallback"/></param>
		public TimerCallbackCapsule(CallbackCapsuleCallback main_callback, ICallbackCapsuleArgs args,
			ErrorCallback error_callback)
			: base(main_callback, args, error_callback)
		{
		}

		/// <summary>
		/// Initializes a ne instance of TimerCallbackCapsule
		/// </summary>
		/// <param name="main_callback"><see cref="CallbackCapsuleCallback"/></param>
		/// <param name="args"><see cref="ICallbackCapsuleArgs"/></param>
		/// <param name="error_callback"><see cref="ErrorCallback"/></param>
		/// <param name="identifier">An object to assign to this instance to identifie it uniquely</param>
		public TimerCallbackCapsule(CallbackCapsuleCallback main_callback, ICallbackCapsuleArgs args,
			ErrorCallback error_callback, object identifier)
			: base(main_callback, args, error_callback)
		{
			// The identifier is stored as given. A null identifier leaves the instance the same as
			// one built with the other constructor.
			this.Identifier = identifier;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Invokes the main callback method associated with this TimerCallbackCapsule instance.
		/// </summary>
		public override void InvokeMainCallback()
		{
			// The parameterless call is routed through the timer overload with no timer. A
			// subclass then only needs to override that overload to cover direct calls too.
			this.InvokeMainCallback((MultipleCounterTimer)null);
		}

		/// <summary>
		/// Invokes the callback method associated with this TimeCallbackCapsule instance
		/// </summary>
		public virtual void InvokeMainCallback(MultipleCounterTimer invokingTimer)
		{
			// This calls the CallbackCapsule version, not the override in this class, so it cannot
			// recurse back into the parameterless method.
			base.InvokeMainCallback();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets ans sets an object to identifie this instance uniquely
		/// </summary>
		public object Identifier
		{
			get { return this._indentifier; }
			// The identifier can be reassigned after construction.
			set { this._indentifier = value; }
		}

		#endregion
	}
}
