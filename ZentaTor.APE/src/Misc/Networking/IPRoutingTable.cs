using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace ZentaTor.APE.Misc.Networking
{
    /// <summary>
    /// Reads the IPv4 routing table through IpHlpApi (Windows only; elsewhere the call throws and
    /// the caller falls back).
    /// </summary>
    public static class IPRoutingTable
    {
        [DllImport("IpHlpApi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int GetIpForwardTable(IntPtr pIpForwardTable,
           [MarshalAs(UnmanagedType.U4)] ref int pdwSize, bool bOrder);

        /// <summary>
        /// Picks the route to dest with the longest mask, then the lowest metric, and returns the
        /// address of its interface.
        /// </summary>
        public static IPAddress GetDefaultNICByDestinationIpAddress(IPAddress dest)
        {
            // Kept in network byte order, like the row's dwForwardDest and dwForwardMask, so the
            // match below needs no conversion.
            uint destination = BitConverter.ToUInt32(dest.GetAddressBytes(), 0);
            IntPtr table = IntPtr.Zero;
            int size = 0;
            // With a null buffer this call only fills size with the number of bytes needed, so its
            // result is ignored.
            GetIpForwardTable(IntPtr.Zero, ref size, true);
            try
            {
                table = Marshal.AllocHGlobal(size);
                int retVal = GetIpForwardTable(table, ref size, true);
                if (retVal != 0)
                    throw new Win32Exception(retVal);

                IPRoute best = null;
                uint best_mask = 0;
                int rows = Marshal.ReadInt32(table);
                // The table starts with a 4-byte row count, and the rows follow it back to back.
                IntPtr row = new IntPtr(table.ToInt64() + 4);
                for (; rows > 0; rows--, row = new IntPtr(row.ToInt64() + Marshal.SizeOf(typeof(MIB_IPFORWARDROW))))
                {
                    MIB_IPFORWARDROW fwd = (MIB_IPFORWARDROW)Marshal.PtrToStructure(row, typeof(MIB_IPFORWARDROW));
                    if ((destination & fwd.dwForwardMask) != (fwd.dwForwardDest & fwd.dwForwardMask))
                        continue;
                    uint mask = (uint)IPAddress.NetworkToHostOrder((int)fwd.dwForwardMask);
                    if (best == null || mask > best_mask || mask == best_mask && fwd.dwForwardMetric1 < best.Metric)
                    {
                        best = new IPRoute(fwd);
                        best_mask = mask;
                    }
                }
                if (best == null)
                    throw new InvalidOperationException("No route to " + dest);
                return best.GetInterfaceIP();
            }
            finally
            {
                if (table != IntPtr.Zero)
                    Marshal.FreeHGlobal(table);
            }
        }
    }
}
