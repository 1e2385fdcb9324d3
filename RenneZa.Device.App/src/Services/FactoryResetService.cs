/*
 * Runs single steps of a factory reset for one device, each through the device communication
 * service. Every method posts a status text to the model's Step on the UI thread, awaits one
 * service call, and returns true. Any exception is caught; a failure text is posted, an error with
 * the exception message is written to the device log, and false is returned instead of rethrowing.
 * The class keeps no state of its own besides the service, so the caller chooses which steps to
 * run, in what order, and whether to go on after a false result.
 */
using Avalonia.Threading;
using NLog;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class FactoryResetService : BaseService, IFactoryResetService
{
    private readonly IGenericDeviceCommunicationService _deviceCommunicationService;

    public FactoryResetService(IGenericDeviceCommunicationService deviceCommunicationService)
    {
        _deviceCommunicationService = deviceCommunicationService;
    }

    public async Task<bool> FactoryResetIp(FactoryResetDeviceModel factoryResetDeviceModel, bool reconnectAfterReboot)
    {
        try
        {
            // Post queues the update without waiting, so the step text may appear after the
            // service call has already started.
            Dispatcher.UIThread.Post(() =>
            {
                factoryResetDeviceModel.Step = $"Resetting IP";
            });
            // ConnectAfterReboot is set on the shared DeviceModel before the call and stays set
            // whether or not the call succeeds.
            factoryResetDeviceModel.DeviceModel.ConnectAfterReboot = reconnectAfterReboot;
            await _deviceCommunicationService.ResetIPSettings(factoryResetDeviceModel.DeviceModel).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                factoryResetDeviceModel.Step = $"Failed to reset IP";
            });
            Logger.WriteDeviceLog(LogLevel.Error, $"Failed to reset IP - {e.Message}", factoryResetDeviceModel.DeviceModel.Device);
            return false;
        }
    }

    public async Task<bool> ClearSipEEParameters(FactoryResetDeviceModel model)
    {
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                model.Step = $"Clearing SIP EE memory";
            });
            await _deviceCommunicationService.ClearSipEEParameters(model.DeviceModel).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                model.Step = $"Failed to clear SIP EE memory";
            });
            Logger.WriteDeviceLog(LogLevel.Error, $"Failed to clear SIP EE memory - {e.Message}", model.DeviceModel.Device);
            return false;
        }
    }

    public async Task<bool> InitFlash(FactoryResetDeviceModel model)
    {
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                model.Step = $"Erasing flash";
            });
            // The direct cast throws InvalidCastException for a device that is not an
            // ISupportedDevice, and the catch below turns that into a false result like any other
            // failure.
            await _deviceCommunicationService.InitializeFlash((ISupportedDevice)model.DeviceModel.Device).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Logger.WriteDeviceLog(LogLevel.Error, $"Failed to init flash - {e.Message}", model.DeviceModel.Device);
            Dispatcher.UIThread.Post(() =>
            {
                model.Step = $"Failed to init flash";
            });
            return false;
        }
    }

    public async Task<bool> FactoryResetUnit(FactoryResetDeviceModel factoryResetDeviceModel)
    {
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                factoryResetDeviceModel.Step = $"Resetting unit";
            });
            await _deviceCommunicationService.ResetUnitSettings(factoryResetDeviceModel.DeviceModel).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Logger.WriteDeviceLog(LogLevel.Error, $"Failed to reset unit - {e.Message}", factoryResetDeviceModel.DeviceModel.Device);
            Dispatcher.UIThread.Post(() =>
            {
                factoryResetDeviceModel.Step = $"Failed to reset unit";
            });
            return false;
        }
    }

    public async Task<bool> RebootDevice(FactoryResetDeviceModel model, bool reconnectAfterReboot)
    {
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                model.Step = $"Rebooting unit";
            });
            // As in FactoryResetIp, the reconnect flag is stored on the DeviceModel before the
            // reboot call and is not reset on failure.
            model.DeviceModel.ConnectAfterReboot = reconnectAfterReboot;
            await _deviceCommunicationService.RebootDevice(model.DeviceModel, true).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            Logger.WriteDeviceLog(LogLevel.Error, $"Failed to reboot unit - {e.Message}", model.DeviceModel.Device);
            Dispatcher.UIThread.Post(() =>
            {
                model.Step = $"Failed to reboot unit";
            });
            return false;
        }
    }
}
