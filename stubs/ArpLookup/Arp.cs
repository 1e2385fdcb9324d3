// Stand-in for the ArpLookup package (not served here): looks an IPv4 address up in the operating
// system's ARP table. Linux reads /proc/net/arp; other systems answer null, as when no entry exists.
using System.Net;
using System.Net.NetworkInformation;

namespace ArpLookup;

public static class Arp
{
    private const string ArpTablePath = "/proc/net/arp";

    /// <summary>
    /// Returns the hardware address the ARP table holds for the address, or null when there is no
    /// complete entry for it.
    /// </summary>
    public static async Task<PhysicalAddress?> LookupAsync(IPAddress ip)
    {
        if (!OperatingSystem.IsLinux() || !File.Exists(ArpTablePath))
        {
            return null;
        }

        // Columns: IP address, HW type, Flags, HW address, Mask, Device; flag 0x2 marks a complete entry.
        foreach (var line in (await File.ReadAllLinesAsync(ArpTablePath)).Skip(1))
        {
            var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (columns.Length >= 4 && IPAddress.TryParse(columns[0], out var address) && address.Equals(ip)
                && (Convert.ToInt32(columns[2], 16) & 0x2) != 0)
            {
                return PhysicalAddress.Parse(columns[3].Replace(':', '-').ToUpperInvariant());
            }
        }

        return null;
    }
}
