/*
 * Carries the device reported by the DeviceDiscovered event.
 */
namespace RenneZa.Device.Common;

public class DiscoveredDeviceEventArgs
{
    public IDevice Device { get; set; }
}
