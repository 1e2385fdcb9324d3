/*
 * Edits IP settings for several devices at once. SetupDevices makes one row per device, sorted by
 * address. LoadAsync reads every row and copies the first device's settings into the shared
 * MultiIPSettingsViewModel, turning its address into a last-part wildcard. AssignIPAddresses
 * spreads the shared settings over the rows, with a free address each in static mode, and
 * WriteIPSettings checks every row and writes them all with progress. SetupDevices must run before
 * LoadAsync, since LoadAsync reads the rows it creates.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Comparers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

public partial class MultiDeviceEditIPAddressViewModel : ViewModelBase
{
    private readonly IIPWriteService _ipWriteService;
    private readonly IAvailableIPAddressService _availableIPAddressService;
    private readonly IGenericDeviceCommunicationService _deviceCommunicationService;
    private readonly IApplicationSettingsService _applicationSettingsService;

    public DeviceIPSettingsViewModel MultiIPSettingsViewModel { get; }

    /// <summary>
    /// The first entry of IpModes is taken to be the static mode.
    /// </summary>
    public bool IsStaticConfigurationSelected => MultiIPSettingsViewModel.IpModes.IndexOf(MultiIPSettingsViewModel.IpMode) == 0;
    
    public MultiDeviceEditIPAddressViewModel(DeviceIPSettingsViewModel multiIpSettingsViewModel, IIPRangeService ipRangeService,
        IIPWriteService ipWriteService, IAvailableIPAddressService availableIPAddressService,
        IGenericDeviceCommunicationService deviceCommunicationService, IApplicationSettingsService applicationSettingsService)
    {
        _ipWriteService = ipWriteService;
        _availableIPAddressService = availableIPAddressService;
        _deviceCommunicationService = deviceCommunicationService;
        _applicationSettingsService = applicationSettingsService;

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
    [ObservableProperty] private CollapsibleProgressViewModel? _collapsibleProgressViewModel;
    [ObservableProperty] private bool _isCompleted;

    /// <summary>
    /// One row per device, in address order.
    /// </summary>
    public void SetupDevices(List<DeviceModel> devices)
    {
        var rows = devices.Select(device =>
        {
            // Each row is resolved from the container and given its device before sorting.
            var row = Ioc.Default.GetRequiredService<DeviceEditIPAddressViewModel>();
            row.DeviceModel = device;
            return row;
        }).ToArray();
        // Rows stay in this sorted order, and AssignIPAddresses hands out addresses in the same
        // order.
        Array.Sort(rows, IpAddressComparers.StandardDeviceIpComparer);
        DevicesViewModels = new ObservableCollection<DeviceEditIPAddressViewModel>(rows);
    }

    /// <summary>
    /// Reads every device's settings; the first device's become the shared ones.
    /// </summary>
    public override async Task LoadAsync()
    {
        // All rows read in parallel. If any read throws, Task.WhenAll rethrows and the shared
        // settings are left as they were.
        await Task.WhenAll(DevicesViewModels.Select(x => x.ReadIPSettings()));
        if (DevicesViewModels.FirstOrDefault() is { } first)
        {
            SetupDefaultIpSettings(first.IPSettingsViewModel);
        }
    }

    public ICommand AssignIPAddressesCommand => CreateCommand(AssignIPAddresses);

    /// <summary>
    /// Gives every device the shared settings; in static mode each one gets a free address of the
    /// range (the devices' own addresses count as free, the gateway and DNS server are never given).
    /// </summary>
    private async Task AssignIPAddresses()
    {
        var settings = MultiIPSettingsViewModel;
        // Nothing changes unless the shared settings pass validation.
        if (!settings.Validate())
        {
            return;
        }

        List<IPAddress> addresses = [];
        if (IsStaticConfigurationSelected)
        {
            var ownAddresses = DevicesViewModels.Select(x => x.DeviceModel.IpAddress).ToHashSet();
            // The count asks for one address per device. Addresses are compared as text, so a
            // device address string must match the form IPAddress.ToString produces.
            addresses = await _availableIPAddressService.GetAvailableIPAddressFromIPRange(settings.IpAddress!, DevicesViewModels.Count,
                x => ownAddresses.Contains(x.ToString()), x => x.ToString() == settings.Gateway || x.ToString() == settings.DnsServer);
            // Too few addresses stops before any row is touched, so the rows are never half
            // assigned.
            if (addresses.Count < DevicesViewModels.Count)
            {
                NotifyWarning("Assign IP Addresses", $"Only {addresses.Count} free addresses in {settings.IpAddress} for {DevicesViewModels.Count} devices.");
                return;
            }
        }

        // Row i gets addresses[i]. In non-static modes the rows keep their own addresses and take
        // only the shared fields.
        for (var i = 0; i < DevicesViewModels.Count; i++)
        {
            var row = DevicesViewModels[i].IPSettingsViewModel;
            row.IpMode = settings.IpMode;
            if (IsStaticConfigurationSelected)
            {
                row.IpAddress = addresses[i].ToString();
            }

            row.SubnetMask = settings.SubnetMask;
            row.Gateway = settings.Gateway;
            row.DnsServer = settings.DnsServer;
            row.SelectedVlan = settings.SelectedVlan;
            row.IdForAllPackets = settings.IdForAllPackets;
            row.PcpForAllPackets = settings.PcpForAllPackets;
            row.PcpForSipPackets = settings.PcpForSipPackets;
            row.PcpForRtpPackets = settings.PcpForRtpPackets;
        }
    }

    public ICommand WriteIPSettingsCommand => CreateCommand(WriteIPSettings);

    /// <summary>
    /// Writes each device's settings (it then restarts with them); nothing is written while a
    /// device's settings are wrong (every row is checked and named with its errors).
    /// </summary>
    private async Task WriteIPSettings()
    {
        // Every row is validated, not only up to the first failure, so all problems are listed
        // together.
        var wrongRows = DevicesViewModels.Where(x => !x.IPSettingsViewModel.Validate()).ToList();
        if (wrongRows.Count > 0)
        {
            // One line per wrong device: its display name, then all of its error messages joined
            // by spaces.
            NotifyWarning("IP Settings", string.Join("\n", wrongRows.Select(x => $"{x.DeviceModel.DisplayName}: " + string.Join(" ",
                x.IPSettingsViewModel.GetErrorPropertyNames().SelectMany(name => x.IPSettingsViewModel.GetErrors(name).Cast<string>())))));
            return;
        }

        // The reconnect setting is read once and applied to every device.
        var reconnectOnReboot = (await _applicationSettingsService.GetApplicationSettings()).IsReconnectOnRebootEnabled;
        // Each device's current IP parameters are fetched in parallel and passed with the row's
        // new settings. The write service returns one progress model per device.
        var models = await Task.WhenAll(DevicesViewModels.Select(async x => _ipWriteService.WriteIPSettings(x.DeviceModel,
            await _deviceCommunicationService.GetIPParameters((ISupportedDevice)x.DeviceModel.Device), x.IPSettingsViewModel, reconnectOnReboot)));
        CollapsibleProgressViewModel = CreateCollapsibleProgressViewModel(models.ToList(), "Writing IP settings...", null, "IP settings written");
        // Waits for every device's write to finish, so IsCompleted turns true only after all of
        // them.
        await Task.WhenAll(models.Select(x => ProgressBarService.WhenAllAsync(x, CancellationToken.None)));
        IsCompleted = true;
    }
}
