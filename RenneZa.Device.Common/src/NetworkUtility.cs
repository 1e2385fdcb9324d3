/*
 * Resolves an IP address string to a MAC address through the ARP table and formats it as
 * colon-separated uppercase hex pairs.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ArpLookup;

namespace RenneZa.Device.Common;

public class NetworkUtility
{
    public static async Task<string> GetMacAddress(string ipAddress)
    {
        if (ipAddress is null)
        {
            return null;
        }

        // Malformed text makes Parse throw; only null input returns null early.
        var ip = IPAddress.Parse(ipAddress);

        // In windows, the ARP table will not be updated unless we first ping the ip
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var ping = new Ping();
            _ = await ping.SendPingAsync(ip).ConfigureAwait(false);
        }

        PhysicalAddress mac = await Arp.LookupAsync(ip).ConfigureAwait(false);
        // A null lookup result gives null; otherwise each byte becomes two hex digits, so bytes
        // 0x0A and 0xFF give "0A:FF".
        return mac is null ? null : string.Join(":", mac.GetAddressBytes().Select(z => z.ToString("X2")).ToArray());
    }
}
