/*
 * Creates progress-tracked sessions that load a device's parameter list or write its memory,
 * optionally cancellable and reconnecting on reboot, and applies confirmed memory writes to the
 * cache.
 */
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

public interface IDeviceParameterListService : IBaseService
{
    ProgressBarModel CreateDeviceParameterLoadSession(ISupportedDevice device, CancellationToken ctsToken = default);

    Task<ProgressBarModel> CreateDeviceMemoryWriteSession(DeviceModel device, CancellationToken ctsToken = default,
        bool reconnectOnReboot = false);

    Task ApplyMemoryWritesToCache(List<ParameterConfirmationModel> confirmationModels);
}
