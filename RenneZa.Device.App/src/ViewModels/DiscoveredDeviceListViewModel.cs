/*
 * Shows discovered, unconnected devices and narrows them by the selected device families, online
 * state and the base filter. Any device whose MAC address is already in ConnectedDevices is
 * hidden. LoadAsync must run before UnloadAsync: it attaches the handlers that rebuild the
 * filtered list whenever families, connections or the offline toggle change, and UnloadAsync
 * detaches them. Incoming messages update device status or trigger a refilter.
 */
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;
using System.Collections.Specialized;
using System.Threading;

namespace RenneZa.Device.App.ViewModels;

public partial class DiscoveredDeviceListViewModel : BaseDeviceListViewModel, IRecipient<MacRebootedMessage>,
    IRecipient<DeviceConnectionStatusChangedMessage>
{
    private readonly IDeviceCacheSession _deviceCacheSession;

    /// <summary>
    /// Offline devices start hidden. The generated setter calls OnIsOfflineHiddenChanged, which
    /// refilters the list.
    /// </summary>
    [ObservableProperty] private bool _isOfflineHidden = true;

    /// <summary>
    /// The token source is cancelled and disposed in UnloadAsync.
    /// </summary>
    private CancellationTokenSource _rc4ACancellationTokenSource = new();

    public DiscoveredDeviceListViewModel(IGenericDeviceCommunicationService deviceCommunicationService,
        IDeviceCacheSession deviceCacheSession, ITagService tagService, IProjectService projectService,
        ICurrentProjectSession currentProjectSession, ILicenseSession licenseSession,
        IDeviceCredentialService deviceCredentialService, IKeyCredentialService keyCredentialService,
        IUpdateSession updateSession, IDeviceConnectionCoordinator connectionCoordinator, IDebugService debugService) :
        base(
            tagService, deviceCacheSession, deviceCommunicationService, projectService, currentProjectSession,
            licenseSession, deviceCredentialService, keyCredentialService, updateSession, connectionCoordinator,
            debugService)
    {
        _deviceCacheSession = deviceCacheSession;
        // The base list is the cache session's UnconnectedDevices collection itself, not a copy
        // taken here.
        ReplaceBaseList(_deviceCacheSession.DiscoveredDeviceSession.UnconnectedDevices);
    }

    /// <summary>
    /// Static, so every instance shares the same family filters and their selection state.
    /// </summary>
    public static AvaloniaList<DeviceFamilyFilterModel> DeviceFamilies { get; set; } = [new(Enums.DeviceFamilyType.MK64)];

    /// <summary>
    /// Flipping IsSelected raises PropertyChanged, which updates the label and filter only while
    /// the handlers from LoadAsync are attached.
    /// </summary>
    public ICommand ToggleDeviceFamilyCommand => CreateCommand<DeviceFamilyFilterModel>(x => x.IsSelected = !x.IsSelected);

    public string SelectedDevicesString
    {
        get
        {
            if (DeviceFamilies.All(x => !x.IsSelected))
                return "Devices (None)";
            if (DeviceFamilies.All(x => x.IsSelected))
                return "Devices (All)";
            var text =
                $"Devices ({string.Join('|', DeviceFamilies.Where(x => x.IsSelected).Select(x => x.Name))})";
            // Text longer than 20 characters is cut to its first 20 and gets "..." appended, so a
            // 25-character label becomes 23 characters.
            if (text.Length > 20)
                return text[..20] + "...";
            return text;
        }
    }

    protected override bool FilterItem(DeviceModel item)
    {
        if (ConnectedDevices.Any(x => x.MacAddress == item.MacAddress)) return false;

        // Families are matched by comparing the enum's ToString with Device.Family. An item with a
        // null Device never matches, so it is filtered out.
        if (!DeviceFamilies.Any(x => x.IsSelected && x.DeviceFamilies.Any(f => f.ToString() == item.Device?.Family)))
        {
            return false;
        }

        if (!item.IsOnline && IsOfflineHidden)
        {
            return false;
        }

        return base.FilterItem(item);
    }

    public override async Task LoadAsync()
    {
        ConnectedDevices.CollectionChanged += ConnectedDevicesOnCollectionChanged;

        // Reconciles statuses with the cache's RebootingList: listed devices are marked Rebooting,
        // and a leftover Rebooting status on an unlisted device becomes NotFound.
        foreach (var device in FullBaseList)
        {
            if (_deviceCacheSession.RebootingList.Any(x => x.MacAddress == device.MacAddress))
            {
                device.DeviceStatus = DeviceStatus.Rebooting;
            }
            else if (device.DeviceStatus == DeviceStatus.Rebooting)
            {
                device.DeviceStatus = DeviceStatus.NotFound;
            }
        }

        // Every family change must refresh both the label and the filter; UnloadAsync detaches
        // these handlers again.
        foreach (var deviceFamily in DeviceFamilies)
        {
            deviceFamily.PropertyChanged += DeviceFamilyFilterModelOnPropertyChanged;
        }

        ResetFilteredBaseList();

        await base.LoadAsync();
    }

    private void DeviceFamilyFilterModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(SelectedDevicesString));
        ResetFilteredBaseList();
    }

    public override Task UnloadAsync()
    {
        ConnectedDevices.CollectionChanged -= ConnectedDevicesOnCollectionChanged;
        foreach (var deviceFamily in DeviceFamilies)
        {
            deviceFamily.PropertyChanged -= DeviceFamilyFilterModelOnPropertyChanged;
        }

        // Cancel and Dispose run on a thread-pool task that is not awaited, so the base unload
        // does not wait for them.
        Task.Run(() =>
        {
            _rc4ACancellationTokenSource.Cancel();
            _rc4ACancellationTokenSource.Dispose();
        });

        return base.UnloadAsync();
    }

    private void ConnectedDevicesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ResetFilteredBaseList();
    }

    public void Receive(MacRebootedMessage message)
    {
        // Every entry with the rebooted MAC is updated, including duplicates.
        foreach (var device in FullBaseList.Where(x => x.MacAddress == message.Value))
        {
            device.DeviceStatus = DeviceStatus.NotFound;
        }
    }

    public void Receive(DeviceConnectionStatusChangedMessage message)
    {
        // The refilter is posted to the Avalonia UI thread instead of running on the thread that
        // delivered the message.
        Dispatcher.UIThread.Post(ResetFilteredBaseList);
    }

    partial void OnIsOfflineHiddenChanged(bool value)
    {
        ResetFilteredBaseList();
    }
}
