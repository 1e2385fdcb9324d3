/*
 * Describes a device as discovery and its consumers see it: identity, network address, family
 * support, selection and status.
 */
namespace RenneZa.Device.Common;

public interface IDevice
{
    string DisplayName { get; set; }
    string? Family { get; set; }
    string Id { get; set; }
    string IPAddress { get; set; }

    /// <summary>
    /// Returns true if this device's family (pass) matches the family (pass) of the device being programmed.
    /// </summary>
    bool IsSupported { get; set; }
    bool IsSelected { get; set; }
    DateTime? LastSeen { get; set; }
    string? MACAddress { get; set; }
    /// <summary>
    /// The MAC as found, before colon formatting; discovery fills it with the separator-free form.
    /// </summary>
    string? UnformattedMACAddress { get; set; }
    int? Port { get; set; }

    DeviceStatus Status {  get; set; }
}
