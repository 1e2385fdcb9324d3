/*
 * Lists the wireless remotes paired to one device and lets the user re-read a remote's address or
 * its battery and check-in data, and unpair one remote or a selection. LoadPairedRemotesAsync
 * rebuilds the shared list from the remote service, keeps the battery and check-in values already
 * shown for remotes that are still present, and reads those values only for addresses that newly
 * appear. It then broadcasts the added and removed remotes. Any service result flagged as needing
 * a reboot stops the current action and goes to HandleRebootPrompt. A RefreshPairingMessage also
 * triggers a reload.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using CsvHelper;
using CsvHelper.Configuration;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using Icon = MsBox.Avalonia.Enums.Icon;
using MessageBox = MsBox.Avalonia.MessageBoxManager;

namespace RenneZa.Device.App.ViewModels;

public partial class WirelessRemotesViewModel : BaseListViewModel<PairedRemoteModel>, IRecipient<RefreshPairingMessage>
{
    private readonly IWirelessRemoteService _wirelessRemoteService;
    private readonly IGenericDeviceCommunicationService _deviceCommunicationService;
    /// <summary>
    /// Setting Device also raises a change for Title, so the window caption follows the selected
    /// device.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private DeviceModel? _device;
    [ObservableProperty] private SizeToContent _sizeToContent;

    public WirelessRemotesViewModel(IWirelessRemoteService wirelessRemoteService, IGenericDeviceCommunicationService deviceCommunicationService)
    {
        _wirelessRemoteService = wirelessRemoteService;
        _deviceCommunicationService = deviceCommunicationService;
    }

    public string Title => Device == null ? "Wireless Remotes" : $"Wireless Remotes - {Device.DisplayName}";
    /// <summary>
    /// Counts paired remotes in the filtered list against a fixed 4; with three paired remotes
    /// showing, the text reads "Paired Remotes (3/4)".
    /// </summary>
    public string PairedRemotesHeader => $"Paired Remotes ({FilteredBaseList.Count(r => r.IsPaired)}/4)";

    /// <summary>
    /// The header is derived from the list, so it is re-raised whenever the full collection
    /// changes.
    /// </summary>
    protected override void OnFullCollectionChanged()
    {
        base.OnFullCollectionChanged();
        OnPropertyChanged(nameof(PairedRemotesHeader));
    }

    public ICommand OpenPairingWindowCommand => CreateCommand(OpenPairingWindow);

    /// <summary>
    /// The pairing window comes from the service container, and the callback hands this view
    /// model's Device to the PairingViewModel before the window is shown.
    /// </summary>
    private async Task OpenPairingWindow()
    {
        if (Device == null)
            return;

        var window = Ioc.Default.GetRequiredService<PairingWindow>();
        await window.ShowWithActiveWindow<PairingViewModel>(viewModel =>
        {
            viewModel.Device = Device;
        });
    }

    private async Task LoadPairedRemotesAsync()
    {
        // Nothing is loaded unless the device model wraps an ISupportedDevice.
        if (Device?.Device is not ISupportedDevice supportedDevice || Device == null)
            return;

        var result = await _wirelessRemoteService.GetAllPairedRemotes(supportedDevice);

        if (!result.Success)
        {
            // On failure the list is left as it was; only a failure flagged for reboot shows the
            // prompt.
            if (result.RequiresReboot)
                await HandleRebootPrompt(Device);
            return;
        }

        // Paired remotes sort ahead of unpaired ones (true sorts above false when descending),
        // then by Index. For example, Index 0 unpaired, 1 paired and 2 paired order as 1, 2, 0.
        var remotes = (result.Data ?? new List<PairedRemote>())
            .OrderByDescending(r => r.IsPaired)
            .ThenBy(r => r.Index)
            .ToList();

        // Set DisplayIndex based on position in list
        for (int i = 0; i < remotes.Count; i++)
        {
            // DisplayIndex is 1-based list position, so in that example Index 1, 2 and 0 get 1, 2
            // and 3.
            remotes[i].DisplayIndex = i + 1;
        }

        // Capture previous MAC addresses from the current collection
        var previousMacAddresses = FullBaseList
            .Where(r => !string.IsNullOrEmpty(r.MacAddress))
            .Select(r => r.MacAddress!)
            .ToHashSet();
        // The old items are snapshotted before the clear below, because their battery and check-in
        // values are copied onto matching new entries.
        var previousRemotes = FullBaseList.ToList();

        // Update collection while preserving display indices
        FullBaseList.Clear();
        foreach (var remote in remotes)
        {
            // A remote listed before keeps the battery and check-in read for it, as they are not read again.
            if (previousRemotes.FirstOrDefault(r => !string.IsNullOrEmpty(r.MacAddress) && r.MacAddress == remote.MacAddress) is { } listed)
                (remote.BatteryVoltage, remote.RawVoltage, remote.BatteryStatus, remote.LastUsed, remote.MillisecondsSinceLastCheckIn) =
                    (listed.BatteryVoltage, listed.RawVoltage, listed.BatteryStatus, listed.LastUsed, listed.MillisecondsSinceLastCheckIn);
            var remoteModel = new PairedRemoteModel(remote);
            FullBaseList.Add(remoteModel);
        }

        // Remotes without an address are left out of both address sets, so they never count as
        // added or removed.
        var currentMacAddresses = FullBaseList
            .Where(r => !string.IsNullOrEmpty(r.MacAddress))
            .Select(r => r.MacAddress!)
            .ToHashSet();

        // Set differences on addresses: with old {A, B} and new {B, C}, C is added and A is
        // removed.
        HashSet<string> addedMacAddresses = currentMacAddresses.Except(previousMacAddresses).ToHashSet();
        HashSet<string> removedMacAddresses = previousMacAddresses.Except(currentMacAddresses).ToHashSet();

        List<PairedRemoteModel> addedItems = FullBaseList.Where(r => addedMacAddresses.Contains(r.MacAddress!)).ToList();
        // Removed items come from the snapshot, since they are no longer in FullBaseList.
        List<PairedRemoteModel> removedItems = previousRemotes.Where(r => !string.IsNullOrEmpty(r.MacAddress) && removedMacAddresses.Contains(r.MacAddress!)).ToList();

        // Only newly seen remotes get a fresh battery and check-in read, one after another; kept
        // remotes retain the copied values.
        foreach (var remoteModel in addedItems)
            await RefreshRemoteStats(remoteModel);

        // Listeners receive the added and removed models as a tuple after the list is rebuilt and
        // the new remotes' stats are read.
        StrongReferenceMessenger.Default.Send(new PairedDeviceRefreshMessage((addedItems, removedItems)));
    }

    public ICommand RefreshRemoteIdCommand => CreateCommand<PairedRemoteModel>(RefreshRemoteId);

    /// <summary>
    /// Asks the device for the address at this remote's slot Index. A result with data marks the
    /// remote paired with that address.
    /// </summary>
    private async Task RefreshRemoteId(PairedRemoteModel? remoteModel)
    {
        if (Device?.Device is not ISupportedDevice supportedDevice || remoteModel == null || Device == null)
            return;

        var result = await _wirelessRemoteService.GetRemoteMacAddress(supportedDevice, remoteModel.Index);

        if (result.Success && result.Data != null)
        {
            remoteModel.MacAddress = result.Data;
            remoteModel.IsPaired = true;
        }
        else
        {
            if (result.RequiresReboot)
            {
                await HandleRebootPrompt(Device);
                return;
            }

            // Any failure not flagged for reboot marks the slot unpaired but leaves its old
            // address in place.
            remoteModel.IsPaired = false;
        }

    }

    public ICommand RefreshRemoteStatsCommand => CreateCommand<PairedRemoteModel>(RefreshRemoteStats);

    /// <summary>
    /// Reads battery data, then last-used data, for the remote's slot.
    /// </summary>
    private async Task RefreshRemoteStats(PairedRemoteModel? remoteModel)
    {
        var device = Device?.Device;
        if (device is not ISupportedDevice supportedDevice || remoteModel == null || Device == null)
            return;

        var voltageResult = await _wirelessRemoteService.GetRemoteBatteryInfo(supportedDevice, remoteModel.Index);
        if (voltageResult.Success)
        {
            remoteModel.BatteryVoltage = voltageResult.Data.Voltage;
            remoteModel.RawVoltage = voltageResult.Data.RawVoltage;
            remoteModel.BatteryStatus = voltageResult.Data.Status;
        }
        else if (voltageResult.RequiresReboot)
        {
            // A failed battery read that is not flagged for reboot still goes on to the last-used
            // read; only a reboot flag stops it.
            await HandleRebootPrompt(Device);
            return;
        }

        var lastUsedResult = await _wirelessRemoteService.GetRemoteLastUsed(supportedDevice, remoteModel.Index);
        if (lastUsedResult.Success)
        {
            remoteModel.LastUsed = lastUsedResult.Data.LastUsed;
            remoteModel.MillisecondsSinceLastCheckIn = lastUsedResult.Data.MillisecondsSinceLastCheckIn;
        }
        else if (lastUsedResult.RequiresReboot)
        {
            await HandleRebootPrompt(Device);
            return;
        }
    }

    /// <summary>
    /// Asks the user whether to reboot. On Yes it reboots the device and then invokes Close if a
    /// handler is set; on No nothing changes.
    /// </summary>
    private async Task HandleRebootPrompt(DeviceModel device)
    {
        var messageBox = new MessageBoxStandardParams
        {
            ContentTitle = "Wireless Remote Problem",
            ContentMessage = "A checksum error occurred during communication with the PBR-3 remote.\n\nThis can typically be solved by rebooting the device. \nIf the issue persists after rebooting, you may need to remove the battery from the PBR-3 remote.\n\nWould you like to reboot the device now?",
            WindowIcon = VikingLogo,
            ButtonDefinitions = ButtonEnum.YesNo,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var result = await MessageBox.GetMessageBoxStandard(messageBox).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());

        if (result == ButtonResult.Yes)
        {
            await _deviceCommunicationService.RebootDevice(device, true);
            Close?.Invoke();
        }
    }

    public ICommand UnpairRemoteCommand => CreateCommand<PairedRemoteModel>(UnpairRemote);

    /// <summary>
    /// Unpairs after confirmation. The list is reloaded only when the unpair succeeds, so a plain
    /// failure leaves the list untouched.
    /// </summary>
    private async Task UnpairRemote(PairedRemoteModel? remoteModel)
    {
        var device = Device?.Device;
        if (device is not ISupportedDevice supportedDevice || remoteModel == null || Device == null)
            return;

        var messageBox = new MessageBoxStandardParams
        {
            ContentTitle = "Confirm Unpair",
            ContentMessage = $"Are you sure you want to unpair remote {remoteModel.MacAddress}?",
            WindowIcon = VikingLogo,
            ButtonDefinitions = ButtonEnum.YesNo,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var result = await MessageBox.GetMessageBoxStandard(messageBox).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());

        if (result == ButtonResult.Yes)
        {
            var unpairResult = await _wirelessRemoteService.UnpairRemote(supportedDevice, remoteModel.Index);

            if (unpairResult.RequiresReboot)
            {
                await HandleRebootPrompt(Device);
                return;
            }

            if (unpairResult.Success)
                await LoadPairedRemotesAsync();
        }
    }

    public ICommand UnpairSelectedCommand => CreateCommand(UnpairSelected);
    /// <summary>
    /// Unpairs every selected remote after one confirmation, in selection order.
    /// </summary>
    private async Task UnpairSelected()
    {
        var device = Device?.Device;
        if (device is not ISupportedDevice supportedDevice || Device == null)
            return;

        if (SelectedFilteredBaseList.Count == 0)
            return;

        var messageBox = new MessageBoxStandardParams
        {
            ContentTitle = "Confirm Unpair",
            ContentMessage = $"Are you sure you want to unpair {SelectedFilteredBaseList.Count} remote(s)?",
            WindowIcon = VikingLogo,
            ButtonDefinitions = ButtonEnum.YesNo,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var result = await MessageBox.GetMessageBoxStandard(messageBox).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());

        if (result == ButtonResult.Yes)
        {
            // The selection is copied first because each await may let the selection change during
            // the loop.
            foreach (var remote in SelectedFilteredBaseList.ToList())
            {
                var unpairResult = await _wirelessRemoteService.UnpairRemote(supportedDevice, remote.Index);

                // A reboot flag stops the remaining unpairs and skips the reload. Other failures
                // are passed over and the loop goes on.
                if (unpairResult.RequiresReboot)
                {
                    await HandleRebootPrompt(Device);
                    return;
                }
            }

            // One reload after the loop picks up every successful unpair.
            await LoadPairedRemotesAsync();
        }
    }

    public ICommand RefreshSelectedRemoteIdCommand => CreateCommand(RefreshSelectedRemoteId);
    /// <summary>
    /// Re-reads addresses for a copy of the selection, one remote at a time; each call checks the
    /// device again.
    /// </summary>
    private async Task RefreshSelectedRemoteId()
    {
        if (Device?.Device is not ISupportedDevice supportedDevice)
            return;

        if (SelectedFilteredBaseList.Count == 0)
            return;

        foreach (var remote in SelectedFilteredBaseList.ToList())
            await RefreshRemoteId(remote);
    }

    public ICommand RefreshSelectedRemoteStatsCommand => CreateCommand(RefreshSelectedRemoteStats);
    /// <summary>
    /// Re-reads battery and check-in data for a copy of the selection, one remote at a time.
    /// </summary>
    private async Task RefreshSelectedRemoteStats()
    {
        if (Device?.Device is not ISupportedDevice supportedDevice)
            return;

        var remotes = SelectedFilteredBaseList.ToList();
        if (remotes.Count == 0)
            return;

        foreach (var remote in remotes)
            await RefreshRemoteStats(remote);
    }

    /// <summary>
    /// Load errors are shown as a notification instead of being thrown, and the base load runs
    /// either way.
    /// </summary>
    public override async Task LoadAsync()
    {
        try
        {
            await LoadPairedRemotesAsync();
        }
        catch (Exception ex)
        {
            NotifyError("Error", $"Failed to load device list: {ex.Message}");
        }

        await base.LoadAsync();
    }

    public void Receive(RefreshPairingMessage message)
    {
        // The reload is not awaited, so Receive returns before loading finishes, and the error
        // handling in LoadAsync does not cover it.
        LoadPairedRemotesAsync().FireAndForget();
    }
}
