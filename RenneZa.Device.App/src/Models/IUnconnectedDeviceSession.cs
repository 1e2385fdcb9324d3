/*
 * Exposes the observable list of unconnected devices, replaceable through its setter.
 */
using Avalonia.Collections;

namespace RenneZa.Device.App.Models;

public interface IUnconnectedDeviceSession
{
    AvaloniaList<DeviceModel> UnconnectedDevices { get; set; }
}
