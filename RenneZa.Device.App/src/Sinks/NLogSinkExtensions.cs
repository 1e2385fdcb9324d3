/*
 * Installs an NLogSink as Avalonia's global log sink while the app is built, by default taking
 * Warning and above from every area.
 */
using Avalonia;
using Avalonia.Logging;

namespace RenneZa.Device.App.Sinks;

public static class NLogSinkExtensions
{
    public static AppBuilder LogToNLog(this AppBuilder builder, LogEventLevel level = LogEventLevel.Warning,
        params string[] areas)
    {
        Logger.Sink = new NLogSink(level, areas);
        return builder;
    }
}
