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
		Tracing = 2,

		/// <summary>The parts of the engine that write to the log.</summary>
		Uncategorized = 3,
		Threading = 4,
		MultiTimer = 5,
		General = 6,
		APE = 7,
		Pete = 8,
		Call = 9,
		Context = 10
	}
}
