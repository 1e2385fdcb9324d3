namespace RenneZa.Device.App.Models;

/// <summary>
/// The devices the program knows of: found and not connected, and connected.
/// </summary>
public class DeviceCacheSession(IDiscoveredDeviceSession discoveredDeviceSession, IConnectedDeviceSession connectedDeviceSession)
    : IDeviceCacheSession
{
    public IDiscoveredDeviceSession DiscoveredDeviceSession { get; } = discoveredDeviceSession;
    public IConnectedDeviceSession ConnectedDeviceSession { get; } = connectedDeviceSession;

    public IEnumerable<DeviceModel> AllDevices =>
        DiscoveredDeviceSession.UnconnectedDevices.Concat(ConnectedDeviceSession.ConnectedDevices);

    public List<(string MacAddress, string IpAddress)> RebootingList { get; set; } = [];
}
