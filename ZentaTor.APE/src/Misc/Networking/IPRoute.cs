/*
 * Holds one routing entry built from a MIB_IPFORWARDROW: destination, mask, first metric and
 * interface index. GetInterfaceIP finds the address bound to that interface by reading the IP
 * address table from IpHlpApi.dll and matching rows by interface index, returning IPAddress.Any
 * when no row matches or any step fails.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ZentaTor.APE.Misc.Networking
{
    public class IPRoute
    {
        public readonly IPAddress Destination;
        public readonly IPAddress Mask;
        public readonly int Metric;

        /// <summary>
        /// Interface index of the route, used only to match rows in the address table.
        /// </summary>
        private int _IfIndex = 0;

        [DllImport("IpHlpApi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int GetIpAddrTable(IntPtr pIpAddrTable,
           [MarshalAs(UnmanagedType.U4)] ref int pdwSize, bool bOrder);

        public IPAddress GetInterfaceIP()
        {
            IntPtr pIpAddrTable = IntPtr.Zero;
            int pdwSize = 0;
            // The first call passes no buffer just to learn the required size in pdwSize; its
            // return value is ignored.
            GetIpAddrTable(IntPtr.Zero, ref pdwSize, false);
            try
            {
                pIpAddrTable = Marshal.AllocHGlobal(pdwSize);
                int retVal = GetIpAddrTable(pIpAddrTable, ref pdwSize, false);
                if (retVal != 0)
                {
                    // A nonzero result from the second call becomes a Win32Exception, which the
                    // catch below turns into IPAddress.Any.
                    throw new Win32Exception(retVal);
                }

                Type type = typeof(MIB_IPADDRROW);

                // Get the number of entries in the table
                int numOfIPRow = Marshal.ReadInt32(pIpAddrTable);
                // The table starts with a 4-byte entry count; the rows follow back to back and are
                // stepped through by the marshaled size of MIB_IPADDRROW.
                IntPtr pIPRow = new IntPtr(pIpAddrTable.ToInt64() + 4);

                while (numOfIPRow-- > 0)
                {
                    MIB_IPADDRROW ipRow = (MIB_IPADDRROW)Marshal.PtrToStructure(pIPRow, type);
                    // The first row with a matching interface index decides, and its dwAddr
                    // becomes the result.
                    if (_IfIndex == ipRow.dwIndex)
                        return new IPAddress(ipRow.dwAddr);

                    pIPRow = new IntPtr(pIPRow.ToInt64() + Marshal.SizeOf(type));
                }
                return IPAddress.Any;
            }
            catch
            {
                // Any failure returns IPAddress.Any; the finally block still frees the buffer.
                return IPAddress.Any;
            }
            finally
            {
                if (pIpAddrTable != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pIpAddrTable);
                }
            }
        }

        internal IPRoute(MIB_IPFORWARDROW ip_fwd_row)
        {
            Destination = new IPAddress(ip_fwd_row.dwForwardDest);
            Mask = new IPAddress(ip_fwd_row.dwForwardMask);
            Metric = ip_fwd_row.dwForwardMetric1;
            _IfIndex = ip_fwd_row.dwForwardIfIndex;
        }
    }
}
