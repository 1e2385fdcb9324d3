/*
 * An NLog target named "LogService" keeps an in-memory history of log events for the app's log
 * views. Write turns each event into a LogModel, records the device found under the "IDevice"
 * property, and sends both through StrongReferenceMessenger. GetCachedLogs and
 * GetCachedDeviceSources return copies taken under the lock. The collections are static, so every
 * instance shares one history and one lock.
 */
using NLog.Targets;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

[Target("LogService")]
public class LogService : Target,ILogService
{
    private static readonly List<LogModel> LogModels = new List<LogModel>();
    
    /// <summary>
    /// Keyed by MAC address, so a device that logs many times is stored once, and the latest
    /// instance replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, IDevice> DeviceSources = new Dictionary<string, IDevice>();
    
    private static readonly object Lock = new object();

    public int MaxLogCount { get; } = 32_000;

    protected override void Write(LogEventInfo logEvent)
    {
        // Two fixed startup messages are dropped before any processing.
        if (logEvent.Message is "Initializing WindowsVelopackLocator" or "Starting Velopack App (Run).")
        {
            return;
        }

        string sourceDeviceName = null;
        IDevice sourceDevice = null;
        if (logEvent.HasProperties && logEvent.Properties.TryGetValue("IDevice", out var deviceProperty))
        {
            if (deviceProperty is IDevice device)
            {
                sourceDeviceName = device.DisplayName;
                sourceDevice = device;
                // A device without a MAC address is still attached to the log entry, but it is not
                // registered as a source and not announced.
                if (device.MACAddress != null)
                {
                    lock (Lock)
                        DeviceSources[device.MACAddress] = device;
                    // Sent for every such event, not only the first time a device appears.
                    StrongReferenceMessenger.Default.Send(new NewLogDeviceSource(device));
                }
            }
        }

        // Only one trailing '\n' is stripped: "a\n\n" becomes "a\n".
        var log = new LogModel
        {
            Date = logEvent.TimeStamp,
            Message = logEvent.FormattedMessage.EndsWith('\n') ? logEvent.FormattedMessage[..^1] : logEvent.FormattedMessage,
            LogLevel = logEvent.Level,
            Source = ExtractSource(logEvent.LoggerName),
            Device = sourceDevice,
            DeviceName = sourceDeviceName
        };
        lock (Lock)
        {
            // Once the list holds more than MaxLogCount entries, each new entry first drops the
            // oldest one at index 0.
            if (LogModels.Count > MaxLogCount)
            {
                LogModels.RemoveAt(0);
            }
            LogModels.Add(log);
        }
        // Sent outside the lock, so message handlers run without holding it.
        StrongReferenceMessenger.Default.Send(new NewLogMessage(log));
    }
    
    
    public List<LogModel> GetCachedLogs()
    {
        lock (Lock)
            return LogModels.ToList();
    }

    public List<DeviceSourceModel> GetCachedDeviceSources()
    {
        lock (Lock)
            return DeviceSources.GroupBy(x => x.Value.DisplayName).SelectMany(x => x.Select(d => new DeviceSourceModel
                    {
                        Device = d.Value,
                        DeviceName = (x.Count() == 1) ? d.Value.DisplayName : d.Value.DisplayName + ":" + d.Value.MACAddress,
                    }
                ))
                .ToList();
    }
    
    /// <summary>
    /// Keeps the text after the last dot, so "App.Services.Foo" becomes "Foo". Null or empty
    /// becomes "", and text without a dot is returned as is.
    /// </summary>
    internal static string ExtractSource(string? s) 
        => string.IsNullOrEmpty(s) 
            ? "" 
            : s.Contains('.') ? s.Split('.').Last() : s;
}
