/*
 * Each call arrives as a Microsoft.Extensions.Logging level and is converted by
 * LogLevelToLogEventLevel before reaching NLog. IsEnabled and Log both use that same mapping, so a
 * level that passes the check is the one written. All output goes to the single logger given at
 * construction.
 */
using System;
using Microsoft.Extensions.Logging;
using NLog;

namespace RenneZa.Core.App.Logging
{
    /// <summary>
    /// Adapts Microsoft.Extensions.Logging calls onto one NLog logger.
    /// </summary>
    public class CustomNLog : Microsoft.Extensions.Logging.ILogger
    {
        /// <summary>
        /// Set once by the constructor and shared by every call on this instance.
        /// </summary>
        private readonly global::NLog.Logger _logger;

        public CustomNLog(global::NLog.Logger logger)
        {
            _logger = logger;
        }
        public IDisposable BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // The answer comes from NLog's configuration for the mapped level. Because None maps
            // to Trace, None counts as enabled whenever Trace is.
            return _logger.IsEnabled(LogLevelToLogEventLevel(logLevel));
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Returning early for disabled levels means state.ToString() is never built for them.
            if (!IsEnabled(logLevel))
            {
                return;
            }
            // The level is mapped a second time here. The message text is state.ToString(), and
            // the exception goes to NLog as its own argument.
            _logger.Log(LogLevelToLogEventLevel(logLevel), exception, state.ToString());
        }


        /// <summary>
        /// Maps levels one to one, e.g. Information to Info and Critical to Fatal. None and any
        /// unlisted value go to Trace.
        /// </summary>
        private global::NLog.LogLevel LogLevelToLogEventLevel(Microsoft.Extensions.Logging.LogLevel loglevel)
        {
            // The two enums use different names for the same steps, e.g. Warning becomes Warn, so
            // each case is named explicitly.
            switch (loglevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    return global::NLog.LogLevel.Debug;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    return global::NLog.LogLevel.Info;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    return global::NLog.LogLevel.Warn;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    return global::NLog.LogLevel.Error;
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    return global::NLog.LogLevel.Fatal;
                case Microsoft.Extensions.Logging.LogLevel.None:
                    return global::NLog.LogLevel.Trace;
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                    return global::NLog.LogLevel.Trace;
            }

            return global::NLog.LogLevel.Trace;
        }
    }
}
