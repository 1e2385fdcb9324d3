/*
 * Holds what discovery learned about one device. IsSupported is derived from Family each time
 * Family is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneZa.Device.Common;

public class DiscoveredDevice : IDevice
{
    private string? _family;
    /// <summary>
    /// null! only satisfies nullable analysis. The creator must assign DisplayName, Id and
    /// IPAddress.
    /// </summary>
    public string DisplayName { get; set; } = null!;
    public string Id { get; set; } = null!;
    public string IPAddress { get; set; } = null!;
    public int? Port { get; set; }
    public string? MACAddress { get; set; }

    public string? UnformattedMACAddress { get; set; }

    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// Represents the family of this discovered device. Setting this value will determine whether or not the 
    /// device's family matches the supported family of this device (pass).
    /// </summary>
    public string? Family { 
        get
        {
            return _family;
        }
        set
        {
            _family = value;
            // Case-sensitive substring test: "VIK02" gives true, while "vik02", "ZSERIES" and null
            // give false. A direct IsSupported assignment is overwritten the next time Family is
            // set.
            IsSupported = value?.Contains("VIK02") ?? false;
        } }

    public List<IAppParameter>? Parameters { get; set; }
    public bool IsSupported { get; set; }
    public bool IsSelected { get; set; } = false;

    /// <summary>
    /// Starts as UnInitialized. The discovery callbacks create devices with Discovered.
    /// </summary>
    public DeviceStatus Status { get; set; } = DeviceStatus.UnInitialized;

    public override string ToString()
    {
        return $"{DisplayName} - {Id} - {MACAddress} - {IPAddress}";
    }
}
