/*
 * Keeps the debug switches as bindable properties, copies debug on and off into
 * DeviceDiscovery.IsDebugEnabled, and relays each IsReadPic change to OnReadPicChanged
 * subscribers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

public partial class DebugService : ObservableObject, IDebugService
{
    [ObservableProperty]
    private bool _wasDebugModeEverEnabled;
    [ObservableProperty]
    private bool _isReadPic = true;
    [ObservableProperty]
    private bool _isDebugModeEnabled;

    public void DisableDebugMode()
    {
        IsDebugModeEnabled = false;
        IsReadPic = true;
        DeviceDiscovery.IsDebugEnabled = false;
    }

    public event Action<bool>? OnReadPicChanged;
    public void EnableDebugMode()
    {
        IsDebugModeEnabled = true;
        // DisableDebugMode never clears this, so it stays true once set.
        WasDebugModeEverEnabled = true;
        DeviceDiscovery.IsDebugEnabled = true;
    }

    partial void OnIsReadPicChanged(bool value)
    {
        // The generated setter calls this only when the value actually changes.
        OnReadPicChanged?.Invoke(value);
    }
}
