/*
 * Drives the connected-devices page: it keeps each device's offline-cache status,
 * firmware-outdated flag and alternate SIP server flag current, and exposes commands that open
 * device dialogs or run jobs on the selected devices. LoadAsync and Register attach handlers to
 * ConnectedDevices and UnconnectedDevices; each addition to ConnectedDevices starts the offline,
 * firmware and SIP checks in the background, and every change refreshes the discover button. Most
 * commands take SelectedFilteredBaseList and stop when it is empty or holds a unit that is not
 * connected; several then load versioned parameters and show a loading window whose Loaded flag
 * gates the next dialog. Offline cache files are read under the offline migration service's
 * semaphore, and after editing dialogs the page waits on the dialog's CommandSemaphore and re-runs
 * CheckForOfflineMigrations. Reboot, ping-failure and connection-change messages are posted to the
 * UI thread and update device status there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ReactiveUI;
using ReactiveUI.Avalonia;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Models;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels;

public class ConnectedDeviceListViewModel : BaseDeviceListViewModel,
    IRecipient<DeviceConnectionStatusChangedMessage>, IRecipient<IpRebootedMessage>, IRecipient<DevicePingFailedMessage>
{
    private readonly IDeviceParameterService _deviceParameterService;
    private readonly IGenericDeviceCommunicationService _deviceCommunicationService;
    private readonly IOfflineDeviceService _offlineDeviceService;
    private readonly IDeviceFirmwareService _deviceFirmwareService;
    private readonly IOfflineMigrationService _offlineMigrationService;
    private readonly IApplicationSettingsService _applicationSettingsService;

    public ConnectedDeviceListViewModel(IDeviceParameterService deviceParameterService,
        IGenericDeviceCommunicationService deviceCommunicationService,
        ITagService tagService,
        IDeviceCacheSession deviceCacheSession,
        IProjectService projectService,
        IOfflineDeviceService offlineDeviceService,
        IDeviceFirmwareService deviceFirmwareService,
        ICurrentProjectSession currentProjectSession,
        ILicenseSession licenseSession,
        IDeviceCredentialService deviceCredentialService,
        IKeyCredentialService keyCredentialService,
        IOfflineMigrationService offlineMigrationService,
        IUpdateSession updateSession,
        IApplicationSettingsService applicationSettingsService,
        IDeviceConnectionCoordinator connectionCoordinator,
        IDebugService debugService) : base(tagService,
        deviceCacheSession,
        deviceCommunicationService,
        projectService,
        currentProjectSession,
        licenseSession,
        deviceCredentialService,
        keyCredentialService,
        updateSession,
        connectionCoordinator,
        debugService)
    {
        _deviceParameterService = deviceParameterService;
        _deviceCommunicationService = deviceCommunicationService;
        _offlineDeviceService = offlineDeviceService;
        _deviceFirmwareService = deviceFirmwareService;
        _offlineMigrationService = offlineMigrationService;
        _applicationSettingsService = applicationSettingsService;
        ReplaceBaseList(ConnectedDevices);
    }

    #region Callbacks

    /// <summary>
    /// The selection-based flags are computed on each read from SelectedFilteredBaseList and store
    /// nothing, so a change notification for each of them must be raised here whenever the
    /// selection changes, or bound menu items keep their old enabled state.
    /// </summary>
    protected override void OnSelectedCollectionChanged()
    {
        OnPropertyChanged(nameof(IsAnyEmergencyDeviceSelected));
        OnPropertyChanged(nameof(IsAnySelectedAlternateSipServer));
        OnPropertyChanged(nameof(IsAnySelectedEntryCodeDevices));
        OnPropertyChanged(nameof(IsAnySelectedPhoneNumberDevices));
        OnPropertyChanged(nameof(IsAnySelectedWirelessRemoteDevices));
        OnPropertyChanged(nameof(IsAnySelectedEventLogDevices));
        OnPropertyChanged(nameof(IsAnySelectedNeedsSyncDevices));
        base.OnSelectedCollectionChanged();
    }

    /// <summary>
    /// Sets OfflineDeviceStatus for each device in the list from the offline cache files of the
    /// current project, creates a file for devices that have none, and rewrites existing files with
    /// the device's current name, firmware, product code and IP address. With notify set, a warning
    /// is shown for each device whose file holds pending changes.
    /// </summary>
    private async Task CheckForOfflineMigrations(List<DeviceModel> list, bool notify = false)
    {
        // An empty list returns before the semaphore is taken, so the release in the finally block
        // is never reached for it.
        if (list.Count == 0)
        {
            return;
        }

        try
        {
            // The offline migration semaphore keeps this scan from running at the same time as
            // MigrateOfflineChanges reading the cache, or as another scan started by a collection
            // change or project change.
            await _offlineMigrationService.OfflineMigrationSemaphore.WaitAsync();

            List<Dto.OfflineDeviceDto> offlineDeviceCache = await _offlineMigrationService.GetAllOfflineDtos();

            List<Task> tasks = [];

            // GroupJoin pairs each device with every file whose (MAC address, project id) tuple
            // equals (device MAC, SelectedProject id); tuple equality compares both parts, so a
            // file saved under another project does not match. Every device appears once, with an
            // empty group when no file matches.
            foreach ((DeviceModel deviceModel, IEnumerable<Dto.OfflineDeviceDto>? dtos) in list
                .GroupJoin(offlineDeviceCache, x => (x.MacAddress, SelectedProject?.Id), x => (x.MacAddress, x.ProjectModel?.Id), (x, y) => (x, y)))
            {
                List<Dto.OfflineDeviceDto> offlineDtos = dtos.ToList();
                // No file yet: the device is marked NotCached, a new file is built from the device
                // for the current project, and the status moves to NotSynced only after that write
                // has finished.
                if (offlineDtos.Count == 0)
                {
                    deviceModel.OfflineDeviceStatus = OfflineDeviceStatus.NotCached;
                    Dto.OfflineDeviceDto dto = new(deviceModel)
                    {
                        ProjectModel = SelectedProject
                    };

                    string directory = _offlineDeviceService.GetProjectSubDirectory(SelectedProject);
                    // The lambda is invoked at once, so the write starts immediately and its task
                    // joins the others that Task.WhenAll awaits below.
                    tasks.Add(new Func<Task>(async () =>
                    {
                        await _offlineDeviceService.WriteToFile(dto, fileName: $"{dto.Id}.json", subDirectory: directory);
                        deviceModel.OfflineDeviceStatus = OfflineDeviceStatus.NotSynced;
                    })());
                    continue;
                }

                // Status order: Modified wins when any matching file lists changes; otherwise
                // NotSynced when any file has no stored values; otherwise Synced. For example, two
                // files, one with changes and one empty, give Modified.
                if (offlineDtos.Any(x => x.OfflineDeviceChanges.GetOrEmpty().Any()))
                {
                    if (notify)
                    {
                        NotifyWarning("Restore Found", $"Restore settings found {deviceModel.DisplayName}\nRight click Configure > Restore Settings to restore the changes.");
                    }

                    deviceModel.OfflineDeviceStatus = OfflineDeviceStatus.Modified;
                }
                else if (offlineDtos.Any(x => !x.OfflineDeviceValues.GetOrEmpty().Any()))
                {
                    deviceModel.OfflineDeviceStatus = OfflineDeviceStatus.NotSynced;
                }
                else
                {
                    deviceModel.OfflineDeviceStatus = OfflineDeviceStatus.Synced;
                }

                // Every matching file is refreshed with the device's live details and written back
                // under its own project's directory, all writes running in parallel.
                foreach (Dto.OfflineDeviceDto dto in offlineDtos)
                {
                    dto.Name = deviceModel.DisplayName;
                    dto.FirmwareName = deviceModel.FirmwareName;
                    dto.ProductCode = deviceModel.ProductCode;
                    dto.LastConnectedIPAddress = deviceModel.IpAddress;
                    string directory = _offlineDeviceService.GetProjectSubDirectory(dto.ProjectModel);
                    tasks.Add(_offlineDeviceService.WriteToFile(dto, fileName: $"{dto.Id}.json", subDirectory: directory));
                }
            }

            await Task.WhenAll(tasks);
        }
        catch (Exception e)
        {
            // Any failure in reading, matching or writing ends the whole scan with a single error
            // notification; statuses already set stay as they are.
            NotifyError("Offline changes", $"Error: {e.Message}");
        }
        finally
        {
            // Statuses may have changed, so the sync command's enabled state is refreshed before
            // the semaphore is released.
            OnPropertyChanged(nameof(IsAnySelectedNeedsSyncDevices));
            _offlineMigrationService.OfflineMigrationSemaphore.Release();
        }
    }

    /// <summary>
    /// Flags devices whose firmware, or whose IP firmware, is older than the newest entry in the
    /// firmware indexes, builds a tooltip listing the updates, and once per update session shows a
    /// notification that opens the firmware upgrade window.
    /// </summary>
    private async Task CheckForNewVersions(List<DeviceModel> list)
    {
        if (list.Count == 0)
        {
            return;
        }

        List<FirmwareIndex> firmwareIndexes = await _deviceFirmwareService.GetAllFirmwareIndexes();
        // The IP firmware version is taken from the first MK64 (IP image) entry across all indexes.
        // That single version is compared against every device's MiddlewareVersion.
        FirmwareUpgradeInformation? ipFirmware = firmwareIndexes.SelectMany(x => (x?.FirmwareInformations).GetOrEmpty()).FirstOrDefault(x => x.Type == FirmwareType.MK64);
        // Version strings lose every "R" and "V" before parsing, so "R2.1.0" becomes "2.1.0" for
        // System.Version.
        string? ipFirmwareVersion = ipFirmware?.Version?.Replace("R", "")?.Replace("V", "");

        bool found = false;
        // Devices are matched to firmware entries whose Name equals the device's FirmwareName; a
        // device with no matching entry has its flag and tooltip cleared and never reaches the IP
        // firmware comparison below.
        foreach ((DeviceModel? device, IEnumerable<FirmwareUpgradeInformation>? version) in list
            .GroupJoin(firmwareIndexes.Where(x => x is not null).SelectMany(x => x.FirmwareInformations),
                x => x.FirmwareName,
                x => x.Name,
                (x, y) => (x, y)))
        {
            // Cleared first so a device upgraded since the last check loses its flag and tooltip.
            device.IsSoftwareOutdated = false;
            device.SoftwareUpgradeToolTip = null;
            foreach (FirmwareUpgradeInformation firmwareUpgradeInformation in version.GetOrEmpty())
            {
                // Messages are rebuilt for each matching entry and the tooltip is replaced
                // whenever an entry yields any, so with several matches the last entry that
                // produces messages decides the tooltip text.
                List<string> messages = [];

                if (System.Version.TryParse(firmwareUpgradeInformation?.Version?.Replace("R", "")?.Replace("V", ""), out System.Version? firmwareUpgradeInformationVersion))
                {
                    // Only a strictly newer index version counts; for example index "V2.1" against
                    // device "2.0" gives 2.1 > 2.0 and flags the device, while equal versions or a
                    // device version that fails to parse do not.
                    if (System.Version.TryParse(device.FirmwareVersion?.Replace("R", "")?.Replace("V", ""), out System.Version? deviceFirmwareVersion) && firmwareUpgradeInformationVersion > deviceFirmwareVersion)
                    {
                        device.IsSoftwareOutdated = true;
                        messages.Add($"New Firmware Version: {firmwareUpgradeInformation?.Version}");
                        found = true;
                    }
                }

                if (System.Version.TryParse(ipFirmwareVersion, out System.Version? ipFirmwareUpgradeInformationVersion))
                {
                    if (System.Version.TryParse(device.MiddlewareVersion?.Replace("R", "")?.Replace("V", ""), out System.Version? deviceIpFirmwareVersion)
                        && ipFirmwareUpgradeInformationVersion > deviceIpFirmwareVersion)
                    {
                        device.IsSoftwareOutdated = true;
                        messages.Add($"New IP Firmware Version: {ipFirmware?.Version}");
                        found = true;
                    }
                }

                if (messages.Count > 0)
                {
                    // A header and a blank line go first: one message gives "Update Available",
                    // two give "Updates Available", followed by the version lines joined with
                    // newlines.
                    messages.Insert(0, $"Update{(messages.Count > 1 ? "s" : string.Empty)} Available");
                    messages.Insert(1, string.Empty);
                    device.SoftwareUpgradeToolTip = string.Join('\n', messages);
                }
            }
        }

        // ShouldNotify is cleared before the delay so later checks in the same session do not
        // notify again; the one-second wait lets the page settle before the seven-second
        // notification appears.
        if (UpdateSession.ShouldNotify && found)
        {
            UpdateSession.ShouldNotify = false;
            await Task.Delay(1000);
            NotifyWarning("New Firmware Available", "New Firmware or IP Firmware available. \nClick to open firmware upgrade window.",
                () => { UpdateDevicesFirmware(false).FireAndForget(); }, TimeSpan.FromSeconds(7));
        }
    }

    public override async Task LoadAsync()
    {
        // Handlers are attached before base.LoadAsync, so devices added to ConnectedDevices while
        // it runs raise ConnectedDevicesOnCollectionChanged; the full-list checks afterwards run
        // without notify, so no restore warnings come from them.
        UnconnectedDevices.CollectionChanged += UnconnectedDevicesOnCollectionChanged;
        ConnectedDevices.CollectionChanged += ConnectedDevicesOnCollectionChanged;
        UpdateDiscoverCount();
        await base.LoadAsync();

        await CheckForOfflineMigrations(ConnectedDevices.ToList());
        await CheckForNewVersions(ConnectedDevices.ToList());
    }

    private void UnconnectedDevicesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateDiscoverCount();
    }

    /// <summary>
    /// Every change updates the discover count, but only Add actions start the background checks;
    /// removals, moves and resets stop after the count update.
    /// </summary>
    private void ConnectedDevicesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateDiscoverCount();

        if (e.Action != NotifyCollectionChangedAction.Add)
        {
            return;
        }

        List<DeviceModel>? deviceModels = e.NewItems?.Cast<DeviceModel>().ToList();
        if (deviceModels is not { Count: > 0 })
        {
            return;
        }

        // The three checks are started without awaiting and run concurrently; notify is true here,
        // so newly added devices with pending offline changes raise a restore warning.
        CheckForOfflineMigrations(deviceModels, true).FireAndForget();
        CheckForNewVersions(deviceModels).FireAndForget();
        CheckForAlternateSipServers(deviceModels).FireAndForget();
    }

    /// <summary>
    /// Loads versioned parameters for the whole list first, then asks each device in parallel
    /// whether it uses the alternate SIP server and sets IsAlternateServerSet from the answer,
    /// warning once per device that does.
    /// </summary>
    private async Task CheckForAlternateSipServers(List<DeviceModel> list)
    {
        try
        {
            await _deviceParameterService.GetVersionedParametersForDevices(list, null);
            await Task.WhenAll(list.Select(async deviceModel =>
            {
                if (await _deviceCommunicationService.IsAlternateSipServer(deviceModel))
                {
                    deviceModel.IsAlternateServerSet = true;
                    NotifyWarning("Alternate SIP Server",
                        "Alternate SIP Server address is in use by unit\nConfigure Device Parameters or Configure > Revert Sip Server to revert back to primary sip server.");
                }
                else
                {
                    deviceModel.IsAlternateServerSet = false;
                }
            }));
        }
        catch (Exception e)
        {
            // A failure on any device ends the check with one error; devices already answered keep
            // the flag they were given.
            NotifyError("Error", $"Failed to check for alternate sip server: {e.Message}");
        }
    }

    /// <summary>
    /// Detaching the handlers stops collection changes from reaching the page while it is unloaded;
    /// Register attaches them again when it is shown.
    /// </summary>
    public override Task UnloadAsync()
    {
        UnconnectedDevices.CollectionChanged -= UnconnectedDevicesOnCollectionChanged;
        ConnectedDevices.CollectionChanged -= ConnectedDevicesOnCollectionChanged;
        return base.UnloadAsync();
    }

    /// <summary>
    /// Shown again after an unload (its tab was left), the page follows the device lists again.
    /// </summary>
    public override void Register()
    {
        base.Register();
        if (!Loaded)
        {
            return;
        }

        // Removing before adding keeps exactly one subscription per collection, because removing a
        // handler that is not attached does nothing in C# events.
        UnconnectedDevices.CollectionChanged -= UnconnectedDevicesOnCollectionChanged;
        UnconnectedDevices.CollectionChanged += UnconnectedDevicesOnCollectionChanged;
        ConnectedDevices.CollectionChanged -= ConnectedDevicesOnCollectionChanged;
        ConnectedDevices.CollectionChanged += ConnectedDevicesOnCollectionChanged;
        UpdateDiscoverCount();
    }

    private void UpdateDiscoverCount()
    {
        OnPropertyChanged(nameof(DiscoverButtonText));
        OnPropertyChanged(nameof(IsAnyDiscoverableDevice));
    }

    public string DiscoverButtonText => $"Discover Devices ({DiscoverAvailableDevices()} Available)";

    /// <summary>
    /// Counts online unconnected devices whose MAC address is not among the connected ones; a null
    /// MAC is compared as an empty string. For example, connected {A, B} and unconnected {A online,
    /// C online, D offline} give 1.
    /// </summary>
    private int DiscoverAvailableDevices()
    {
        HashSet<string> macAddresses = ConnectedDevices.Select(x => x.MacAddress ?? string.Empty).ToHashSet();
        return UnconnectedDevices.Count(x => !macAddresses.Contains(x.MacAddress ?? string.Empty) && x.IsOnline);
    }

    public bool IsAnyDiscoverableDevice => DiscoverAvailableDevices() > 0;

    #endregion

    #region Commands

    public ICommand OpenDiscoveredDevicesCommand => CreateCommand(OpenDiscoveredDevices);

    /// <summary>
    /// Tags are reloaded after the discovery window closes, since devices may have been connected
    /// from it.
    /// </summary>
    private async Task OpenDiscoveredDevices()
    {
        await Ioc.Default.GetRequiredService<DiscoveredDeviceListWindow>().ShowWithActiveWindow<DiscoveredDeviceListViewModel>();
        await InitializeTagAsync();
    }

    public bool IsAnyEmergencyDeviceSelected => SelectedFilteredBaseList.Any(x => x.IsEmergencyDevice);

    public bool IsAnySelectedAlternateSipServer => SelectedFilteredBaseList.Any(x => x.IsAlternateServerSet);

    public bool IsAnySelectedEntryCodeDevices => SelectedFilteredBaseList.Any(x => x.SupportsEntryCodeDatabase);

    public bool IsAnySelectedPhoneNumberDevices => SelectedFilteredBaseList.Any(x => x.SupportsPhoneNumberDatabase);

    public bool IsAnySelectedWirelessRemoteDevices => SelectedFilteredBaseList.Any(x => x.SupportsWirelessRemotes);

    public bool IsAnySelectedEventLogDevices => SelectedFilteredBaseList.Any(x => x.SupportsEventLog);

    /// <summary>
    /// True only for Modified, the status set when an offline file holds pending changes, so this
    /// gates MigrateOfflineChanges.
    /// </summary>
    public bool IsAnySelectedNeedsSyncDevices => SelectedFilteredBaseList.Any(x => x.OfflineDeviceStatus == OfflineDeviceStatus.Modified);

    public IRelayCommand ConfigureDevicesCommand => CreateCommand(ConfigureDevices);

    /// <summary>
    /// Settings flow used when classic settings are off: load parameters, show the loading window,
    /// and open NewSettingsWindow only when loading finished with Loaded set. ConfigureDevices has
    /// already checked the selection and connection before calling this.
    /// </summary>
    private async Task ConfigureDevicesNewUi()
    {
        List<DeviceModel> devices = SelectedFilteredBaseList.ToList();
        if (devices is not { Count: > 0 })
        {
            return;
        }

        List<GroupedFirmwareParameters>? groupedFirmwareParametersList = await _deviceParameterService.GetVersionedParametersForDevices(devices);

        // A null result from the parameter service ends the command with no dialog shown.
        if (groupedFirmwareParametersList == null)
        {
            return;
        }

        DeviceLoadParameterListWindow loadWindow = Ioc.Default.GetRequiredService<DeviceLoadParameterListWindow>();
        await loadWindow.ShowWithActiveWindow<DeviceLoadParameterListViewModel>(viewModel =>
        {
            viewModel.SetupDevices(devices.ToList());
        });

        // Loaded stays false when loading did not complete, so nothing further opens.
        if (!((DeviceLoadParameterListViewModel)loadWindow.DataContext!).Loaded)
        {
            return;
        }

        NewSettingsWindow window = Ioc.Default.GetRequiredService<NewSettingsWindow>();
        await window.ShowWithActiveWindow<NewSettingsViewModel>(setupViewModelAsync: async viewModel =>
        {
            await viewModel.SetupAsync(new ObservableCollection<DeviceModel>(devices), groupedFirmwareParametersList.ToObservableCollection());
        });

        // Taking and at once releasing the dialog's CommandSemaphore waits until any command still
        // running in it has finished, so the offline status check below sees its results.
        if (window.DataContext is NewSettingsViewModel parameterListViewModel)
        {
            try
            {
                await parameterListViewModel.CommandSemaphore.WaitAsync();
            }
            finally
            {
                parameterListViewModel.CommandSemaphore.Release();
            }
        }

        // Editing may have changed or stored offline data, so statuses are recomputed for the
        // edited devices.
        await CheckForOfflineMigrations(devices);
    }

    private async Task ConfigureDevices()
    {
        List<DeviceModel> devices = SelectedFilteredBaseList.ToList();
        if (devices is not { Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        // The settings are read on every run, so switching the classic settings option takes
        // effect the next time the command runs.
        if (!(await _applicationSettingsService.GetApplicationSettings()).IsClassicSettingsEnabled)
        {
            await ConfigureDevicesNewUi();
            return;
        }

        List<GroupedFirmwareParameters>? groupedFirmwareParametersList = await _deviceParameterService.GetVersionedParametersForDevices(devices);

        if (groupedFirmwareParametersList == null)
        {
            return;
        }

        DeviceLoadParameterListWindow loadWindow = Ioc.Default.GetRequiredService<DeviceLoadParameterListWindow>();
        await loadWindow.ShowWithActiveWindow<DeviceLoadParameterListViewModel>(viewModel =>
        {
            viewModel.SetupDevices(devices.ToList());
        });

        if (!((DeviceLoadParameterListViewModel)loadWindow.DataContext!).Loaded)
        {
            return;
        }

        // One device opens the single-device parameter list; several open the advanced program
        // window in OnlineMode with one DeviceParametersChangedModel per device and no preset
        // changes.
        if (devices.Count == 1)
        {
            DeviceParameterListWindow window = Ioc.Default.GetRequiredService<DeviceParameterListWindow>();
            await window.ShowWithActiveWindow<DeviceParameterListViewModel>(viewModel =>
            {
                viewModel.AuthenticatedDevices = new ObservableCollection<DeviceModel>(devices);
                viewModel.GroupedFirmwareParameters = groupedFirmwareParametersList.ToObservableCollection();
            });

            if (window.DataContext is DeviceParameterListViewModel parameterListViewModel)
            {
                try
                {
                    await parameterListViewModel.CommandSemaphore.WaitAsync();
                }
                finally
                {
                    parameterListViewModel.CommandSemaphore.Release();
                }
            }
        }
        else
        {
            AdvancedDeviceProgramParameterWindow window = Ioc.Default.GetRequiredService<AdvancedDeviceProgramParameterWindow>();
            await window.ShowWithActiveWindow<AdvancedDeviceProgramParameterViewModel>(vm =>
            {
                vm.DisplayMode = AdvancedProgramDisplayMode.OnlineMode;
                devices.Select(x => new DeviceParametersChangedModel
                {
                    DeviceModel = x
                }).ForEach(x => vm.OfflineDeviceListMigrationViewModel.FullBaseList.Add(x));
            });

            if (window.DataContext is AdvancedDeviceProgramParameterViewModel viewModel)
            {
                try
                {
                    await viewModel.CommandSemaphore.WaitAsync();
                }
                finally
                {
                    viewModel.CommandSemaphore.Release();
                }
            }
        }

        await CheckForOfflineMigrations(devices);
    }

    public ICommand MigrateOfflineChangesCommand => CreateCommand(MigrateOfflineChanges);

    /// <summary>
    /// Applies pending offline changes to the selected units through the advanced program window in
    /// OfflineMode, then, if that window completes, clears the applied changes from each offline
    /// file used.
    /// </summary>
    private async Task MigrateOfflineChanges()
    {
        List<DeviceModel> devices = SelectedFilteredBaseList.ToList();
        if (devices is not { Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        // The parameters are loaded for their side effect only; a null result stops the command.
        if (await _deviceParameterService.GetVersionedParametersForDevices(devices) is not {} _)
        {
            return;
        }

        DeviceLoadParameterListWindow loadWindow = Ioc.Default.GetRequiredService<DeviceLoadParameterListWindow>();
        await loadWindow.ShowWithActiveWindow<DeviceLoadParameterListViewModel>(vm =>
        {
            vm.SetupDevices(devices.ToList());
        });

        if (!((DeviceLoadParameterListViewModel)loadWindow.DataContext!).Loaded)
        {
            return;
        }

        AdvancedDeviceProgramParameterWindow window = Ioc.Default.GetRequiredService<AdvancedDeviceProgramParameterWindow>();

        List<Dto.OfflineDeviceDto> offlineDeviceCache;
        try
        {
            // The semaphore is held only while the cache is read, not while the dialog is open, so
            // background scans can run during the dialog.
            await _offlineMigrationService.OfflineMigrationSemaphore.WaitAsync();
            offlineDeviceCache = await _offlineMigrationService.GetAllOfflineDtos();
        }
        finally
        {
            _offlineMigrationService.OfflineMigrationSemaphore.Release(1);
        }

        // Records each model paired with the offline file its changes came from, so those files
        // can be updated after the window closes.
        List<(DeviceParametersChangedModel, Dto.OfflineDeviceDto)> inPlayChanges = [];

        await window.ShowWithActiveWindow<AdvancedDeviceProgramParameterViewModel>(vm =>
        {
            vm.DisplayMode = AdvancedProgramDisplayMode.OfflineMode;
            devices.Select(x =>
            {
                DeviceParametersChangedModel model = new()
                {
                    DeviceModel = x
                };

                // Files are matched by MAC address and the page's project, as CheckForOfflineMigrations
                // does, and only the first file with pending changes is used.
                Dto.OfflineDeviceDto? dto = offlineDeviceCache.FirstOrDefault(o => x.MacAddress == o.MacAddress && o.ProjectModel?.Id == SelectedProject?.Id && o.OfflineDeviceChanges?.Count > 0);
                dto?.OfflineDeviceChanges?.ForEach(p => model.Changes.Add(p));
                if (dto != null)
                {
                    inPlayChanges.Add((model, dto));
                }

                return model;
            }).ForEach(x => vm.OfflineDeviceListMigrationViewModel.FullBaseList.Add(x));
        });

        if (window.DataContext is AdvancedDeviceProgramParameterViewModel viewModel)
        {
            // Files are updated only when the window reports completion; a closed or cancelled
            // window leaves the pending changes in place.
            if (viewModel.IsCompleted)
            {
                foreach ((_, Dto.OfflineDeviceDto offlineDeviceDto) in inPlayChanges)
                {
                    string directory = _offlineDeviceService.GetProjectSubDirectory(offlineDeviceDto.ProjectModel);
                    // The write step has stored the unit's values in the file since it was read; they stay.
                    offlineDeviceDto.OfflineDeviceValues = (await _offlineDeviceService.ReadFromFile<Dto.OfflineDeviceDto>($"{offlineDeviceDto.Id}.json", directory))?.OfflineDeviceValues;
                    // Clearing the changes makes the next CheckForOfflineMigrations mark the
                    // device Synced or NotSynced instead of Modified.
                    offlineDeviceDto.OfflineDeviceChanges = null;
                    await _offlineDeviceService.WriteToFile(offlineDeviceDto, fileName: $"{offlineDeviceDto.Id}.json", subDirectory: directory);
                }
            }

            try
            {
                await viewModel.CommandSemaphore.WaitAsync();
            }
            finally
            {
                viewModel.CommandSemaphore.Release();
            }
        }

        await CheckForOfflineMigrations(devices);
    }

    public IRelayCommand DiagnosticDevicesCommand => CreateCommand(DiagnosticDevices);

    /// <summary>
    /// Loads versioned parameters for the selection, then opens the diagnostic window with one
    /// DiagnosticDeviceModel per selected device.
    /// </summary>
    private async Task DiagnosticDevices()
    {
        AvaloniaList<DeviceModel>? devices = SelectedFilteredBaseList;
        if (devices is not {Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        await _deviceParameterService.GetVersionedParametersForDevices(SelectedFilteredBaseList.ToList());

        await Ioc.Default.GetRequiredService<DiagnosticDeviceListWindow>().ShowWithActiveWindow<DiagnosticDeviceListViewModel>(viewModel =>
        {
            SelectedFilteredBaseList.Select(x => new DiagnosticDeviceModel(x)).ForEach(x => viewModel.FullBaseList.Add(x));
        });
    }


    public IRelayCommand UpdateDevicesFirmwareCommand => CreateCommand(() => UpdateDevicesFirmware(true));

    /// <summary>
    /// With openSelected true (the command) the selection is used and must be connected; with false
    /// (the firmware notification) every device flagged IsSoftwareOutdated in FullBaseList is used
    /// and the connection check is skipped.
    /// </summary>
    private async Task UpdateDevicesFirmware(bool openSelected)
    {
        List<DeviceModel> devices = openSelected ? SelectedFilteredBaseList.ToList() : FullBaseList.Where(x => x.IsSoftwareOutdated).ToList();
        if (devices is not { Count: > 0 } || (openSelected && IsAnySelectedNotConnected()))
        {
            return;
        }

        await Ioc.Default.GetRequiredService<UpgradeFirmwareListWindow>().ShowWithActiveWindow<UpgradeFirmwareListViewModel>(viewModel =>
        {
            viewModel.FullBaseList.AddRange(devices.Select(x => new DeviceFirmwareUpgradeModel(x)));
        });

        // After the upgrade window closes, the version check runs again on the same devices so
        // flags and tooltips follow any new firmware.
        await CheckForNewVersions(devices);
    }

    public IRelayCommand DisconnectDevicesCommand => CreateCommand(DisconnectDevices);

    /// <summary>
    /// Disconnects all selected devices in parallel, stores each returned status, and removes
    /// finished devices from ConnectedDevices in batches on the UI thread.
    /// </summary>
    private async Task DisconnectDevices()
    {
        List<DeviceModel> devices = SelectedFilteredBaseList.ToList();
        if (devices is not { Count: > 0 })
        {
            return;
        }

        List<Task<DeviceModel>> tasks = devices.Select(async deviceModel =>
        {
            deviceModel.DeviceStatus = await _deviceCommunicationService.Disconnect(deviceModel, true);
            return deviceModel;
        }).ToList();

        // Completed disconnects are merged and buffered: a batch is emitted after 100 ms or once
        // 50 devices are collected, whichever comes first; empty batches are dropped and the
        // removal runs on the Avalonia synchronization context.
        tasks.Select(x => x.ToObservable())
            .Merge()
            .Buffer(TimeSpan.FromMilliseconds(100), 50)
            .Where(x => x.Count > 0)
            .ObserveOn(new AvaloniaSynchronizationContext())
            .Subscribe(batch => { ConnectedDevices.RemoveAll(batch); });

        // Awaiting all tasks keeps the command running until every disconnect has returned.
        await Task.WhenAll(tasks);
    }

    public IRelayCommand AssignDevicesIPAddressesCommand => CreateCommand(AssignDevicesIPAddresses);

    private async Task AssignDevicesIPAddresses()
    {
        AvaloniaList<DeviceModel>? devices = SelectedFilteredBaseList;
        if (devices is not {Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        await Ioc.Default.GetRequiredService<MultiDeviceEditIPAddressWindow>().ShowWithActiveWindow<MultiDeviceEditIPAddressViewModel>(viewModel =>
        {
            viewModel.SetupDevices(SelectedFilteredBaseList.ToList());
        });
    }

    public IRelayCommand RebootDevicesCommand => CreateCommand(RebootDevices);

    /// <summary>
    /// Reboots the selected devices with at most ten running at once and marks each with the
    /// application's reconnect-on-reboot setting before rebooting.
    /// </summary>
    private async Task RebootDevices()
    {
        List<DeviceModel> deviceModels = SelectedFilteredBaseList.ToList();
        if (deviceModels is not { Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        bool reconnectOnReboot = (await _applicationSettingsService.GetApplicationSettings()).IsReconnectOnRebootEnabled;
        // Both the initial and maximum count are ten, so the eleventh reboot waits until one of
        // the first ten finishes.
        SemaphoreSlim semaphoreSlim = new(10, 10);

        try
        {
            await Task.WhenAll(deviceModels.Select(x => RebootDevice(x, semaphoreSlim)).ToList());
        }
        finally
        {
            // Disposed only after Task.WhenAll has completed, when no reboot still uses the
            // semaphore.
            semaphoreSlim?.Dispose();
        }

        return;

        async Task<DeviceModel> RebootDevice(DeviceModel deviceModel, SemaphoreSlim semaphore)
        {
            try
            {
                await semaphore.WaitAsync();
                // ConnectAfterReboot is read later by the IpRebootedMessage receiver to choose
                // between reconnecting the unit and marking it Ready.
                deviceModel.ConnectAfterReboot = reconnectOnReboot;
                deviceModel.DeviceStatus = await _deviceCommunicationService.RebootDevice(deviceModel, true);
            }
            finally
            {
                semaphore.Release();
            }

            return deviceModel;
        }
    }

    public ICommand UpdateDevicesCredentialsCommand => CreateCommand(UpdateDevicesCredentials);

    private async Task UpdateDevicesCredentials()
    {
        AvaloniaList<DeviceModel>? devices = SelectedFilteredBaseList;
        if (devices is not {Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        await Ioc.Default.GetRequiredService<DeviceChangeCredentialWindow>().ShowWithActiveWindow<DeviceChangeCredentialViewModel>(vm =>
        {
            vm.FullBaseList.AddRange(SelectedFilteredBaseList.Select(x => new DeviceChangeCredentialModel
            {
                DeviceModel = x
            }));
        });
    }

    public ICommand ManageAudioDevicesCommand => CreateCommand(ManageAudioDevices);

    private async Task ManageAudioDevices()
    {
        List<DeviceModel> selectedEmergencyDevices = SelectedFilteredBaseList.Where(x => x.IsEmergencyDevice).ToList();

        if (selectedEmergencyDevices.Count == 0 || IsAnySelectedNotConnected())
        {
            return;
        }

        await Ioc.Default.GetRequiredService<DeviceAudioManagementWindow>().ShowWithActiveWindow<DeviceAudioManagementViewModel>(viewModel =>
        {
            selectedEmergencyDevices.Select(x => new AudioDeviceModel(x)).ForEach(x => viewModel.FullBaseList.Add(x));
        });
    }

    public ICommand ActivateAlarmCommand => CreateCommand(() => SetAlarmMute(AlarmMuteStatus.Unmute));

    public ICommand TemporaryMuteAlarmCommand => CreateCommand(() => SetAlarmMute(AlarmMuteStatus.TemporaryMute));

    public ICommand PermanentMuteAlarmCommand => CreateCommand(() => SetAlarmMute(AlarmMuteStatus.PermanentMute));

    /// <summary>
    /// Sends the alarm status to every selected device in parallel; each device's AlarmMuteStatus
    /// is set only after its own call returns.
    /// </summary>
    private async Task SetAlarmMute(AlarmMuteStatus status)
    {
        AvaloniaList<DeviceModel>? devices = SelectedFilteredBaseList;
        if (devices is not {Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        await Task.WhenAll(SelectedFilteredBaseList.Select(async device =>
        {
            // The device object is cast to ISupportedDevice; this throws InvalidCastException for
            // a device that does not implement it.
            await _deviceCommunicationService.SetAlarmStatus((ISupportedDevice)device.Device, status);
            device.AlarmMuteStatus = status;
        }));
    }

    public ICommand OpenManualDeviceListCommand => CreateCommand(OpenManualDeviceList);

    private async Task OpenManualDeviceList()
    {
        await Ioc.Default.GetRequiredService<ManualDeviceEntryListWindow>().ShowWithActiveWindow<ManualDeviceEntryListViewModel>();
        await InitializeTagAsync();
    }

    public ICommand OpenOfflineProductScreenCommand => CreateCommand(OpenOfflineProductScreen);

    /// <summary>
    /// The offline editor opens only when the selection dialog completed with a product chosen and
    /// the service returns at least one parameter group for it; the product name is appended to the
    /// window title.
    /// </summary>
    private async Task OpenOfflineProductScreen()
    {
        OfflineConfigurationSelectionWindow window = Ioc.Default.GetRequiredService<OfflineConfigurationSelectionWindow>();
        await window.ShowWithActiveWindow<OfflineConfigurationSelectionViewModel>();

        if (window.DataContext is not OfflineConfigurationSelectionViewModel { IsCompleted: true, SelectedProduct: not null } viewModel)
        {
            return;
        }

        Product product = viewModel.SelectedProduct;

        List<GroupedFirmwareParameters>? parameters = await _deviceParameterService.GetOfflineParametersFromProduct(product);

        if (parameters == null || parameters.Count == 0)
        {
            return;
        }

        await Ioc.Default.GetRequiredService<OfflineConfigurationWindow>().ShowWithActiveWindow<OfflineConfigurationViewModel>(vm =>
        {
            vm.Title += $" - {product.Name}";
            vm.ConfigurationViewModel.ProductName = product.Name;
            vm.ConfigurationViewModel.GroupedFirmwareParameters = parameters.ToObservableCollection();
        });
    }

    public ICommand ResetIPSettingsCommand => CreateCommand(ResetIPSettings);

    private async Task ResetIPSettings()
    {
        List<DeviceModel> deviceModels = SelectedFilteredBaseList.ToList();
        if (deviceModels is not { Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        // The IP settings of all selected devices are reset in parallel; the first failure
        // surfaces from Task.WhenAll.
        await Task.WhenAll(deviceModels.Select(x => _deviceCommunicationService.ResetIPSettings(x)));
    }

    public ICommand ResetToFactorySettingsCommand => CreateCommand(ResetToFactorySettings);

    private async Task ResetToFactorySettings()
    {
        List<DeviceModel> list = SelectedFilteredBaseList.ToList();
        if (list is not { Count: > 0 } || IsAnySelectedNotConnected())
        {
            return;
        }

        await Ioc.Default.GetRequiredService<FactoryResetWindow>().ShowWithActiveWindow<FactoryResetViewModel>(viewModel =>
        {
            viewModel.FullBaseList.AddRange(list.Select(x => new FactoryResetDeviceModel
            {
                DeviceModel = x
            }));
        });
    }

    public ICommand RevertToPrimarySipServerCommand => CreateCommand(RevertToPrimarySipServer);

    /// <summary>
    /// Only selected devices with IsAlternateServerSet are used; each is switched back to its main
    /// SIP server and then rebooted, devices running in parallel.
    /// </summary>
    private async Task RevertToPrimarySipServer()
    {
        List<DeviceModel> list = SelectedFilteredBaseList.Where(x => x.IsAlternateServerSet).ToList();
        if (list.Count == 0 || IsAnySelectedNotConnected())
        {
            NotifyInformation("No selected devices", "None of the selected devices have an alternate sip server set");
            return;
        }
        
        try
        {
            await Task.WhenAll(list.Select(async x =>
            {
                await _deviceCommunicationService.SwitchToMainSipServer(x);
                await _deviceCommunicationService.RebootDevice(x, true);
            }));
        }
        catch (Exception e)
        {
            // One error notification covers a failure on any device; others may already have
            // switched and rebooted.
            NotifyError("Error", $"Failed to revert to primary sip server: {e.Message}");
        }
    }

    #endregion

    #region Entry Code

    public ICommand OpenEntryCodeDatabaseCommand => CreateCommand(OpenEntryCodeDatabase);

    /// <summary>
    /// Opens the entry code database only if every selected device that supports it has at least
    /// one relay whose mode reads "Door Strike", and records which relays do.
    /// </summary>
    private async Task OpenEntryCodeDatabase()
    {
        List<DeviceEntryCodeModel> supportedDevices = SelectedFilteredBaseList.Where(x => x.SupportsEntryCodeDatabase)
            .Select(x => new DeviceEntryCodeModel
            {
                DeviceModel = x
            })
            .ToList();

        if (supportedDevices.Count == 0 || IsAnySelectedNotConnected())
        {
            return;
        }

        List<Task<bool>> tasks = supportedDevices.Select(async device =>
        {
            ISupportedDevice? supportedDevice = (ISupportedDevice)device.DeviceModel.Device;
            // Relay mode parameters are found by a substring of their fully qualified name; a
            // device with none of them counts as having no door strike relay.
            List<IAppParameter>? parameters = supportedDevice?.Parameters?.Where(x => x.FullyQualifiedName.Contains("Device.Settings.Relay.Mode")).ToList();

            if (parameters == null || parameters.Count == 0)
            {
                return false;
            }

            // The first matching parameter maps to relay 1 and every later one to relay 2. For
            // example, modes ["Door Strike", "Normal"] set IsRelay1Enabled and return true;
            // ["Normal", "Door Strike"] set IsRelay2Enabled and also return true.
            bool isFirst = true;
            bool isAnyRelayDoorStrike = false;
            foreach (IAppParameter appParameter in parameters)
            {
                BaseParameterViewModel baseParameterViewModel = ParameterHelper.ConvertToViewModel(appParameter);
                baseParameterViewModel.ValueTasks = ParameterHelper.GetValueTasks(baseParameterViewModel, supportedDevice!);
                // Each parameter view model reads its value from the device through its value
                // tasks before ExportValue is compared.
                await baseParameterViewModel.InitializeAsync();

                if (baseParameterViewModel.ExportValue() == "Door Strike")
                {
                    if (isFirst)
                    {
                        device.IsRelay1Enabled = true;
                    }
                    else
                    {
                        device.IsRelay2Enabled = true;
                    }

                    isAnyRelayDoorStrike = true;
                }

                isFirst = false;
            }

            return isAnyRelayDoorStrike;
        }).ToList();

        await Task.WhenAll(tasks);
        // A single device without a door strike relay blocks the database for the whole selection.
        if (tasks.Select(x => x.Result).Any(x => !x))
        {
            NotifyError("Entry Code", "All devices must have at least one relay set to \"Door Strike\".");
            return;
        }

        DeviceLoadListWindow loadWindow = Ioc.Default.GetRequiredService<DeviceLoadListWindow>();
        await loadWindow.ShowWithActiveWindow<DeviceLoadListEntryCodeViewModel>(viewModel =>
        {
            viewModel.SetupSession(supportedDevices);
        });

        // The database window opens only when the loading window finished with Loaded set.
        if (!((DeviceLoadListEntryCodeViewModel)loadWindow.DataContext!).Loaded)
        {
            return;
        }

        await Ioc.Default.GetRequiredService<EntryCodeListDatabaseWindow>().ShowWithActiveWindow<EntryCodeListDatabaseViewModel>(viewModel =>
        {
            viewModel.FullBaseList.AddRange(supportedDevices);
        });
    }

    #endregion

    #region PhoneNumber

    public ICommand OpenPhoneDatabaseCommand => CreateCommand(OpenPhoneDatabase);

    private async Task OpenPhoneDatabase()
    {
        List<DevicePhoneEntryModel> supportedDevices = SelectedFilteredBaseList.Where(x => x.SupportsPhoneNumberDatabase)
            .Select(x => new DevicePhoneEntryModel
            {
                DeviceModel = x
            }).ToList();

        if (supportedDevices.Count == 0 || IsAnySelectedNotConnected())
        {
            return;
        }

        // The loading window receives the phone entry models first; the database window opens with
        // the same models only when loading completed.
        DeviceLoadListWindow loadWindow = Ioc.Default.GetRequiredService<DeviceLoadListWindow>();
        await loadWindow.ShowWithActiveWindow<DeviceLoadListPhoneNumberViewModel>(viewModel =>
        {
            viewModel.SetupSession(supportedDevices);
        });

        if (!((DeviceLoadListPhoneNumberViewModel)loadWindow.DataContext!).Loaded)
        {
            return;
        }

        await Ioc.Default.GetRequiredService<PhoneNumberListDatabaseWindow>().ShowWithActiveWindow<PhoneNumberListDatabaseViewModel>(viewModel =>
        {
            viewModel.FullBaseList.AddRange(supportedDevices);
        });
    }

    #endregion Phone

    #region Wireless Remote

    public ICommand OpenWirelessRemotesCommand => CreateCommand(OpenWirelessRemotes);

    private async Task OpenWirelessRemotes()
    {
        // Only the first selected device that supports wireless remotes is opened; others in the
        // selection are ignored.
        DeviceModel? selectedDevice = SelectedFilteredBaseList.FirstOrDefault(x => x.SupportsWirelessRemotes);
        if (selectedDevice == null || IsAnySelectedNotConnected())
        {
            return;
        }

        await Ioc.Default.GetRequiredService<WirelessRemotesWindow>().ShowWithActiveWindow<WirelessRemotesViewModel>(viewModel =>
        {
            viewModel.Device = selectedDevice;
        });
    }

    #endregion

    #region EventLog

    public ICommand OpenEventLogCommand => CreateCommand(OpenEventLog);

    private async Task OpenEventLog()
    {
        // Only the first selected device that supports the event log is shown, in a window opened
        // without resizing.
        DeviceModel? selectedDevice = SelectedFilteredBaseList.FirstOrDefault(x => x.SupportsEventLog);
        if (selectedDevice == null || IsAnySelectedNotConnected())
        {
            return;
        }

        await Ioc.Default.GetRequiredService<EventLogWindow>().ShowWithActiveWindow<EventLogViewModel>(viewModel =>
        {
            viewModel.Device = selectedDevice;
        }, openType: WindowExtensions.OpenType.DisallowResize);
    }

    #endregion

    /// <summary>
    /// Offline files are matched by project id, so changing the project recomputes every connected
    /// device's offline status.
    /// </summary>
    protected override async Task OnSelectedProjectChanged()
    {
        await base.OnSelectedProjectChanged();

        await CheckForOfflineMigrations(ConnectedDevices.ToList());
    }

    public void Receive(DeviceConnectionStatusChangedMessage message)
    {
        // Posted to the UI thread because the discover count raises property changes bound by the
        // view.
        Dispatcher.UIThread.Post(UpdateDiscoverCount);
    }

    /// <summary>
    /// A rebooted unit answers again: the ones to reconnect after a reboot are connected again, the
    /// others are ready. A unit that has logged in again since it went away (the log in clears
    /// SuppressConnectionLostNotification) is left as it is.
    /// </summary>
    public void Receive(IpRebootedMessage message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Units are matched by IP address and by the suppression flag that a lost connection
            // set, so a unit that has already logged in again is not touched.
            List<DeviceModel> rebooted = ConnectedDevices.Where(x => x.IpAddress == message.Value && x.SuppressConnectionLostNotification).ToList();
            rebooted.Where(x => !x.ConnectAfterReboot).ForEach(x => x.DeviceStatus = DeviceStatus.Ready);
            // Reconnection runs in the background; the message handler does not wait for it.
            Connect(rebooted.Where(x => x.ConnectAfterReboot).ToList()).FireAndForget();
        });
    }

    /// <summary>
    /// A connected unit that stopped answering, or whose link closed without the program asking, is shown lost
    /// and reported once (the suppression holds until it logs in again).
    /// </summary>
    public void Receive(DevicePingFailedMessage message)
    {
        // The message carries an address that is compared as a string with each device's
        // IpAddress; setting the suppression flag before notifying keeps further failed pings from
        // notifying again.
        Dispatcher.UIThread.Post(() => ConnectedDevices.Where(x => x.IpAddress == message.Value.ToString() && !x.SuppressConnectionLostNotification).ToList().ForEach(x =>
        {
            x.SuppressConnectionLostNotification = true;
            x.DeviceStatus = DeviceStatus.ConnectionLost;
            NotifyError("Connection lost", $"{x.DisplayName}: {DeviceStatus.ConnectionLost.GetAttribute<System.ComponentModel.DescriptionAttribute>()?.Description}");
        }));
    }

    /// <summary>
    /// Jobs run only on units with their link, as Connect takes them onto the page; any other selected unit (lost,
    /// or restarted without a reconnect) refuses the job with a message.
    /// </summary>
    private bool IsAnySelectedNotConnected()
    {
        // Only Connected, Authenticated and AuthenticatedButNotAccessControlCode count as
        // connected. For example, selecting A (Connected) and B (ConnectionLost) shows "B: not
        // connected; ..." and returns true, so the job runs on neither.
        var notConnected = SelectedFilteredBaseList.Where(x => x.DeviceStatus is not (DeviceStatus.Connected or DeviceStatus.Authenticated
            or DeviceStatus.AuthenticatedButNotAccessControlCode)).Select(x => x.DisplayName).ToList();
        if (notConnected.Count > 0)
            NotifyError("Not connected", $"{string.Join(", ", notConnected)}: not connected; disconnect and connect again.");
        return notConnected.Count > 0;
    }
}
