/*
 * Declares a callback that reports message-waiting status with unread, old and urgent counts.
 */
using System;

namespace ZentaTor.APE.Flows.VoiceMail
{
    public delegate void VoiceMailCallback( Boolean msg_waiting, Int32 unread_msg_count, Int32 old_msg_count, Int32 urgent_unread_msg_count, Int32 urgent_old_msg_count );
}
