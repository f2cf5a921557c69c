/*
 * Declares an internal native record whose CopyFrom passes both pointers to Module1.aqz.
 */
using System.Runtime.CompilerServices;

namespace NativeTypes
{
	internal struct NativeRecordE
	{
		[SpecialName]
		public unsafe static void CopyFrom(NativeRecordE* target, NativeRecordE* source)
		{
			Module1.aqz(target, source);
		}
	}
}
