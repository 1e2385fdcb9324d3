using System;

namespace RenneZa.Device.Common;

/// <summary>
/// Base shape shared by every device found on the network, before any family-specific behaviour is
/// attached.
/// </summary>
public interface IDevice
{
    string DisplayName { get; set; }
    string IPAddress { get; set; }
    string MACAddress { get; set; }
    string UnformattedMACAddress { get; set; }
    string Family {get; set; }
    DeviceStatus Status { get; set; }
    DateTime? LastSeen {get; set;}
}
