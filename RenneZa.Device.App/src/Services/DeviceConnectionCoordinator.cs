/*
 * Keeps a thread-safe set of IP addresses that have a connection underway. A caller claims an
 * address with TryBeginConnection and must release it with EndConnection, or the address stays
 * blocked.
 */
using System.Collections.Concurrent;

namespace RenneZa.Device.App.Services;

public class DeviceConnectionCoordinator : IDeviceConnectionCoordinator
{
    private readonly ConcurrentDictionary<string, DateTime> _activeConnections = new();

    public bool TryBeginConnection(string ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress))
        {
            return true; // Allow empty/null IPs
        }

        // A second claim for the same address returns false until EndConnection removes it.
        return _activeConnections.TryAdd(ipAddress, DateTime.UtcNow);
    }

    public void EndConnection(string ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress))
        {
            return;
        }

        _activeConnections.TryRemove(ipAddress, out _);
    }

    public bool IsConnectionInProgress(string ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress))
        {
            return false;
        }

        return _activeConnections.ContainsKey(ipAddress);
    }
}
