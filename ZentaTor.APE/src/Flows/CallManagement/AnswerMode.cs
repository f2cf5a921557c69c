using System;
using System.Runtime.InteropServices;

namespace ZentaTor.APE.Flows.CallManagement
{
    /// <summary>
    /// Flags, so modes combine: AnswerAutomatically | Privileged is 3.
    /// </summary>
    [ComVisible( true ), Flags]
	public enum AnswerMode
	{
        /// <summary>
        /// Don't specify this flag, when you call SipClientTransaction.AnswerCall()
        /// Answer() and other answer(.*) method variants interprete 
        /// NoneSpecified flag as AnswerAutomatically or ModeIsRequirmentOfCall, 
        /// depending upon whether a Require header is present in the INVITE message we're answering.
        /// </summary>
        NoneSpecified = 0, /* Must be set to 0, because GetHashCode() may be used on this instance */

        /// <summary>
        /// Powers of two, so each flag can be tested on its own with a mask.
        /// </summary>
        AnswerAutomatically = 1,
        Privileged = 2,
        ModeIsRequirmentOfCall = 4,
	}
}
