/*
 * Bridges Microsoft.Extensions.Logging to NLog; the class is both the provider and the logger it
 * hands out. CreateLogger lazily builds one inner instance holding an NLog logger and returns that
 * same instance for every category name, while the outer provider's own logger field stays null.
 * Log and IsEnabled map the level through IPBanCore.Logger.GetNLogLevel and do nothing when there
 * is no logger.
 */
using System;

using Microsoft.Extensions.Logging;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Logging provider for Microsoft Extensions Logging usage
    /// </summary>
    public class IPBanProLogProvider : ILogger, ILoggerProvider
    {
        private global::NLog.Logger logger;
        private IPBanProLogProvider loggerProvider;

        public void Dispose()
        {
        }

        void ILogger.Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (logger == null)
            {
                return;
            }

            global::NLog.LogLevel nlogLevel = IPBanCore.Logger.GetNLogLevel(logLevel);
            string message = formatter(state, exception);
            // When there is an exception, its text follows the formatted message on a new line.
            message += (exception == null ? string.Empty : Environment.NewLine + exception);

            logger.Log(nlogLevel, message);
        }

        bool ILogger.IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            if (logger == null)
            {
                return false;
            }

            global::NLog.LogLevel nlogLevel = IPBanCore.Logger.GetNLogLevel(logLevel);
            return logger.IsEnabled(nlogLevel);
        }

        IDisposable ILogger.BeginScope<TState>(TState state)
        {
            // Scopes are not supported; callers always get null.
            return null;
        }

        ILogger ILoggerProvider.CreateLogger(string categoryName)
        {
            // If building the instance or the NLog logger throws, null is returned instead of an
            // exception.
            try
            {
                loggerProvider ??= new IPBanProLogProvider
                {
                    logger = global::NLog.LogManager.GetCurrentClassLogger()
                };
                return loggerProvider;
            }
            catch
            {
                return null;
            }
        }
    }
}
