/*
 * Finds IPv4 addresses on the local networks that count as reserved and tests whether an address
 * lies on a directly attached subnet. Both public methods scan only interfaces that are up and not
 * loopback. GetReservedIPAddresses gathers gateway, DNS, DHCP and WINS server addresses plus each
 * subnet's network and broadcast address, the last two built with byte-wise mask arithmetic in the
 * private helpers. IsIPAddressRoutable uses the same arithmetic to compare one address against
 * each interface's subnet.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using NLog;

namespace RenneZa.Device.App.Services;

public static class NetworkInformationHelper
{
    public static HashSet<IPAddress> GetReservedIPAddresses()
    {
        // A HashSet removes duplicates, such as a gateway that is also the DNS server or shared by
        // several interfaces.
        var reservedAddresses = new HashSet<IPAddress>();
        // If anything throws, the error is logged and the addresses collected so far are returned,
        // so the result can be partial.
        try
        {
            // Get all network interfaces
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in networkInterfaces.Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                var ipProps = networkInterface.GetIPProperties();
                foreach (var gateway in ipProps.GatewayAddresses)
                {
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        reservedAddresses.Add(gateway.Address); // Gateway Address
                    }
                }

                foreach (var dnsServer in ipProps.DnsAddresses)
                {
                    if (dnsServer.AddressFamily == AddressFamily.InterNetwork)
                    {
                        reservedAddresses.Add(dnsServer); // DNS Server
                    }
                }

                // DHCP and WINS server lists are read only on Linux or Windows; on other platforms
                // they are not collected.
                if (OperatingSystem.IsLinux() || OperatingSystem.IsWindows())
                {
                    foreach (var dhcpServer in ipProps.DhcpServerAddresses)
                    {
                        if (dhcpServer.AddressFamily == AddressFamily.InterNetwork)
                        {
                            reservedAddresses.Add(dhcpServer); // DHCP Server
                        }
                    }
                }

                if (OperatingSystem.IsLinux() || OperatingSystem.IsWindows())
                {
                    foreach (var winsServer in ipProps.WinsServersAddresses)
                    {
                        if (winsServer.AddressFamily == AddressFamily.InterNetwork)
                        {
                            reservedAddresses.Add(winsServer); // WINS Server
                        }
                    }
                }

                // Network and Broadcast Addresses
                foreach (var unicastAddress in ipProps.UnicastAddresses)
                {
                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var subnetMask = unicastAddress.IPv4Mask;
                        var networkAddress = GetNetworkAddress(unicastAddress.Address, subnetMask);
                        var broadcastAddress = GetBroadcastAddress(unicastAddress.Address, subnetMask);

                        reservedAddresses.Add(networkAddress); // Network Address
                        reservedAddresses.Add(broadcastAddress); // Broadcast Address
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogManager.GetCurrentClassLogger().Error(e, $"Failed to get reserved IP addresses");
        }

        return reservedAddresses;
    }
    
    /// <summary>
    /// Returns true at the first IPv4 interface address whose subnet contains ipAddress. An IPv6
    /// ipAddress never matches because its byte length differs from the mask's.
    /// </summary>
    public static bool IsIPAddressRoutable(IPAddress ipAddress)
    {
        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var networkInterface in networkInterfaces.Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            var ipProps = networkInterface.GetIPProperties();

            foreach (var unicastAddress in ipProps.UnicastAddresses)
            {
                if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    var subnetMask = unicastAddress.IPv4Mask;
                    // Check if the IP is in the same subnet as the local interface
                    if (IsInSameSubnet(unicastAddress.Address, ipAddress, subnetMask))
                    {
                        return true;
                    }
                }
            }
        }

        // If no matching subnet was found, return false
        return false;
    }
    
    private static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
    {
        var addressBytes = address.GetAddressBytes();
        var maskBytes = subnetMask.GetAddressBytes();
        var networkBytes = new byte[addressBytes.Length];

        for (var i = 0; i < addressBytes.Length; i++)
        {
            networkBytes[i] = (byte)(addressBytes[i] & maskBytes[i]);
        }

        return new IPAddress(networkBytes);
    }
    
    private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
    {
        var addressBytes = address.GetAddressBytes();
        var maskBytes = subnetMask.GetAddressBytes();
        var broadcastBytes = new byte[addressBytes.Length];

        for (var i = 0; i < addressBytes.Length; i++)
        {
            // ~ promotes the byte to int, and the cast keeps the low 8 bits. Where the mask byte
            // is 255 the address byte is kept; where it is 0 the result is 255.
            broadcastBytes[i] = (byte)(addressBytes[i] | ~maskBytes[i]);
        }

        return new IPAddress(broadcastBytes);
    }
    
    private static bool IsInSameSubnet(IPAddress address1, IPAddress address2, IPAddress subnetMask)
    {
        var ip1Bytes = address1.GetAddressBytes();
        var ip2Bytes = address2.GetAddressBytes();
        var maskBytes = subnetMask.GetAddressBytes();

        // Different byte lengths, such as IPv4 against IPv6, are treated as different subnets.
        if (ip1Bytes.Length != ip2Bytes.Length || ip1Bytes.Length != maskBytes.Length)
        {
            return false;
        }
        
        for (var i = 0; i < ip1Bytes.Length; i++)
        {
            if ((ip1Bytes[i] & maskBytes[i]) != (ip2Bytes[i] & maskBytes[i]))
            {
                return false;
            }
        }

        return true;
    }
}
