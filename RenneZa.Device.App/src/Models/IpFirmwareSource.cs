// ReSharper disable InconsistentNaming

namespace RenneZa.Device.App.Models;

/// <summary>
/// Source chosen for UpgradeDevicesMiddleware; UpgradeDevicesFirmware takes UnitFirmwareSource
/// instead.
/// </summary>
public enum IpFirmwareSource
{
    ZenvizoUpgradeServer,
    DownloadFromZenvizo,
    LocalFile,
    CustomUpgradeServer
}
