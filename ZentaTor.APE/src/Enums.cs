using System;
using System.Runtime.InteropServices;
using ZentaTor.LogUtils;

namespace ZentaTor.APE
{
    #region ZentaTor Namespace Enumerations
    // LogUtils enumerations
    [ EventLogCategoryAttribute ]
    public enum ApeLogCategories : short
    {
        /// <summary>
        /// Values follow declaration order from 0, so reordering changes the categories written to
        /// the log.
        /// </summary>
        Critical_error,
        Startups_and_teardowns,
        Extended_program_logic_logging,
        Basic_level_warnings,
        Extended_level_noncritical_errors,
        // The parts of the agent that write to the log.
        APE,
        ApeModule,
        CALLCONTROL_SIP,
        CategoryApe,
        Flows,
        FlowsPresenceClient,
        FlowsSubscriptionManagementClient,
        GENERAL,
        MainApeRelated,
        Other,
        ProcessControl,
        Rtp,
        SIPProtocol,
        SUBSCRIBER,
        SessionManagement,
        SipTransactionLayer,
        Subscriptions,
        Unsorted,
        Warning,
        ZentaTor
    }

    /// <summary>
    /// COM-visible with values from declaration order. UnRegistered is also the default value.
    /// </summary>
    [ComVisible( true )]
	public enum ApeState
    {
        UnRegistered,       // initial state, it is set only during construction (cannot occur during runtime)
        Registered,         // set in the session task thread
        TryingToRegister    // set in the session task thread
    };

	/// <summary>
	/// APE events delegate.
	/// </summary>
    public delegate void CallActivityEventHandler( Flows.CallManagement.SipCall call, CallActivityType event_type );
        
	public enum CallActivityType
	{
		/// <summary>
		/// Occurs, when call state has been changed.
		/// </summary>
		StateChanged,

		/// <summary>
		/// Occurs, when ringback tone should be started.
		/// </summary>
		StartRingbackTone,

		/// <summary>
		/// Occurs, when ringback tone should be stopped.
		/// </summary>
		StopRingbackTone,

		/// <summary>
		/// Occurs, when incoming call message with valid profile has been received.
		/// </summary>
		StartRingtone,

		/// <summary>
		/// Occurs, when ringtone shoud be stopped.
		/// </summary>
		StopRingtone
	}
    
	/// <summary>
    /// APE registration error information.
	/// </summary>
    [ComVisible( true )]
    public enum RegistrationError
    {
        /// <summary>
        /// No registration error occured.
        /// </summary>
        Success,
		
        /// <summary>
        /// The authentication process failed because the user specified incorrect login credentials.
        /// </summary>
        WrongCredentials,
		
        /// <summary>
        /// Someone is attempting to register from behind a firewall you have not authorized, or is spoofing the IP address of a remote device to hide the true origination of the request.
        /// </summary>
        Forbidden,
		
        /// <summary>
        /// Network is unreachable.
        /// </summary>
        NetworkUnavailable,

        /// <summary>
        /// Unknown reason.
        /// </summary>
        UnknownPermanentError
    }

    /// <summary>
    /// APE delegate to signal registration events.
    /// </summary>
    public delegate void RegistrationActivityEventHandler( ApeState old_ape_state, ApeState new_ape_state, RegistrationError registration_error, String error_text );
	
	/// <summary>
	/// Flags, so modes combine: Subscription | AcceptUnsolicitedNotify is 3, and none (0) means
	/// neither.
	/// </summary>
	[ComVisible( true ), Flags]
	public enum VoicemailSubscriptionMode
	{
		none = 0,
		Subscription = 1,
		AcceptUnsolicitedNotify = 2
	}

    #endregion
}
