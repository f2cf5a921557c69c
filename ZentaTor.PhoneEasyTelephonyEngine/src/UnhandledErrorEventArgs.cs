/*
 * Event arguments carrying one exception to handlers, set once by the constructor and only
 * readable.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine
{
    public class UnhandledErrorEventArgs : EventArgs
    {
        private Exception _error;
        public Exception Error { get { return _error; } }

        public UnhandledErrorEventArgs(Exception error)
            : base()
        {
            _error = error;
        }
    }
}
