/*
 * Declares an internal native record whose CopyFrom leaves both records untouched.
 */
using System.Runtime.CompilerServices;

namespace NativeTypes
{
	internal struct NativeRecordJ
	{
		[SpecialName]
		public unsafe static void CopyFrom(NativeRecordJ* target, NativeRecordJ* source)
		{
		}
	}
}
