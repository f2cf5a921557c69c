using System;


namespace ZentaTor.PhoneEasyTelephonyEngine
{
	/// <summary>The Bug exception will be thrown when some unexpected VALUE is 
	/// encountered. Example: NULL is passed to a function that cannot accept a NULL.</summary>
	public class Bug : Exception
	{
		/// <summary> Constructs a new Bug Exception </summary>
		/// <param name="message">The message describing the context.</param>
		public Bug(string message)
			: base(message)
		{
		}
	}
}
