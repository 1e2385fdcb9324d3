/*
 * Fills each device row with the unit (PIC) and IP (MK64) firmware versions found in all firmware
 * indexes, then runs upgrades or bootloader exits on the chosen rows. Each command picks its rows
 * through Devices and skips the run when none qualify. Otherwise it gets an aggregate progress
 * model from the firmware service and hands it to RunAsync, which shows it and waits on it. Unit
 * upgrades use either a local file picked through BrowseUnitFile or each row's NewVersion; IP
 * upgrades take their source from a separate dialog.
 */
using System.Windows.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The firmware update window: per device its current and available unit and IP firmware versions. The
/// selected rows (all rows when none is selected) are upgraded, or taken out of bootloader mode, with one
/// aggregate progress bar.
/// </summary>
public partial class UpgradeFirmwareListViewModel(IDeviceFirmwareService deviceFirmwareService)
    : BaseListViewModel<DeviceFirmwareUpgradeModel>
{
    [ObservableProperty] private ProgressBarViewModel? _progressBarViewModel;
    [ObservableProperty] private bool _reconnectAfterReboot = true;
    [ObservableProperty] private bool _isUnitLocalFileSelected;
    [ObservableProperty] private string? _unitLocalFilePath;

    /// <summary>
    /// Evaluated afresh on every read and copied with ToList, so a command works on the rows
    /// selected at that moment.
    /// </summary>
    private List<DeviceFirmwareUpgradeModel> Devices =>
        (SelectedFilteredBaseList.Count > 0 ? SelectedFilteredBaseList : FullBaseList).ToList();

    public override async Task LoadAsync()
    {
        // The online index is null when the firmware server could not be reached.
        var informations = (await deviceFirmwareService.GetAllFirmwareIndexes())
            .Where(x => x is not null).SelectMany(x => x.FirmwareInformations).ToList();
        // PIC versions are matched to the row's firmware name, while every MK64 entry is offered
        // to every row whatever its model.
        foreach (var row in FullBaseList)
        {
            SetAvailableVersions(row.FirmwareUpgradeModel, informations
                .Where(x => x.Type == FirmwareType.PIC && x.Name == row.DeviceModel.FirmwareName));
            SetAvailableVersions(row.MiddlewareUpgradeModel, informations.Where(x => x.Type == FirmwareType.MK64));
        }
    }

    /// <summary>The distinct versions, newest first; the newest is chosen unless a version already is.</summary>
    private static void SetAvailableVersions(FirmwareUpgradeModel model, IEnumerable<FirmwareUpgradeInformation> informations)
    {
        // Example: "1.9", "1.10", "1.10" and "beta" become 1.10, 1.9, beta. Text that Version
        // cannot parse, including a "V" prefix, sorts last as a null key.
        model.AvailableVersions.Clear();
        model.AvailableVersions.AddRange(informations.Select(x => x.Version).OfType<string>().Distinct()
            .OrderByDescending(x => Version.TryParse(x, out var version) ? version : null));
        // An existing NewVersion is kept even when it is missing from the fresh list.
        model.NewVersion ??= model.AvailableVersions.FirstOrDefault();
    }

    public ICommand BrowseUnitFileCommand => CreateCommand(BrowseUnitFile);

    private async Task BrowseUnitFile()
    {
        var result = await TopLevelHelper.GetTopLevel().StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Unit Firmware File",
            FileTypeFilter = [new FilePickerFileType("Unit Firmware file") { Patterns = ["*.hex"] }, FilePickerFileTypes.All]
        });
        // A cancelled picker returns no files and leaves the previous choice in place.
        if (result.Count > 0)
        {
            UnitLocalFilePath = result[0].Path.LocalPath;
            IsUnitLocalFileSelected = true;
        }
    }

    public ICommand UpgradeUnitFirmwareCommand => CreateCommand(UpgradeUnitFirmware);

    /// <summary>From the local file when chosen, otherwise each device's chosen version from the indexes.</summary>
    public async Task UpgradeUnitFirmware()
    {
        // Rows without a chosen version are dropped only for the download source; a local file
        // goes to every row in Devices.
        var devices = IsUnitLocalFileSelected ? Devices : Devices.Where(x => x.FirmwareUpgradeModel.NewVersion != null).ToList();
        if (devices.Count == 0)
            return;

        await RunAsync(await deviceFirmwareService.UpgradeDevicesFirmware(devices, ReconnectAfterReboot,
            IsUnitLocalFileSelected ? UnitFirmwareSource.LocalFile : UnitFirmwareSource.DownloadFromZenvizo, UnitLocalFilePath));
    }

    public ICommand UpgradeIpFirmwareCommand => CreateCommand(async () =>
    {
        IpFirmwareSourceSelectionViewModel? source = null;
        // The callback stores the dialog's view model. The upgrade runs only when that model was
        // received and reports IsCompleted.
        await Ioc.Default.GetRequiredService<IpFirmwareSourceSelectionWindow>()
            .ShowWithActiveWindow<IpFirmwareSourceSelectionViewModel>(viewModel => source = viewModel);
        if (source is { IsCompleted: true })
            await UpgradeIpFirmware(source);
    });

    /// <summary>From the source chosen in the IP firmware source dialog.</summary>
    public async Task UpgradeIpFirmware(IpFirmwareSourceSelectionViewModel source)
    {
        // Only the download source needs a NewVersion per row; other sources go to every row in
        // Devices.
        var devices = source.SelectedSource == IpFirmwareSource.DownloadFromZenvizo
            ? Devices.Where(x => x.MiddlewareUpgradeModel.NewVersion != null).ToList()
            : Devices;
        if (devices.Count == 0)
            return;

        await RunAsync(await deviceFirmwareService.UpgradeDevicesMiddleware(devices, ReconnectAfterReboot, source.SelectedSource,
            source.LocalFilePath, source.CustomServerUrl, source.CustomServerPort));
    }

    public ICommand ExitBootloaderModeCommand => CreateCommand(ExitBootloaderMode);

    public async Task ExitBootloaderMode()
    {
        // Nothing is started, and no progress bar is shown, when there are no rows.
        if (Devices.Count > 0)
            await RunAsync(deviceFirmwareService.ExitDevicesBootloaderMode(Devices));
    }

    private async Task RunAsync(AggregateProgressBarModel model)
    {
        // The progress bar is replaced before the wait so that it tracks this run. The method then
        // waits on ProgressBarService.WhenAllAsync for the model, without cancellation.
        ProgressBarViewModel = CreateProgressBarViewModel(model);
        await ProgressBarService.WhenAllAsync(model, CancellationToken.None);
    }
}
