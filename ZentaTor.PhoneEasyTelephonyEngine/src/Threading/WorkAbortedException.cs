/*
 * An exception with no data or message of its own, recognised only by its type.
 */
using System;

namespace ZentaTor.PhoneEasyTelephonyEngine.Threading
{
    public class WorkAbortedException : Exception
    {
        public WorkAbortedException()
        {
        }
    }
}
