/*
 * Immutable holder of a message-waiting flag and four message counts, set once in the constructor
 * and only read through getters.
 */
namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    public class VoicemailInfo : IVoicemailInfo
    {
        private bool _msgWaiting;
        private int _unreadMsgCcount;
        private int _oldMsgCount;
        private int _urgentUnreadMsgCount;
        private int _urgentOldMsgCount;

        /// <summary>
        /// Defines the information about voice mail and subscriber has.
        /// </summary>
        public VoicemailInfo(bool msg_waiting, int unread_msg_count, int old_msg_count, int urgent_unread_msg_count, int urgent_old_msg_count)
        {
            // Counts are stored as given, with no range check, so negative values pass through
            // unchanged.
            _msgWaiting = msg_waiting;
            _unreadMsgCcount = unread_msg_count;
            _oldMsgCount = old_msg_count;
            _urgentUnreadMsgCount = urgent_unread_msg_count;
            _urgentOldMsgCount = urgent_old_msg_count;
        }

        public bool MsgWaiting
        {
            get { return _msgWaiting; }
        }

        /// <summary>
        /// The property keeps the field's spelling, UnreadMsgCcount, and returns the
        /// unread_msg_count constructor argument.
        /// </summary>
        public int UnreadMsgCcount
        {
            get { return _unreadMsgCcount; }
        }

        public int OldMsgCount
        {
            get { return _oldMsgCount; }
        }

        public int UrgentUnreadMsgCount
        {
            get { return _urgentUnreadMsgCount; }
        }

        public int UrgentOldMsgCount
        {
            get { return _urgentOldMsgCount; }
        }
    }
}
