/*
 * Implements ISipProfile with fixed answers: UpdateRemotePartyIdFromAnswer is true,
 * ResubscriptionIntervalSeconds is 60, DisableKeepalives is false and VoicemailSubscriptionMode is
 * Subscription. None of these can be configured, so different behaviour needs another ISipProfile
 * implementation.
 */
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.Flows.Presence;
using ZentaTor.APE.Misc;
using ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage;
using ZentaTor.APE.Flows.SubscriptionManagement.Server;

namespace ZentaTor.APE
{
    public class DefaultSipProfile : ISipProfile
	{
        public bool UpdateRemotePartyIdFromAnswer
        {
            get
            {
                return true;
            }

        }
        public int ResubscriptionIntervalSeconds
        {
            get 
            {
                return 60;
            }
        }
		public bool DisableKeepalives
		{
			get
			{
				return false;
			}
		}
		public VoicemailSubscriptionMode VoicemailSubscriptionMode
		{
			get
			{
				return VoicemailSubscriptionMode.Subscription;
			}
		}
	}
}
