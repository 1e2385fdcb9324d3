/*
 * Adds an NLog helper that writes a message and attaches the related device to the log event as
 * the property "IDevice".
 */
using NLog;


namespace RenneZa.Device.Common;
public static class DeviceExtensions
{

    public static void WriteDeviceLog(this NLog.ILogger logger, NLog.LogLevel logLevel, string message, IDevice device)
    {
        var eventInfo = logger.ForLogEvent(logLevel)
            .Property("IDevice", device)
            .Message(message)
            .LogEvent;

        // LogEvent is null when the logger is not enabled for logLevel, so nothing is written in
        // that case.
        if (eventInfo != null) logger.Log(eventInfo);
    }
}
