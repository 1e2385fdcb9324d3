/*
 * Async factory-reset steps for one device model, each reporting success as a bool; the IP reset
 * and the reboot also let the caller choose whether to reconnect after rebooting.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IFactoryResetService : IBaseService
{
    Task<bool> FactoryResetIp(FactoryResetDeviceModel factoryResetDeviceModel, bool reconnectAfterReboot);

    Task<bool> ClearSipEEParameters(FactoryResetDeviceModel model);
    
    Task<bool> InitFlash(FactoryResetDeviceModel model);

    Task<bool> FactoryResetUnit(FactoryResetDeviceModel model);
    
    Task<bool> RebootDevice(FactoryResetDeviceModel model, bool reconnectAfterReboot);
}
