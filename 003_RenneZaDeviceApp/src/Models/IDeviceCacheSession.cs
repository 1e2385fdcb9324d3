namespace RenneZa.Device.App.Models;

/// <summary>
/// Groups the discovered and connected device sessions and exposes every device across them.
/// </summary>
public interface IDeviceCacheSession
{
    IDiscoveredDeviceSession DiscoveredDeviceSession { get; }

    IConnectedDeviceSession ConnectedDeviceSession { get; }

    IEnumerable<DeviceModel> AllDevices { get; }
    /// <summary>
    /// Each entry pairs an IP address with a username for a device that is rebooting.
    /// </summary>
    List<(string ipAddress, string username)> RebootingList { get; set; }
}
