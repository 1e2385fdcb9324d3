using System.Net;
using System.Runtime.InteropServices;

namespace RenneZa.Device.App.Services;

/// <summary>
/// Helper class to assist with calling iphlpapi.dll GetIpNetTable from App
/// code.
/// </summary>
public static class IpNetTableHelper
{
    // Import the iphlpapi.dll library and the GetIpNetTable function
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

    // Define the MIB_IPNETROW structure
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPNETROW
    {
        public uint dwIndex;
        public uint dwPhysAddrLen;
        /// <summary>
        /// Fixed at eight bytes to match the native row layout; dwPhysAddrLen gives how many of
        /// these are used.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] bPhysAddr;
        public uint dwAddr;
        public uint dwType;
    }


    /// <summary>
    /// Returns the IPv4 addresses from the system ARP table whose entry holds a non-zero hardware
    /// address; a duplicate address is stored once.
    /// </summary>
    public static HashSet<IPAddress> GetIpNetTableAddresses()
    {
        const int ERROR_SUCCESS = 0;
        const int ERROR_INSUFFICIENT_BUFFER = 122;

        var resultSet = new HashSet<IPAddress>();
        var pdwSize = 0;

        // Determine the required buffer size
        var ret = GetIpNetTable(IntPtr.Zero, ref pdwSize, false);

        // The first call passes no buffer, so a size-too-small result is expected here and only
        // gives the required byte count in pdwSize.
        if (ret != ERROR_SUCCESS && ret != ERROR_INSUFFICIENT_BUFFER)
        {
            throw new InvalidOperationException($"GetIpNetTable failed with error code: {ret}");
        }

        // Allocate the required buffer
        var pIpNetTable = Marshal.AllocCoTaskMem(pdwSize);

        try
        {
            // Call GetIpNetTable again to obtain the data
            ret = GetIpNetTable(pIpNetTable, ref pdwSize, false);

            // The table can grow between the two calls, in which case this second call fails and
            // the method throws rather than retrying.
            if (ret != ERROR_SUCCESS)
            {
                throw new InvalidOperationException($"GetIpNetTable failed with error code: {ret}");
            }

            // Read the number of entries
            var numEntries = Marshal.ReadInt32(pIpNetTable);

            // Point to the first entry
            var pTable = new IntPtr(pIpNetTable.ToInt64() + Marshal.SizeOf(typeof(int)));

            // The buffer starts with a 32-bit entry count followed by packed rows of the
            // marshalled struct size.
            for (var i = 0; i < numEntries; i++)
            {
                // Marshal the current entry to a managed structure
                var ipNetRow = Marshal.PtrToStructure<MIB_IPNETROW>(pTable);

                // Rows with zero-length or all-zero hardware addresses are skipped, so incomplete
                // entries do not count as live hosts.
                if (ipNetRow.dwPhysAddrLen > 0)
                {
                    // valid mac
                    if (ipNetRow.bPhysAddr.Any(x => x != 0))
                    {
                        // dwAddr holds the address in network byte order, and on a little-endian
                        // machine GetBytes gives the octets in the order IPAddress expects.
                        var bytes = BitConverter.GetBytes(ipNetRow.dwAddr);
                        var ipAddress = new IPAddress(bytes);

                        resultSet.Add(ipAddress);
                    }
                }

                // Move to the next entry
                pTable = IntPtr.Add(pTable, Marshal.SizeOf(typeof(MIB_IPNETROW)));
            }
        }
        finally
        {
            // Free the allocated memory
            Marshal.FreeCoTaskMem(pIpNetTable);
        }

        return resultSet;
    }
}
