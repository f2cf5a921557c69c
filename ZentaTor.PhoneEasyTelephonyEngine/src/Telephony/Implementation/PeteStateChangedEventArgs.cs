/*
 * Event data for a Pete state change, holding the old and the new PeteState.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    public class PeteStateChangedEventArgs : EventArgs
    {
        private PeteState _oldState = PeteState.Idle;
        private PeteState _newState = PeteState.Idle;
        //--------------------------------------------------------------

        public PeteState OldState
        {
            get { return _oldState; }
        }

        // <summary>Returns the <see cref="PeteState"/> value of the Pete after the state change event.</summary>
        public PeteState NewState
        {
            get { return _newState; }
        }

        public PeteStateChangedEventArgs(PeteState old_state, PeteState new_state)
        {
            // Equal states throw ArgumentException, so every instance describes a real transition:
            // Idle to another state is accepted, but Idle to Idle is not.
            if (old_state == new_state)
            {
                throw new ArgumentException("The state change event must be dispatched only when the state is actually changed. old_state == new_state!");
            }
            _oldState = old_state;
            _newState = new_state;
        }
    }
}
