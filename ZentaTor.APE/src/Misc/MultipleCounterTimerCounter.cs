/*
 * Tracks time fed in through Increment against a fixed timeout, and reports each time the
 * accumulated span reaches it before starting again from zero. Increment and TimeLeft share the
 * elapsed span, and Increment changes it only under a lock on the instance. Equality, hashing and
 * the implicit TimeSpan conversion all look only at the timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZentaTor.APE.Misc
{
    public class MultipleCounterTimerCounter
    {
        /// <summary>
        /// Increment resets the elapsed time once it reaches the timeout, so this stays within zero
        /// and Timeout; a 5 s timeout after 3 s of ticks gives 2 s.
        /// </summary>
        public TimeSpan TimeLeft
        {
            get
            {
                return _Timeout - _TimeElapsed;
            }
        }

        private TimeSpan _Timeout;
        public TimeSpan Timeout
        {
            get
            {
                return _Timeout;
            }
        }

        private TimeSpan _TimeElapsed = new TimeSpan(0);
        /// <summary>
        /// The span is added before expiry is checked, so the tick that reaches the timeout returns
        /// true and resets to zero. With a 3 s timeout and 1 s ticks, calls 1–2 return false and
        /// call 3 true. A zero timeout returns true on every call.
        /// </summary>
        public bool Increment(TimeSpan span)
        {
            bool _ret = false;
            lock (this)
            {
                _TimeElapsed += span;
                _ret = _TimeElapsed >= _Timeout;
                if (_ret)
                    _TimeElapsed = new TimeSpan(0);
            }
            return _ret;
        }

        public MultipleCounterTimerCounter(TimeSpan timeout)
        {
            if (timeout.TotalMilliseconds < 0)
            {
                StackTrace _stack = new StackTrace();
                string _error = "Asserion failed:\n" +
                    "The timeout is negative!\n" +
                    "Call Stack:\n" +
                    _stack.ToString();
            }
            _Timeout = timeout;
        }

        /// <summary>
        /// Yields the configured timeout, not the remaining time; a null counter converts to a zero
        /// span.
        /// </summary>
        static public implicit operator TimeSpan(MultipleCounterTimerCounter counter)
        {
            if (counter != null)
                return counter._Timeout;
            return new TimeSpan(0);
        }
        /// <summary>
        /// Counters with equal timeouts are equal whatever their elapsed time, so a 3 s counter
        /// halfway through equals a fresh 3 s counter.
        /// </summary>
        static public bool operator ==(MultipleCounterTimerCounter left_side, MultipleCounterTimerCounter right_side)
        {
            bool _left_null = ((object)left_side == null);
            bool _right_null = ((object)right_side == null);
            if (_left_null && _right_null)
                return true;
            if ((_left_null && !_right_null) || (!_left_null && _right_null))
                return false;

            return ((TimeSpan)left_side == (TimeSpan)right_side);
        }
        static public bool operator !=(MultipleCounterTimerCounter left_side, MultipleCounterTimerCounter right_side)
        {
            return !(left_side == right_side);
        }
        public override bool Equals(object obj)
        {
            return ((obj is MultipleCounterTimerCounter && this == (MultipleCounterTimerCounter)obj)) ? true : false;
        }
        /// <summary>
        /// Built from the timeout alone, matching what Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return _Timeout.GetHashCode();
        }
    }
}
