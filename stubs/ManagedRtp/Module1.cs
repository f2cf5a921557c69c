// Plain stand-in for the native entry points of the media engine behind ManagedRtp.RtpStack (not in
// the sources). The names are kept as the ManagedRtp files call them. Memory comes from the process heap
// (Marshal.AllocHGlobal); the copy functions copy the record's bytes and the destroy function does
// nothing.
using System;
using System.Runtime.InteropServices;
using NativeTypes;

internal static class Module1
{
	// Native entry point of the media engine, not in the sources.
	internal static unsafe void* @new(uint size)
	{
		return Marshal.AllocHGlobal((int)size).ToPointer();
	}

	// Native entry point of the media engine, not in the sources.
	internal static unsafe void delete(void* pointer)
	{
		Marshal.FreeHGlobal(new IntPtr(pointer));
	}

	// Native entry point of the media engine, not in the sources.
	internal static unsafe CCCNMediaTerm* amy(CCCNMediaTerm* target)
	{
		*target = default(CCCNMediaTerm);
		return target;
	}

	// Native entry point of the media engine, not in the sources.
	internal static unsafe void aqz(NativeRecordE* target, NativeRecordE* source)
	{
		*target = *source;
	}

	// Native entry point of the media engine, not in the sources.
	internal static unsafe void aqw(NativeRecordLarge* target, NativeRecordLarge* source)
	{
		*target = *source;
	}

	// Native entry point of the media engine, not in the sources.
	internal static unsafe void aqx(NativeRecordLarge* target)
	{
	}

	// Native entry point of the media engine, not in the sources.
	internal static unsafe void aqf(NativeRecordSmall* target, NativeRecordSmall* source)
	{
		*target = *source;
	}
}
