/*
 * Wraps an IDevice as a supported RC4A device by copying its display name, addresses, family,
 * status and last-seen time when constructed. The copies are taken once, so later changes to the
 * source device do not show up here.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RenneZa.Device.Common;

public class RC4ADevice : ISupportedDevice
{
    public RC4ADevice(IDevice device)
    {
        DisplayName = device.DisplayName;
        IPAddress = device.IPAddress;
        MACAddress = device.MACAddress;
        UnformattedMACAddress = device.UnformattedMACAddress;
        Family = device.Family;
        Status = device.Status;
        LastSeen = device.LastSeen;

        // Only DiscoveredDevice carries a port; for any other IDevice, Port stays null.
        if (device is DiscoveredDevice d)
        {
            Port = d.Port;
        }
    }

    public string DisplayName { get; set; }
    public string IPAddress { get; set; }
    public string MACAddress { get; set; }
    public int? Port { get; set; }
    public string Id { get; set; }
    public bool IsSupported { get; set; }
    public bool IsSelected { get; set; }
    public bool IsRebootRequired { get; set; }
    public decimal? MiddlewareVersionDecimal { get; }
    public decimal? FirmwareVersionDecimal { get; }
    public RegistrationStatus RegistrationStatus { get; }
    public event Action<AnnouncementStatus> OnAnnouncementReceived = null!;
    public bool IsAlarmNotified { get; set; }
    public List<IAppParameter> Parameters { get; set; }
    public string UnformattedMACAddress { get; set; }
    public string FirmwareName { get; set; }
    public string FirmwareVersion { get; set; }
    public string MiddlewareVersion { get; set; }
    public byte? ProductCode { get; set; }
    public string Family { get; set; }
    /// <summary>
    /// Each instance gets its own semaphore with an initial and maximum count of 1, so only one
    /// caller at a time can hold it.
    /// </summary>
    public SemaphoreSlim DeviceSemaphore { get; set; } = new(1, 1);
    public DeviceStatus Status { get; set; }
    public DateTime? LastSeen { get; set; }
}
