using System;
using System.Net;
using System.Runtime.InteropServices;
using ZentaTor.PhoneEasyTelephonyEngine.Audio;
using ZentaTor.APE;
using ZentaTor.APE.Flows.CallManagement;

#pragma warning disable 1591

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony
{
    // ----------------
    // | Phone states |
    // ----------------
    [ComVisible(true)]
    public enum PeteState
    {
        Idle,
        Working
    }


    // Description:
    //   Possible Pete statuses.  Yup, confusingly named.
    // Scope:
    //   public
    // Concurrency:
    //   Call on any thread.
    [ComVisible(true)]
    public enum PeteStatus
    {
        Uninitialized,
        Initialized,
        BadCredentials,
        Forbidden,
        ServerUnavailable,
        NoAudioDevices,
        Bug
    }
    // --------------
    // | Interfaces |
    // --------------

    // Description:
    //   Basic SIP creds.
    // Scope:
    //   public
    // Concurrency:
    //   Thread-agnostic.
    [ComVisible(true)]
    [Guid("F6B27548-043A-4bcb-AD6E-86E5C78157F8")]
    public interface ISipCredentials
    {
        string UserName { get; }
        string DisplayName { get; }
        string DomainName { get; }
        string Password { get; }
        string Proxy { get; }
        ushort RemotePort { get; }
    }


	/// <summary>
	/// Exposed to COM clients, so the Guid and member order form the binary contract; reordering or
	/// inserting members breaks existing callers.
	/// </summary>
	[Guid("05F097A1-2F25-4ff8-ACD9-D61EC79E7765")]
    [ComVisible(true)]
    public interface IPete : IPeteCapabilityQueryable
    {
        // --------------------
        // | Life Cycle Setup |
        // --------------------

        // Description:
        //   Called internally by SapiPete during Enable.
        // Scope:
        //   internal
        // Concurrency:
        //   Call on the app thread only.
        // Lifetime:
        //   Pete must be in the Idle state going in.  On return, he will
        //   be in the Initialized state.
        void Initialize(ISipCredentials creds);

        // Description:
        //   Spin down Pete so that maybe a different config can be used
        //   at some later time.
        // Scope:
        //   internal
        // Concurrency:
        //   Call on the app thread only.
        // Lifetime:
        //   Pete can be in any state going in.  On return, he will
        //   be in the Uninitialized state.
        void Uninitialize();

        // Description:
        //   Called internally by SapiPete during Disable.
        // Scope:
        //   internal
        // Concurrency:
        //   Call on the app thread only.
        // Lifetime:
        //   Pete must be in the Uninitialized state going in.  On return, he will
        //   be ready for system shutdown.  Returns false if something is preventing
        //   a safe shutdown.
        bool Shutdown();

        // -----------------
        // | Phone Actions |
        // -----------------

        // Description:
        //   Reports the current phone state.
        // Scope:
        //   public
        PeteState State { get; }

        // Description:
        //   Return current Pete status.
        // Scope:
        //   public
        PeteStatus Status { get; }


        // ----------------
        // | Phone Events |
        // ----------------

        // Description:
        //   Notifies client when state of phone changes.
        // Scope:
        //   public
        IPeteStateChangeEvent StateChange { get; set; }

        // Description:
        //   Notifies client when if phone gets a new call.
        // Scope:
        //   public
        INewPeteCallEvent NewCall { get; set; }

		/// <summary>
		/// Raised with an IVoicemailInfo carrying the waiting flag and the read, unread and urgent
		/// counts.
		/// </summary>
		IVoicemailEvent  NewVoicemail { get; set; }
        // Description:
        //   Notifies client when state of status changes.
        // Scope:
        //   public
        IPeteStatusChangeEvent StatusChange { get; set; }

        // Description:
        //   Useful runtime metadata about the phone.        
        // Scope:
        //   Public
        IPeteDiagnostics Diagnostics { get; }

        // ----------------
        // | Call Actions |
        // ----------------

        // Description:
        //     Hangup a call.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Hangup(IPeteCall call);

        // Description:
        //     Pickup a call.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Notes:
        //     For an existing call.
        //     Async.
        void Answer(IPeteCall call);

        // Description:
        //     Dial a number.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Dial(string remote_number);
        
        // Description:
        //     Redial the last dialled number.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Redial();

        // Description:
        //     Hold a call.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Hold(IPeteCall call);

        // Description:
        //     Unhold a call.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Unhold(IPeteCall call);

        // Description:
        //     Park a call.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Park(IPeteCall call, string orbit);

        // Description:
        //     Unpark a call.
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Unpark(string orbit);

        // Description:
        //     Pickup a call
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Pickup(ICallInfo call_info);

        // Description:
        //     Perform blind transfer
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void BlindTransfer(IPeteCall call, string remote_number);

        // Description:
        //     Perform consultative transfer
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void ConsultativeTransfer(IPeteCall held_call);

        // Description:
        //     Create conference call
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Conference();

        // Description:
        //     Send call to another destination before answer
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void Divert(IPeteCall call, string remote_number);

        // Description:
        //     Sets the static number to which all calls should be forwarded
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void SetForward(string remote_number);

        // Description:
        //     Send DTMF to call's outbound leg
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void SendDTMF(IPeteCall call, PeteDTMF dtmf);

        // Description:
        //     Sets Pete to monitor an extension for BLF
        // Scope:
        //     Public
        // Thread:
        //     Any
        // Note:
        //     Async.
        void AddMonitoredExtension(string ext, SubscriptionType subscription_type);
        /// <summary>
        /// Takes the same extension and subscription type that were passed to
        /// AddMonitoredExtension.
        /// </summary>
        void RemoveMonitoredExtension(string ext, SubscriptionType subscription_type);
        /// <summary>
        /// Raised when a monitored line's state changes; the handler receives an IPeteBlf.
        /// </summary>
        IBlfUpdatedEvent BlfUpdated { get; set; }

        // ------------------
        // | Setters/getters |
        // ------------------

        // Description:
        //     Audio settings
        IPeteAudioSettings AudioSettings { get; }

        // Description:
        //     Local music
        // Note:
        //     This is the local audio (file or empty) which plays back when 
        //     a call is on hold.  If null, the silent audio will be played.
        string MusicOnHoldUri { get; set; }
		
		/// <summary>
		/// Extension whose message-waiting notices feed NewVoicemail.
		/// </summary>
		string MWIExtension { get; set;}

        /// <summary>
        /// Low and high bounds of the local media port range; low is expected to be no greater than
        /// high.
        /// </summary>
        int MediaPortRangeLow { get; set; }
        int MediaPortRangeHigh { get; set; }

        PeteLogDetailLevel LoggingDetail { get; set; }

        /// <summary>
        /// When set, gives an explicit proxy endpoint for SIP signalling.
        /// </summary>
        IPEndPoint AdHocSIPProxy { get; set; }

        // -------------
        // | Behaviors |
        // -------------

        bool AllowIncomingCalls { get; set; }

        /// <summary>
        /// SIP profile applied to this phone.
        /// </summary>
        ISipProfile SipProfile { get; set; }
    }
	
    // Description:
    //   Basic call state enum.
    // Scope:
    //   public
    // Concurrency:
    //   Thread-agnostic.
    [ComVisible(true)]
    public enum PeteCallState
    {
        Dialtone,
        Ringing,
        Active,
        Held,
        Terminated
    }

	// Description:
    //    Represents a single call and all it's legs
    [ComVisible(true)]
    [Guid("CCCA7C9D-3970-45d8-B56B-D974953FEE73")]
    public interface IPeteCall : IPeteCapabilityQueryable
    {
        /// <summary>
        /// Identifies the call; GetCall can be used to reach its subordinate calls by index.
        /// </summary>
        int Id { get; }
        PeteCallState State { get; }
        IPeteCallStateChangeEvent StateChange { get; set; }
        /// <summary>
        /// Uses PeteCallDirection, not IPeteCallDirection; the two enums differ in their third
        /// member.
        /// </summary>
        PeteCallDirection Direction { get; }

        // Description:
        //   How many subordinate calls does this element have?  This is useful
        //   when we're in a consult state -- there will be at least 2 calls.
        // Scope:
        //   public
        int CallCount { get; }

        // Description:
        //   Given the index of this call, find it.
        // Scope:
        //   public
        IPeteCall GetCall(int i);

        /// <summary>    This property is specifically intended to be used from within
        /// the IIsInConferenceChangeEvent interface implementation in
        /// PeteCall; the idea being that whenever a call is despawned
        /// from a conference, client code needs a way of detecting the fact
        /// without attempting any casting.</summary>
        /// <returns>    boolean True indicates that this instance is part of a
        /// conference.</returns>
         bool IsInConference { get; }

        /// <summary>    This property is specifically intended to be used from   within
        /// the IIsInConferenceChangeEvent interface implementation in
        /// PeteCall; the idea being that whenever a call is spawned
        /// or despawned from a conference, client code needs a way
        /// of obtaining the conference master through the call
        /// itself.</summary>
        /// <returns>    IPeteCall The master</returns>
         IPeteCall ConferenceMaster { get; }

        // ---------------
        // | Call events |
        // ---------------

        IIsInConferenceChangeEvent IsInConferenceChange { get; set; }
        /// <summary>
        /// Raised when the conference master this call reports through ConferenceMaster changes.
        /// </summary>
        IConferenceMasterUpdateEvent ConferenceMasterUpdate { get; set; }


        // ----------------
        // | Call actions |
        // ----------------

        // Description:
        //   Current remote number, if known.
        //   This could be the static value we dial, or the remote
        //   caller's SIP uri.
        // Scope:
        //   public
        string RemoteNumber { get; }

        /// <summary>
        /// Alias shown for the remote party, separate from RemoteNumber.
        /// </summary>
        string RemoteCallerAlias { get; }

        // Description:
        //   Name contained in the To heder for this call
        // Scope:
        //   public
        string ToName { get; }

        // Description:
        //   Helper for CS2K method of testing for an incoming intra-cluster call
        // Scope:
        //   public
        string Cs2000RemotePartyId { get; }

        // Description:
        //   Provides a way for clients to see the remote number change (and for
        //   any other reason).
        // Scope:
        //   public
        IRemoteNumberChangedEvent RemoteNumberChanged { get; set; }

        // Description:
        //   Gets duration since call's creation
        // Scope:
        //   public
        int CallDurationSeconds { get; }

        // true = muted
        bool Muted { get; set; }

        // Description:
        //   Indicates how / if implementing software should answer this call.
        AnswerMode AutoAnswerRequest { get; }

        // Description:
        //   Useful runtime metadata about a particular call.        
        // Scope:
        //   Public
        IPeteCallDiagnostics Diagnostics { get; }
    }
    /// <summary>
    /// ConferenceMaster marks the call object that represents a whole conference rather than a
    /// single leg.
    /// </summary>
    [ComVisible(true)]
    public enum PeteCallDirection
    { 
        Incoming,
        Outgoing,
        ConferenceMaster
    }


    // Description:
    //    Normal MWI indication
    [Guid("1967A092-5348-44de-A5E2-CB3DDB08DA3B")]
    [ComVisible(true)]
    public interface IVoicemailInfo
    {
        bool MsgWaiting { get; }
        /// <summary>
        /// Member name is part of the COM contract, so its spelling cannot change without breaking
        /// clients.
        /// </summary>
        int UnreadMsgCcount { get; }
        int OldMsgCount { get; }
        int UrgentUnreadMsgCount { get; }
        int UrgentOldMsgCount { get; }
    }       
        
                
    [ComVisible(true)]
    public enum PeteDTMF
    {
        /// <summary>
        /// Each value is the character code of its key, so a cast to char gives the digit or symbol
        /// to send.
        /// </summary>
        Zero = '0',
        One = '1',
        Two = '2',
        Three = '3',
        Four = '4',
        Five = '5',
        Six = '6',
        Seven = '7',
        Eight = '8',
        Nine = '9',
        /// <summary>
        /// Only the twelve keypad keys are listed; A to D tones cannot be expressed.
        /// </summary>
        Asterisk = '*',
        Hash = '#'
    }

    [ComVisible(true)]
    public enum PeteLogDetailLevel
    {
        /// <summary>
        /// None, Basic and Extended run from least to most detail.
        /// </summary>
        None,
        Basic,
        Extended,
    }

    [Guid("B677BB67-9A40-41e7-B131-48C053298393")]
    [ComVisible(true)]
    public interface IPeteDiagnostics
    {
        string GetStateSnapshotAsText();
    }

    [Guid("2719E0C8-74AC-4f69-B559-58BC16DF8E36")]
    [ComVisible(true)]
    public interface IPeteBlf
    {
        string MonitoredUrl { get; }
        PeteBlfSummary Summary { get; }
        int CallInfoCount { get; }
        ICallInfo GetCallInfo(int i);
    }

    [Guid("63E480E0-99AC-4c7a-902F-7504F5B68B40")]
    [ComVisible(true)]
    public interface IPeteCallDiagnostics
    {
        string GetStateSnapshotAsText();
    }

    /// <summary>
    /// Separate from PeteCallDirection; its third member is Conferenced, and values are not
    /// interchangeable by name.
    /// </summary>
    [ComVisible(true)]
    public enum IPeteCallDirection
    {
        Incoming,
        Outgoing,
        Conferenced
    };

	/// <summary>
	/// Hidden from COM, so COM clients read AnswerMode via AutoAnswerRequest instead.
	/// </summary>
	[ComVisible(false)]
    public enum PeteAutoAnswerSetting
    {
        Disabled,
        Enabled,
        PrivilegedCallsOnly
    }

    [Guid("9C186615-B441-45e9-975B-1B86852401D1")]
    [ComVisible(true)]
    public interface IPeteCallStateChangeEvent
    {
        /// <summary>
        /// Receives both states so a handler can react to specific transitions, for example Ringing
        /// to Active.
        /// </summary>
        void HandleStateChange(PeteCallState old_state, PeteCallState new_state);
    }

    [Guid("47BC1610-0EDB-4c03-A48F-CA13903035B9")]
    [ComVisible(true)]
    public interface IPeteCapabilitiesChangeEvent
    {
        void HandleCapabilitiesChanged(PeteCapabilities new_capabilities);
    }


    [ComVisible(true)]
    [Guid("D2743EA1-33E3-4380-9FF3-81ADA1F7E43B")]
    public interface IPeteCapabilityQueryable
    {
        /// <summary>
        /// Returns the operations allowed right now as a PeteCapabilities bit set.
        /// </summary>
        PeteCapabilities QueryCapabilities();
        /// <summary>
        /// Raised when the set returned by QueryCapabilities changes.
        /// </summary>
        IPeteCapabilitiesChangeEvent CapabilitiesChange { get; set; }
    }

    /// <summary>
    /// No Guid is given here, unlike the other event interfaces.
    /// </summary>
    [ComVisible(true)]
    public interface IPeteStateChangeEvent
    {
        void HandleStateChange(PeteState old_state, PeteState new_state);
    }


    [Guid("FA89D535-CB2A-492d-88CA-119F7313D5DF")]
    [ComVisible(true)]
    public interface IPeteStatusChangeEvent
    {
        void HandleStatusChange(PeteStatus old_status, PeteStatus new_status);
    }

    [ComVisible(true)]
    [Guid("DAD6BC29-0D69-409f-A253-26D039357FE0")]
    public interface IRemoteNumberChangedEvent
    {
        /// <summary>
        /// Receives the new remote number only; the previous value is not passed.
        /// </summary>
        void HandleRemoteNumberChanged(string new_val);
    }


	[Guid("2A192242-E706-4903-B5CF-F1A5E37D5ADE")]
    [ComVisible(true)]
    public interface IVoicemailEvent
    {
        void HandleVoicemail(IVoicemailInfo voicemail_info);
    }

    /// <summary>
    /// Flags: values combine with bitwise OR, for example Dial | Hangup = 0x03; test one with (caps
    /// &amp; Hold) != 0.
    /// </summary>
    [Flags]
    [ComVisible(true)]
    public enum PeteCapabilities
    {
        Empty = 0,
        Dial = 0x01,
        Hangup = 0x02,
        BlindTransfer = 0x04,
        ConsultativeTransfer = 0x08,
        Divert = 0x10,
        Unhold = 0x20,
        Hold = 0x40,
        SendDtmf = 0x80,
        Pickup = 0x100,
        Answer = 0x200,
        Unpark = 0x400,
        Conference = 0x800,

        /// <summary>
        /// Values from here are not in ascending order: CallForward is 0x20000 while Mute and
        /// Unmute are 0x8000 and 0x10000.
        /// </summary>
        Initialize = 0x1000,
        Uninitialize = 0x2000,
        Redial = 0x4000,
        /// <summary>
        /// Any new flag needs an unused single bit; the highest used so far is 0x20000.
        /// </summary>
        CallForward = 0x20000,
        Mute = 0x8000,
        Unmute = 0x10000
    }

    [ComVisible(true)]
    public enum PeteBlfCallState
    {
        EarlyAlerting,
        Active
    }

    /// <summary>
    /// A Guid on an enum has no COM effect the way it does on an interface.
    /// </summary>
    [Guid("7736C19B-BFE6-4aec-A415-36C824A01C28")]
    [ComVisible(true)]
    public enum PeteBlfSummary
    {
        Offline,
        Idle,
        Busy,
        Alerting,
        CallWaiting
    }
    [ComVisible(true)]
    public enum SubscriptionType
    {
        /// <summary>
        /// Kind of subscription used to monitor an extension; removal needs the same kind as was
        /// added.
        /// </summary>
        Rls, Dialog, Presence
    }
}
