// ReSharper disable InconsistentNaming

namespace RenneZa.Device.App.Models;

/// <summary>
/// Unit firmware is downloaded or read from a local file; it has no server options.
/// </summary>
public enum UnitFirmwareSource
{
    DownloadFromZenvizo,
    LocalFile,
}
