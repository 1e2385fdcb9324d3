/*
 * Exposes the observable list of connected devices, replaceable through its setter.
 */
using Avalonia.Collections;

namespace RenneZa.Device.App.Models;

public interface IConnectedDeviceSession
{
    AvaloniaList<DeviceModel> ConnectedDevices { get; set; }
}
