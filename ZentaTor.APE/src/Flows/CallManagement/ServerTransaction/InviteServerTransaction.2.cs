/*
 * Declares a callback that takes a Refer-To header and a referrer string, and the states of an
 * INVITE server transaction.
 */
using System;

using Independentsoft.Sip;

namespace ZentaTor.APE.Flows.CallManagement.ServerTransaction
{
    public delegate void InviteReplacesRequestCallback( ReferTo refer_to, String referred_by );

	public enum InviteServerTransactionState
    {
        Initialization,
        Progress,	/* We have provisionally responded. */
    }
}
