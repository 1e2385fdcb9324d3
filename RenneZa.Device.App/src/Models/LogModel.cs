using NLog;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

/// <summary>
/// One entry of the in-memory application log.
/// </summary>
public class LogModel
{
    public DateTime Date { get; set; }
    public string Message { get; set; } = string.Empty;
    public LogLevel LogLevel { get; set; } = LogLevel.Info;
    public string Source { get; set; } = string.Empty;
    public IDevice? Device { get; set; }
    public string? DeviceName { get; set; }
}

/// <summary>
/// A device that has written to the log, under the name the log shows it by.
/// </summary>
public class DeviceSourceModel
{
    public IDevice Device { get; set; } = null!;
    public string DeviceName { get; set; } = string.Empty;
}
