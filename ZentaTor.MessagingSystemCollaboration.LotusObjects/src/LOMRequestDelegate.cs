/*
 * Signature of queued work: any number of untyped arguments, no result.
 */
using System;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public delegate void LOMRequestDelegate(params Object[] parameters);
}
