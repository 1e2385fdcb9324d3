/*
 * Holds an observable list of unconnected devices. The discovered-device session adds a discovery
 * start that takes a scan length in seconds.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Device.App.Models;

public partial class UnconnectedDeviceSession : ObservableObject, IUnconnectedDeviceSession
{
    [ObservableProperty]
    private AvaloniaList<DeviceModel> _unconnectedDevices = [];
}

public interface IDiscoveredDeviceSession : IUnconnectedDeviceSession
{
    void StartDiscovery(int scanSeconds);
}
