/*
 * Read-only record of one call in a BLF snapshot, holding its state, remote address and call id as
 * they were given.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    public class CallInfo : ICallInfo
    {
        private string _callId;
        private string _remoteNumber;
        private PeteBlfCallState _callState;

        public string CallId
        {
            get { return _callId; }
        }

        public string RemoteUrl
        {
            get { return _remoteNumber; }
        }

        public PeteBlfCallState CallState
        {
            get { return _callState; }
        }

        /// <summary>
        /// Only remote_url must be non-null; a null call_id is accepted and returned by CallId.
        /// </summary>
        public CallInfo(PeteBlfCallState state, string remote_url, string call_id)
        {
            if (remote_url == null)
            {
                throw new ArgumentNullException("remote_url == null!");
            }
            _callState = state;
            _remoteNumber = remote_url;
            _callId = call_id;
        }
    }
}
