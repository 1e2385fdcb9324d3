using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Writes settings to several devices (OfflineDeviceListMigrationViewModel's list). Online, one
/// editor per parameter gives every device the values changed; offline, each device is given the
/// changes its row already holds (those kept for it while it was offline). IsCompleted tells that
/// every device was written.
/// </summary>
public partial class AdvancedDeviceProgramParameterViewModel(
    IDeviceParameterListService deviceParameterListService,
    IApplicationSettingsService applicationSettingsService,
    IParameterLookupService parameterLookupService,
    IDeviceParameterService deviceParameterService,
    OfflineDeviceListMigrationViewModel offlineDeviceListMigrationViewModel)
    : DeviceParameterListViewModel(deviceParameterListService, applicationSettingsService, parameterLookupService)
{
    private readonly IDeviceParameterService _deviceParameterService = deviceParameterService;

    [ObservableProperty]
    public partial AdvancedProgramDisplayMode DisplayMode { get; set; }

    private bool IsOnlineMode => DisplayMode == AdvancedProgramDisplayMode.OnlineMode;

    public OfflineDeviceListMigrationViewModel OfflineDeviceListMigrationViewModel { get; } = offlineDeviceListMigrationViewModel;

    public override async Task LoadAsync()
    {
        AuthenticatedDevices = OfflineDeviceListMigrationViewModel.FullBaseList.Select(x => x.DeviceModel).ToObservableCollection();
        if (IsOnlineMode)
        {
            GroupedFirmwareParameters = (await _deviceParameterService.GetVersionedParametersForDevices([.. AuthenticatedDevices])).GetOrEmpty().ToObservableCollection();
        }

        await base.LoadAsync();
    }

    protected override Task Write() => IsOnlineMode
        ? base.Write()
        : ProgramAsync(OfflineDeviceListMigrationViewModel.FullBaseList.Where(x => x.Changes.Count > 0).ToList());
}
