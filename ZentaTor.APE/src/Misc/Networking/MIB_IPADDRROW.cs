using System;
using System.Runtime.InteropServices;


namespace ZentaTor.APE.Misc.Networking
{

    #region MIB_IPADDRROW
    /// <summary>
    /// Contain information for one IP address mapping to an adapter.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    internal struct MIB_IPADDRROW
    {
        /// <summary>
        /// Sequential layout must match the native row. Field order and sizes may not change.
        /// </summary>
        public UInt32 dwAddr;         // IP address
        public Int32 dwIndex;        // interface index
        public UInt32 dwMask;         // subnet mask
        public Int32 dwBCastAddr;     // broadcast address
        public Int32 dwReasmSize;     // assembly size
        public Int16 unused1;        // not currently used
        public Int16 unused2;        // not currently used
    }
    #endregion
}
