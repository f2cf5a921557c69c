/*
 * Declares a 28-byte sequential native record. Its copying is delegated to Module1.aqw with raw
 * target and source pointers. Its destruction is delegated to Module1.aqx.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NativeTypes
{
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	internal struct NativeRecordLarge
	{
		[SpecialName]
		public unsafe static void CopyFrom(NativeRecordLarge* target, NativeRecordLarge* source)
		{
			Module1.aqw(target, source);
		}

		[SpecialName]
		public unsafe static void Destroy(NativeRecordLarge* target)
		{
			Module1.aqx(target);
		}
	}
}
