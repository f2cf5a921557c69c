/*
 * Wraps one IDisposable, stored as passed, as arguments implementing ICallbackCapsuleArgs.
 */
using System;

namespace ZentaTor.APE.Misc
{
    public class DisposableCallbackArgs : ICallbackCapsuleArgs
    {
        public readonly IDisposable Disposable;

        public DisposableCallbackArgs(IDisposable disposable)
        {
            Disposable = disposable;
        }
    }
}
