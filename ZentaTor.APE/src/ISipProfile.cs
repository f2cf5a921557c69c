/*
 * Read-only, COM-visible profile settings: remote party id updates from answers, resubscription
 * interval, keepalive disabling and voicemail subscription mode.
 */
using System;
using System.Runtime.InteropServices;

namespace ZentaTor.APE
{
    [ComVisible( true ), Guid( "D64B7BF0-1E9B-4b54-A342-36F0C77044C7" )]
    public interface ISipProfile
    {
        bool UpdateRemotePartyIdFromAnswer { get; }

        int ResubscriptionIntervalSeconds { get; }

        bool DisableKeepalives { get; }

        VoicemailSubscriptionMode VoicemailSubscriptionMode { get; }
        
    }
}
