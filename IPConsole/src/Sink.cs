using System;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.PhoneEasyTelephonyEngine.Audio;
using ZentaTor.PhoneEasyTelephonyEngine.Telephony;
using ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation;

namespace ZentaTor.IPConsole
{
    /// <summary>
    /// Prints every event of Pete (tag "pete") or of one call (tag "call N") as one line.
    /// Pete raises them on its dispatcher thread, so nothing here may block.
    /// </summary>
    internal class Sink :
        IPeteStatusChangeEvent, IPeteStateChangeEvent, IPeteCapabilitiesChangeEvent, INewPeteCallEvent,
        IBlfUpdatedEvent, IVoicemailEvent, IPeteAudioDevicesUpdatedEvent, IPeteCallStateChangeEvent,
        IRemoteNumberChangedEvent, IIsInConferenceChangeEvent, IConferenceMasterUpdateEvent
    {
        private readonly string _Tag;
        /// <summary>
        /// The leg whose RTP already has our DTMFReceived handler. Hooking only when the leg
        /// changes keeps repeated state changes from adding handlers that would print each digit
        /// several times.
        /// </summary>
        private SipCall _DtmfLeg;

        /// <summary>
        /// The call of a "call N" sink.
        /// </summary>
        private readonly PeteCall _Call;

        public Sink(string tag, PeteCall call = null)
        {
            _Tag = tag;
            _Call = call;
        }

        private void Print(string text)
        {
            Console.WriteLine(_Tag + ": " + text);
        }

        public void HandleStatusChange(PeteStatus old_status, PeteStatus new_status)
        {
            Print("status " + old_status + " -> " + new_status);
        }

        public void HandleStateChange(PeteState old_state, PeteState new_state)
        {
            Print("state " + old_state + " -> " + new_state);
        }

        public void HandleStateChange(PeteCallState old_state, PeteCallState new_state)
        {
            Print("state " + old_state + " -> " + new_state);
            // Received DTMF reaches no Pete event; it is printed from the media of the call's SIP leg.
            SipCall leg = _Call == null ? null : _Call.ApeCall;
            if (leg != null && leg != _DtmfLeg)
            {
                _DtmfLeg = leg;
                leg.AccessRtp(rtp => { if (rtp != null) rtp.DTMFReceived += (dtmf, on, off) => Print("dtmf received " + (char)dtmf); });
            }
        }

        public void HandleCapabilitiesChanged(PeteCapabilities new_capabilities)
        {
            Print("capabilities " + new_capabilities);
        }

        public void HandleNewPeteCall(IPeteCall call)
        {
            // AddCall holds its lock only for an Add, so this does not block the dispatcher for
            // long.
            Print("new call " + Program.AddCall(call));
        }

        public void HandleBlfUpdate(IPeteBlf blf)
        {
            // Stored before printing, so "pickup" can use the indexes shown below as soon as they
            // appear.
            Program.UpdateBlf(blf);
            string text = "blf " + blf.MonitoredUrl + " " + blf.Summary;
            for (int i = 0; i < blf.CallInfoCount; i++)
            {
                text += ", [" + i + "] " + blf.GetCallInfo(i).CallState + " " + blf.GetCallInfo(i).RemoteUrl;
            }
            Print(text);
        }

        public void HandleVoicemail(IVoicemailInfo info)
        {
            Print("voicemail waiting " + info.MsgWaiting + ", unread " + info.UnreadMsgCcount + ", old " + info.OldMsgCount
                + ", urgent unread " + info.UrgentUnreadMsgCount + ", urgent old " + info.UrgentOldMsgCount);
        }

        public void HandleDeviceListUpdate()
        {
            Print("audio devices updated");
        }

        public void HandleRemoteNumberChanged(string new_val)
        {
            Print("remote number " + new_val);
        }

        public void HandleIsInConferenceChange(bool new_value)
        {
            Print("in conference " + new_value);
        }

        public void HandleConferenceUpdate()
        {
            Print("conference master updated");
        }
    }
}
