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
    /// Each entry pairs the MAC and the IP address of a device that is rebooting.
    /// </summary>
    List<(string MacAddress, string IpAddress)> RebootingList { get; set; }
}
