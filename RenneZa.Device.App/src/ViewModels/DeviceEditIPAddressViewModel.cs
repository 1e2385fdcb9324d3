using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;
using Version = System.Version;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// One device in the IP address editor: the device and the IP settings it is to get.
/// </summary>
public partial class DeviceEditIPAddressViewModel(
    DeviceIPSettingsViewModel ipSettingsViewModel,
    IGenericDeviceCommunicationService deviceCommunicationService) : ViewModelBase
{
    public DeviceModel DeviceModel { get; set; } = null!;
    public DeviceIPSettingsViewModel IPSettingsViewModel { get; } = ipSettingsViewModel;

    /// <summary>
    /// Reads the device's settings: under DHCP the addresses it last had, otherwise its static ones.
    /// VLAN settings are read where the middleware has them (6.2.6 or newer, as they are written).
    /// </summary>
    public async Task ReadIPSettings()
    {
        var device = (ISupportedDevice)DeviceModel.Device;
        var ipParameters = await deviceCommunicationService.GetIPParameters(device);

        async Task<string?> Read(FirmwareParameter? parameter) =>
            parameter is null ? null : await deviceCommunicationService.GetAsciiParameter(device, parameter, forceRefresh: true);

        var settings = IPSettingsViewModel;
        settings.IpMode = settings.IpModes[await Read(ipParameters.IPMode) == "1" ? 1 : 0];
        settings.IpAddress = await Read(settings.IsDHCP ? ipParameters.LastKnownIpAddress : ipParameters.StaticIpAddress);
        settings.SubnetMask = await Read(settings.IsDHCP ? ipParameters.LastKnownSubnetMask : ipParameters.StaticSubnetMask);
        settings.Gateway = await Read(settings.IsDHCP ? ipParameters.LastKnownGateway : ipParameters.StaticGateway);
        settings.DnsServer = await Read(settings.IsDHCP ? ipParameters.LastKnownDNSServer : ipParameters.StaticDNS);

        if (Version.TryParse(DeviceModel.MiddlewareVersion, out var middlewareVersion) && middlewareVersion >= new Version(6, 2, 6))
        {
            settings.SelectedVlan = settings.VlanOptions[await Read(ipParameters.VlanTaggingEnabled) == "1" ? 1 : 0];
            settings.IdForAllPackets = await Read(ipParameters.VlanIdForAllPackets);
            settings.PcpForAllPackets = await Read(ipParameters.PcpForAllPackets);
            settings.PcpForSipPackets = await Read(ipParameters.PcpForSipPackets);
            settings.PcpForRtpPackets = await Read(ipParameters.PcpForRtpPackets);
        }
    }
}
