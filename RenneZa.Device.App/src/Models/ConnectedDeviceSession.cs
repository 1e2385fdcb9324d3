/*
 * Shared session state holding the observable list of connected device models, which starts empty.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Device.App.Models;
public partial class ConnectedDeviceSession : ObservableObject, IConnectedDeviceSession
{
    [ObservableProperty]
    private AvaloniaList<DeviceModel> _connectedDevices = [];
}
