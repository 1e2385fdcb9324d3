/*
 * Exposes cached logs, cached device sources and a maximum log count.
 */
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface ILogService
{
    List<LogModel> GetCachedLogs();
    List<DeviceSourceModel> GetCachedDeviceSources();
    int MaxLogCount { get; }
}
