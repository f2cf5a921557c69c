using System;

namespace ZentaTor.APE
{
    /// <summary>
    /// Timing constants for registration, keep-alive and transaction timeouts;
    /// ServersResendingTimeoutInterval is kept 2 seconds below FinalTaskTimeoutInterval (100s
    /// against 102s) so server resends finish before the final task timeout fires.
    /// </summary>
    public static class ApeConst
    {
        /// <summary>
        /// The interval of refreshing the registration, in minutes
        /// </summary>
        public const double RegistrationRefreshIntervalMinutes = 60.0;

        /// <summary>
        /// The interval for trying to re-register, in minutes
        /// </summary>
        public const double ReRegistrationIntervalMinutes = 0.5;

        /// <summary>
        /// The interval for resending keep-alive request to router to keep it open
        /// </summary>
        public static readonly TimeSpan RefreshNATInterval = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// The maximum allowed time for re/register - of the client cannot reach the DNS server, the Ape will wait until the time expires.
        /// </summary>
        public static readonly TimeSpan MaxAllowedRenewInterval = TimeSpan.FromMinutes(2.0);

        /// <summary>
        /// The final timeout interval after receipt, to allow completion of TU layer requests
        /// </summary>
        public static readonly TimeSpan FinalTaskTimeoutInterval = TimeSpan.FromSeconds(102.0);

        /// <summary>
        /// Lower than FinalTaskTimeoutInterval = 100s (2s advantage for FinalTaskTimeoutInterval)
        /// </summary>
        public static readonly TimeSpan ServersResendingTimeoutInterval = TimeSpan.FromSeconds(100.0);

        /// <summary>
        /// Delay before sending the 200 OK to an answer.
        /// </summary>
        public static readonly TimeSpan OKAnswerInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Delay before sending the 200 OK to an offer.
        /// </summary>
        public static readonly TimeSpan OKOfferInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Delay before sending a 302 Moved Temporarily response.
        /// </summary>
        public static readonly TimeSpan MovedTemporarilyInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Invite - the answer has not been returned
        /// </summary>
        public static readonly TimeSpan ExpirationTimerCapsuleInterval = TimeSpan.FromSeconds(60.0);
    }
}
