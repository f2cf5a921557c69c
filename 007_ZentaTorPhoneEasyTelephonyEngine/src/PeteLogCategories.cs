namespace ZentaTor.PhoneEasyTelephonyEngine
{
	/// <summary>Logging categories used within the engine.</summary>
	public enum PeteLogCategories : short
	{
		/// <summary>Bugs in engine.</summary>
		Bug = 0,

		/// <summary>Regular failures.</summary>
		UnspecifiedError = 1,

		/// <summary>Tracing/debug data.</summary>
		Tracing = 2
	}
}
