/*
 * Manages device firmware: loads online firmware, fetches online, offline or all FirmwareIndex
 * entries, and starts upgrades or bootloader exits that report through AggregateProgressBarModel.
 */
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IDeviceFirmwareService : IAppDataService
{
    Task LoadOnlineFirmwares();
    Task<FirmwareIndex> GetOnlineFirmwareIndex();
    Task<FirmwareIndex> GetOfflineFirmwareIndex();
    Task<List<FirmwareIndex>> GetAllFirmwareIndexes();
    Task<AggregateProgressBarModel> UpgradeDevicesFirmware(List<DeviceFirmwareUpgradeModel> devices,
        bool reconnectAfterReboot, UnitFirmwareSource source, string localFilePath = null);
    /// <summary>
    /// Takes an IpFirmwareSource; localFilePath, customServerUrl and customServerPort, which
    /// defaults to 80, are optional.
    /// </summary>
    Task<AggregateProgressBarModel> UpgradeDevicesMiddleware(List<DeviceFirmwareUpgradeModel> devices,
        bool reconnectAfterReboot, IpFirmwareSource source, string localFilePath = null, string customServerUrl = null, int customServerPort = 80);
    /// <summary>
    /// Synchronous, unlike both upgrade methods, and takes no source or reconnect option.
    /// </summary>
    AggregateProgressBarModel ExitDevicesBootloaderMode(
        List<DeviceFirmwareUpgradeModel> devices);
}
