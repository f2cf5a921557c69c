/*
 * Carries a call's state before and after a change as event data; both values are set once in the
 * constructor and exposed only through getters.
 */
namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    using System;

    public class PeteCallStateChangeEventArgs : EventArgs
    {
        private PeteCallState _oldState;

        /// <summary>
        /// Before state
        /// </summary>
        public PeteCallState OldState
        {
            get { return _oldState; }
        }

        private PeteCallState _newState;


        /// <summary>
        /// After state
        /// </summary>
        public PeteCallState NewState
        {
            get { return _newState; }
        }


        /// <summary>
        /// Takes the earlier state first and the later one second; nothing checks that the two
        /// differ.
        /// </summary>
        public PeteCallStateChangeEventArgs(PeteCallState old_state, PeteCallState new_state)
        {
            _oldState = old_state;
            _newState = new_state;
        }
    }
}
