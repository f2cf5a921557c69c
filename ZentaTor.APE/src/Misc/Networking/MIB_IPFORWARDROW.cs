using System;
using System.Runtime.InteropServices;

namespace ZentaTor.APE.Misc.Networking
{

    #region MIB_IPFORWARDROW
    /// <summary>
    /// Stores information about a particular Ip route entry.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    internal struct MIB_IPFORWARDROW
    {
        /// <summary>
        /// Every field is marshalled as a 4-byte unsigned value, so the signed Int32 fields get the
        /// same bits. Read large values as unsigned. The layout is sequential, so field order and
        /// count may not change.
        /// </summary>
        [MarshalAs( UnmanagedType.U4 )]
        public UInt32 dwForwardDest;      // destination IP address 
        [MarshalAs( UnmanagedType.U4 )]
        public UInt32 dwForwardMask;      // destination IP mask
        /// <summary>
        /// Must stay in place even if unread, so later fields keep their offsets.
        /// </summary>
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardPolicy;     // -no used by win2k-
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardNextHop;    // IP address of the gateway
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardIfIndex;    // index of local interface
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardType;       // route type 
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardProto;      // Routing protocol
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardAge;        // age of the route
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardNextHopAS;  // autonomous system
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardMetric1;    // protocol-specific metric for the route
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardMetric2;    // protocol-specific metric for the route
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardMetric3;    // protocol-specific metric for the route
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardMetric4;    // protocol-specific metric for the route
        [MarshalAs( UnmanagedType.U4 )]
        public Int32 dwForwardMetric5;    // protocol-specific metric for the route
    }
    #endregion
}
