/*
 * Message-only exception for Lotus access failures, such as server initialisation.
 */
using System;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LotusException : Exception
    {
        public LotusException(string message) : base(message) { }
    }/* end of LotysException */
}
