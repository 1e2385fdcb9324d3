using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

public partial class MultiDeviceEditIPAddressConfigurationViewModel : ViewModelBase
{
    public DeviceIPSettingsViewModel MultiIPSettingsViewModel { get; }

    /// <summary>
    /// The first entry of IpModes is taken to be the static mode.
    /// </summary>
    public bool IsStaticConfigurationSelected => MultiIPSettingsViewModel.IpModes.IndexOf(MultiIPSettingsViewModel.IpMode) == 0;
    
    public MultiDeviceEditIPAddressConfigurationViewModel(DeviceIPSettingsViewModel multiIpSettingsViewModel, IIPRangeService ipRangeService)
    {
        // Multi-program mode is set on the shared settings instance before it is stored and used.
        multiIpSettingsViewModel.IsMultiProgramMode = true;
        MultiIPSettingsViewModel = multiIpSettingsViewModel;

        // Address input is checked as a range, so values like the wildcard built below are
        // accepted.
        MultiIPSettingsViewModel.ValidateIPAddress = ipRangeService.IsValidIPRange;
    }

    public void SetupDefaultIpSettings(DeviceIPSettingsViewModel ipSettings)
    {
        var ipAddress = ipSettings.IpAddress;
        if (ipAddress != null && ipAddress.Contains('.'))
        {
            var parts = ipAddress.Split(".");
            ipAddress = string.Join(".", parts.Take(parts.Length - 1)) + ".*";
        }

        MultiIPSettingsViewModel.IpAddress = ipAddress;
        MultiIPSettingsViewModel.IpMode = ipSettings.IpMode;
        MultiIPSettingsViewModel.Gateway = ipSettings.Gateway;
        MultiIPSettingsViewModel.DnsServer = ipSettings.DnsServer;

        MultiIPSettingsViewModel.SubnetMask = ipSettings.SubnetMask;
        MultiIPSettingsViewModel.SelectedVlan = ipSettings.SelectedVlan;
        MultiIPSettingsViewModel.IdForAllPackets = ipSettings.IdForAllPackets;

        MultiIPSettingsViewModel.PcpForAllPackets = ipSettings.PcpForAllPackets;
        MultiIPSettingsViewModel.PcpForSipPackets = ipSettings.PcpForSipPackets;
        MultiIPSettingsViewModel.PcpForRtpPackets = ipSettings.PcpForRtpPackets;
    }

    [ObservableProperty] private ObservableCollection<DeviceEditIPAddressViewModel> _devicesViewModels = new();
}
