/*
 * Bridges Avalonia's internal logging to NLog. Each event is filtered by a minimum level and an
 * optional list of areas, then written through an NLog logger named after the source object's
 * type, with the area prefixed to the message. Loggers are cached per type in a static dictionary
 * that all sink instances share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using ILogger = NLog.ILogger;
using LogLevel = NLog.LogLevel;

namespace RenneZa.Device.App.Sinks;

public class NLogSink : ILogSink
{
    private static readonly ConcurrentDictionary<Type, ILogger> LoggerCache = new();
    private readonly IList<string> _areas;
    private readonly LogEventLevel _level;

    public NLogSink(LogEventLevel minimumLevel, IList<string> areas = null)
    {
        _level = minimumLevel;
        // An empty list is treated like null, and either one lets every area pass.
        _areas = areas != null && areas.Count > 0 ? areas : null;
    }

    public bool IsEnabled(LogEventLevel level, string area)
    {
        // For example, with minimum Warning and areas ["Binding"], an Error in "Binding" passes
        // and a Warning in "Layout" does not, while with no areas any Warning or higher passes.
        return level >= _level && (_areas?.Contains(area) ?? true);
    }

    public void Log(LogEventLevel level, string area, object source, string messageTemplate)
    {
        if (IsEnabled(level, area))
        {
            ILogger logger = null;

            // With no source, events go to a logger named after the sink type itself.
            if (source != null)
            {
                logger = Resolve(source.GetType());
            }
            else
            {
                logger = Resolve(typeof(NLogSink));
            }

            logger.Log(LogLevelToNLogLevel(level), $"{area}: {messageTemplate}");
        }
    }

    public void Log(LogEventLevel level, string area, object source, string messageTemplate, params object[] propertyValues)
    {
        if (IsEnabled(level, area))
        {
            ILogger logger = null;

            if (source != null)
            {
                logger = Resolve(source.GetType());
            }
            else
            {
                logger = Resolve(typeof(NLogSink));
            }

            // The property values are passed to NLog as the message's arguments.
            logger.Log(LogLevelToNLogLevel(level), $"{area}: {messageTemplate}", propertyValues);
        }
    }

    protected static ILogger Resolve(Type type)
    {
        if (LoggerCache.TryGetValue(type, out var logger))
        {
            return logger;
        }

        // The logger name is the type's full name, for example "Avalonia.Controls.Button".
        logger = LogManager.GetLogger($"{type}");

        // If another thread added the same type first, TryAdd keeps that entry and this call
        // returns its own logger, and NLog gives back the same logger for the same name.
        LoggerCache.TryAdd(type, logger);

        return logger;
    }

    private static LogLevel LogLevelToNLogLevel(LogEventLevel level)
    {
        switch (level)
        {
            case LogEventLevel.Verbose:
                return LogLevel.Trace;
            case LogEventLevel.Debug:
                return LogLevel.Debug;
            case LogEventLevel.Information:
                return LogLevel.Info;
            case LogEventLevel.Warning:
                return LogLevel.Warn;
            case LogEventLevel.Error:
                return LogLevel.Error;
            case LogEventLevel.Fatal:
                return LogLevel.Fatal;
            // Any level not listed above maps to Trace.
            default:
                return LogLevel.Trace;
        }
    }
}
