/*
 * Declares an internal native record whose CopyFrom passes both pointers to Module1.aqf.
 */
using System.Runtime.CompilerServices;

namespace NativeTypes
{
	internal struct NativeRecordSmall
	{
		[SpecialName]
		public unsafe static void CopyFrom(NativeRecordSmall* target, NativeRecordSmall* source)
		{
			Module1.aqf(target, source);
		}
	}
}
