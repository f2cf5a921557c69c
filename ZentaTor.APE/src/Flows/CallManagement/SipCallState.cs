/*
 * Enumerates a SIP call's direction and its states, both exposed to COM.
 */
using System.Runtime.InteropServices;

namespace ZentaTor.APE.Flows.CallManagement
{
	[ComVisible( true )]
	public enum SipCallDirection
	{
		Incoming,
		Outgoing
	}

	[ComVisible( true )]
	public enum SipCallState
	{
		Early,
		Active,
		Terminated,
		Held
	}
}
