/*
 * Declares an internal native record whose CopyFrom leaves both records untouched.
 */
using System.Runtime.CompilerServices;

namespace NativeTypes
{
	internal struct NativeRecordW
	{
		[SpecialName]
		public unsafe static void CopyFrom(NativeRecordW* target, NativeRecordW* source)
		{
		}
	}
}
