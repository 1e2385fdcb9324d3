/*
 * Lists the manually entered devices of the selected project, each stored as its own "{Id}.json"
 * file in the project's subdirectory through the manual entry service. LoadManualEntries rebuilds
 * FullBaseList from those records, wrapping each one in a DeviceModel that starts as Connecting.
 * Creating entries opens the add dialog, expands the accepted range, skips IPs already listed and
 * writes one file per new IP. Deleting removes the matching files and list items after a
 * confirmation. Connected devices write their name, MAC and time back to their record, and reboot
 * state comes from the cache session and IpRebootedMessage.
 */
using System;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

public class ManualDeviceEntryListViewModel : BaseDeviceListViewModel, IRecipient<IpRebootedMessage>
{
    private readonly IManualDeviceEntryService _manualDeviceEntryService;
    private readonly IIPRangeService _rangeService;
    private readonly IDeviceCacheSession _deviceCacheSession;

    public ManualDeviceEntryListViewModel(ITagService tagService,
        IManualDeviceEntryService manualDeviceEntryService,
        IIPRangeService rangeService,
        IDeviceCacheSession deviceCacheSession,
        IGenericDeviceCommunicationService deviceCommunicationService, IProjectService projectService,
        ICurrentProjectSession currentProjectSession, ILicenseSession licenseSession, IDeviceCredentialService deviceCredentialService, IKeyCredentialService keyCredentialService, IUpdateSession updateSession, IDeviceConnectionCoordinator connectionCoordinator, IDebugService debugService) :
        base(tagService, deviceCacheSession, deviceCommunicationService, projectService, currentProjectSession, licenseSession, deviceCredentialService, keyCredentialService, updateSession, connectionCoordinator, debugService)
    {
        _manualDeviceEntryService = manualDeviceEntryService;
        _rangeService = rangeService;
        _deviceCacheSession = deviceCacheSession;
    }

    /// <summary>
    /// Load failures are shown to the user and then rethrown, so loading, deleting and connect
    /// handling stop instead of working on an empty result.
    /// </summary>
    private async Task<List<ManualDeviceEntryDto>> GetManualDeviceEntriesAsync()
    {
        try
        {
            return await _manualDeviceEntryService.GetManualDevices(SelectedProject);
        }
        catch (Exception e)
        {
            NotifyError("Load Error", "Failed to load manual device entries " + e.Message);
            throw;
        }
    }

    protected override async Task OnSelectedProjectChanged()
    {
        // Before loading has completed, a project change does nothing here, because LoadAsync
        // loads the entries itself.
        if (!Loaded) return;
        await LoadManualEntries();
        await base.OnSelectedProjectChanged();
    }

    private async Task LoadManualEntries()
    {
        // The list is cleared before the read is awaited, so it stays empty until the records
        // arrive.
        FullBaseList.Clear();
        var entries = await GetManualDeviceEntriesAsync();
        await Task.Delay(5);
        // Each record becomes a ManualDeviceEntryModel carrying the last known name and MAC, and
        // then a DeviceModel that also receives the stored LastConnectedDate.
        FullBaseList.AddRange(entries.Select(result => new ManualDeviceEntryModel
        {
            Id = result.Id,
            DisplayName = result.LastDisplayName,
            MACAddress = result.LastMacAddress,
            IPAddress = result.IPAddress,
            Sequence = result.Sequence,
            LastConnectedDate = result.LastConnectedDate
        }).Select(entry => new DeviceModel(entry)
        {
            DeviceStatus = DeviceStatus.Connecting,
            LastConnectedDate = entry.LastConnectedDate
        }));
    }

    public ICommand CreateNewManualEntryCommand => CreateCommand(CreateNewManualEntry);

    private async Task CreateNewManualEntry()
    {
        var subDirectory = _manualDeviceEntryService.GetProjectSubDirectory(SelectedProject);
        var window = Ioc.Default.GetRequiredService<ManualDeviceEntryAddDeviceWindow>();
        await window.ShowWithActiveWindow<ManualDeviceEntryAddDeviceViewModel>();
        // A dialog closed without confirming leaves IsCompleted false, and nothing is added.
        if (window.DataContext is not ManualDeviceEntryAddDeviceViewModel viewModel || !viewModel.IsCompleted)
            return;

        var ipRange = viewModel.IpText;
        var ips = _rangeService.GetEnumerableIPsFromRange(ipRange);
        // The IPs already in the list are gathered into a set, with a null IP stored as an empty
        // string, so those IPs are not added again.
        var ipAddresses = FullBaseList.Select(x => x.IpAddress ?? string.Empty).ToHashSet();

        var tasks = new List<Task>();
        // The IPs are walked from last to first. With no manual entries, a range of A, B, C gives
        // C the sequence -1, B -2 and A -3.
        ips.Reverse()
            .Select(x => x.ToString())
            .Where(x => !ipAddresses.Contains(x))
            .Select(x => new ManualDeviceEntryModel()
            {
                Id = Guid.NewGuid(),
                IPAddress = x,
            })
            .ForEach(x =>
            {
                // The minimum is recomputed for every item because the previous item was just
                // added with a lower sequence. With no manual entries, the base is 0.
                var lowestSequence = FullBaseList.Select(d => d.Device).Any(d => d is ManualDeviceEntryModel)
                    ? FullBaseList.Select(d => d.Device).Where(d => d is ManualDeviceEntryModel)
                        .Cast<ManualDeviceEntryModel>().Min(d => d.Sequence)
                    : 0;

                x.Sequence = lowestSequence - 1;
                var device = new DeviceModel(x)
                {
                    DeviceStatus = DeviceStatus.Connecting
                };
                // The device appears in the list at once, while its file is written concurrently
                // with the others.
                FullBaseList.Add(device);


                var item = new ManualDeviceEntryDto
                {
                    Id = x.Id,
                    IPAddress = x.IPAddress ?? string.Empty,
                    Sequence = x.Sequence
                };
                // The file name is derived from Id, which is how DeleteDevices later finds the
                // same file.
                var task = _manualDeviceEntryService.WriteToFile(item, $"{item.Id}.json", subDirectory);
                tasks.Add(task);
            });
        await Task.WhenAll(tasks);
        // After all writes finish, the list is rebuilt from the stored records, replacing the
        // provisional models.
        await LoadManualEntries();
    }

    public ICommand DeleteDevicesCommand => CreateCommand(DeleteDevices);

    private async Task DeleteDevices()
    {
        // The selection is copied first, so removing items from the list does not alter what is
        // being iterated.
        var removeDevices = SelectedFilteredBaseList.ToList();
        if (removeDevices.Count == 0) return;

        var messageBoxStandardParams = new MessageBoxStandardParams
        {
            ContentTitle = "Delete?",
            ContentMessage = $"Warning: This will delete {removeDevices.Count} devices. Would you like to continue?",
            ButtonDefinitions = ButtonEnum.YesNo,
            WindowIcon = VikingLogo,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var windowResult = await MessageBoxManager.GetMessageBoxStandard(messageBoxStandardParams).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());
        if (windowResult != ButtonResult.Yes)
            return;
            
        // DistinctBy keeps the first record for each IP, so ToDictionary never sees a duplicate
        // key. Later records with the same IP keep their files.
        var items = (await GetManualDeviceEntriesAsync()).DistinctBy(x => x.IPAddress ?? string.Empty).ToDictionary(x => x.IPAddress ?? string.Empty, x => x);
        var tasks = new List<Task>();
        var subDirectory = _manualDeviceEntryService.GetProjectSubDirectory(SelectedProject);

        var deviceToRemove = new List<DeviceModel>();
        foreach (var device in removeDevices)
        {
            // A device with no matching record still leaves the list. Only a matched device has a
            // file deleted.
            if (items.TryGetValue(device.IpAddress ?? string.Empty, out var item))
            {
                var task = _manualDeviceEntryService.DeleteFile($"{item.Id}.json", subDirectory);
                tasks.Add(task);
            }

            deviceToRemove.Add(device);
        }

        // The list is updated before the file deletions are awaited.
        FullBaseList.RemoveAll(deviceToRemove);


        await Task.WhenAll(tasks);
    }


    protected override async Task OnDevicesConnected(List<DeviceModel> connectedDevices)
    {
        var subDirectory = _manualDeviceEntryService.GetProjectSubDirectory(SelectedProject);
        var items = (await GetManualDeviceEntriesAsync()).DistinctBy(x => x.IPAddress)
            .ToDictionary(x => x.IPAddress, x => x);

        var tasks = new List<Task>();
        foreach (var device in connectedDevices)
        {
            // Every connected device gets the current time, but only devices with a stored record
            // are written back.
            device.LastConnectedDate = DateTime.Now;
            if (items.TryGetValue(device.IpAddress ?? string.Empty, out var item))
            {
                item.LastDisplayName = device.DisplayName;
                item.LastMacAddress = device.MacAddress;
                item.LastConnectedDate = device.LastConnectedDate ?? DateTime.Now;
                var task = _manualDeviceEntryService.WriteToFile(item, $"{item.Id}.json", subDirectory);
                tasks.Add(task);
            }
        }

        await Task.WhenAll(tasks);
    }

    protected override bool FilterItem(DeviceModel item)
    {
        // A device whose IP appears in ConnectedDevices is hidden here before the base filter is
        // applied.
        if (ConnectedDevices.Any(x => x.IpAddress == item.IpAddress)) return false;
        return base.FilterItem(item);
    }

    public override async Task LoadAsync()
    {
        await base.LoadAsync();
        await LoadManualEntries();
        // set the state based on rebooting
        foreach (var deviceModel in FullBaseList)
        {
            // Devices whose IP is in the rebooting list are shown as waiting, and one still
            // waiting but no longer listed is marked complete.
            if (_deviceCacheSession.RebootingList.Any(x => x.IpAddress == deviceModel.IpAddress))
                deviceModel.DeviceStatus = DeviceStatus.RebootingWaitComplete;
            else if (deviceModel.DeviceStatus == DeviceStatus.RebootingWaitComplete)
                deviceModel.DeviceStatus = DeviceStatus.RebootingComplete;
        }

        // The subscription is made after loading, and UnloadAsync removes it. Each LoadAsync
        // therefore needs a matching UnloadAsync, or the handler runs once per extra subscription.
        ConnectedDevices.CollectionChanged += ConnectedDevicesOnCollectionChanged;
    }

    public override Task UnloadAsync()
    {
        ConnectedDevices.CollectionChanged -= ConnectedDevicesOnCollectionChanged;
        return base.UnloadAsync();
    }

    private void ConnectedDevicesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The filter is reapplied whenever the connected set changes, so newly connected IPs drop
        // out through FilterItem.
        ResetFilteredBaseList();
    }


    public void Receive(IpRebootedMessage message)
    {
        // Every listed device whose IP equals the message value is marked as finished rebooting.
        foreach (var deviceModel in FullBaseList.Where(x => x.IpAddress == message.Value))
        {
            deviceModel.DeviceStatus = DeviceStatus.RebootingComplete;
        }
    }
}
