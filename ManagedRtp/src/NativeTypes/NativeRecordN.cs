/*
 * Declares an internal native record whose CopyFrom leaves both records untouched.
 */
using System.Runtime.CompilerServices;

namespace NativeTypes
{
	internal struct NativeRecordN
	{
		[SpecialName]
		public unsafe static void CopyFrom(NativeRecordN* target, NativeRecordN* source)
		{
		}
	}
}
