using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

/// <summary>
/// A device entered by its IP address; its family comes from the device once connected.
/// </summary>
public class ManualDeviceEntryModel : IDevice
{
    public Guid Id { get; set; }
    public int Sequence { get; set; }
    public DateTime? LastConnectedDate { get; set; }

    public string DisplayName { get; set; } = string.Empty;
    public string? Family { get; set; }
    string IDevice.Id { get => Id.ToString(); set => Id = Guid.Parse(value); }
    public string IPAddress { get; set; } = string.Empty;
    public bool IsSupported { get; set; }
    public bool IsSelected { get; set; }
    public DateTime? LastSeen { get; set; }
    public string? MACAddress { get; set; }
    public string? UnformattedMACAddress { get; set; }
    public int? Port { get; set; }
    public DeviceStatus Status { get; set; }
}
