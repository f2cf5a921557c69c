/*
 * Declares a parameterless transaction callback and a callback that receives a changed remote
 * number id.
 */
using System;

using Independentsoft.Sip;

using ZentaTor.APE.Misc;

namespace ZentaTor.APE.Flows.CallManagement
{
    public delegate void TransactionEvent();
    public delegate void RemoteNumberIdChangedHandler( String new_value );
}
