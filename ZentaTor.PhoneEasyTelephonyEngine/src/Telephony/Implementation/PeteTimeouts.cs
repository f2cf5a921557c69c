/*
 * Process-wide timeout defaults. The fields are public, static and not readonly, so a change made
 * anywhere affects every later reader.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    public static class PeteTimeouts
    {
        public static TimeSpan SubscriberHostShutdown = TimeSpan.FromSeconds(60.0);
        public static TimeSpan AsyncInvokerDefault = TimeSpan.FromSeconds(10.0);
        public static TimeSpan Hangup = TimeSpan.FromSeconds(10.0);
        public static TimeSpan AudioDevicesRescan = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// Bounds how long the diagnostic snapshot waits.
        /// </summary>
        public static TimeSpan GetStateSnapshotWait = TimeSpan.FromSeconds(3.0);
    }
}
