using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public interface IIPWriteService : IBaseService
{
    /// <summary>
    /// Returns a progress model for the write; the view model is passed in so the write can refer
    /// back to it.
    /// </summary>
    ProgressBarModel WriteIPSettings(DeviceModel supportedDevice, IPParameters ipSettings,
        DeviceIPSettingsViewModel      ipSettingsViewModel, bool reconnectOnReboot);
}
