/*
 * Wraps an IDevice as an ISupportedDevice by copying its name, addresses, family, status and
 * last-seen time. Every other property starts at its default, and get-only ones such as
 * RegistrationStatus are never set by this class.
 */
namespace RenneZa.Device.Common;

public class XSeriesDevice : ISupportedDevice
{
    /// <summary>
    /// Each instance has its own single-permit semaphore, so at most one holder works on this
    /// device at a time.
    /// </summary>
    public SemaphoreSlim DeviceSemaphore { get; set; } = new(1, 1);

    /// <summary>
    /// Values are copied once, so later changes to the source device are not seen here.
    /// </summary>
    public XSeriesDevice(IDevice device)
    {
        this.DisplayName = device.DisplayName;
        this.IPAddress = device.IPAddress;
        this.MACAddress = device.MACAddress;
        this.UnformattedMACAddress = device.UnformattedMACAddress;
        this.Family = device.Family;
        this.Status = device.Status;
        this.LastSeen = device.LastSeen;
    }

    public string DisplayName { get; set; }
    public string IPAddress { get; set; }
    public string MACAddress { get; set; }
    public string Id { get; set; }
    public bool IsSupported { get; set; }
    public bool IsSelected { get; set; }
    public int? Port { get; set; }
    public bool IsRebootRequired { get; set; }
    public decimal? MiddlewareVersionDecimal { get; }
    public decimal? FirmwareVersionDecimal { get; }
    public RegistrationStatus RegistrationStatus { get; }
    public event Action<AnnouncementStatus>? OnAnnouncementReceived;
    public bool IsAlarmNotified { get; set; }
    public List<IAppParameter> Parameters { get; set; }
    public string UnformattedMACAddress { get; set; }
    public string FirmwareName { get; set; }
    public string FirmwareVersion { get; set; }
    public string MiddlewareVersion { get; set; }
    public byte? ProductCode { get; set; }
    public string Family { get; set; }
    public DeviceStatus Status { get; set; }
    public DateTime? LastSeen { get; set; }
}
