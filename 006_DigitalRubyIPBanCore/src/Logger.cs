using System;
using System.IO;

using NLog;
using NLog.Config;
using NLog.Targets;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Application log on NLog. Unless an nlog.config beside the program says otherwise, lines go to the console
    /// and to logfile.txt beside the program.
    /// </summary>
    public static class Logger
    {
        private const string layout = "${longdate}|${level:uppercase=true}|${message}";

        private static readonly global::NLog.Logger logger;

        static Logger()
        {
            if (LogManager.Configuration == null)
            {
                var config = new LoggingConfiguration();
                var console = new ConsoleTarget("console") { Layout = layout };
                var file = new FileTarget("file")
                {
                    FileName = Path.Combine(AppContext.BaseDirectory, "logfile.txt"),
                    Layout = layout
                };
                config.AddRule(global::NLog.LogLevel.Info, global::NLog.LogLevel.Fatal, console);
                config.AddRule(global::NLog.LogLevel.Info, global::NLog.LogLevel.Fatal, file);
                LogManager.Configuration = config;
            }
            logger = LogManager.GetLogger("IPBan");
        }

        /// <summary>
        /// Log an exception as an error
        /// </summary>
        /// <param name="ex">Exception</param>
        public static void Error(Exception ex)
        {
            logger.Log(global::NLog.LogLevel.Error, ex?.ToString());
        }

        /// <summary>
        /// Log an error
        /// </summary>
        /// <param name="format">Format string; an exception argument the format does not show is appended</param>
        /// <param name="args">Arguments</param>
        public static void Error(string format, params object[] args)
        {
            Write(global::NLog.LogLevel.Error, format, args);
        }

        /// <summary>
        /// Log a warning
        /// </summary>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments</param>
        public static void Warn(string format, params object[] args)
        {
            Write(global::NLog.LogLevel.Warn, format, args);
        }

        /// <summary>
        /// Log information
        /// </summary>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments</param>
        public static void Info(string format, params object[] args)
        {
            Write(global::NLog.LogLevel.Info, format, args);
        }

        /// <summary>
        /// Log debug information
        /// </summary>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments</param>
        public static void Debug(string format, params object[] args)
        {
            Write(global::NLog.LogLevel.Debug, format, args);
        }

        /// <summary>
        /// Map a Microsoft Extensions Logging level to the NLog level
        /// </summary>
        /// <param name="logLevel">Microsoft Extensions Logging level</param>
        /// <returns>NLog level</returns>
        public static global::NLog.LogLevel GetNLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace: return global::NLog.LogLevel.Trace;
                case Microsoft.Extensions.Logging.LogLevel.Debug: return global::NLog.LogLevel.Debug;
                case Microsoft.Extensions.Logging.LogLevel.Information: return global::NLog.LogLevel.Info;
                case Microsoft.Extensions.Logging.LogLevel.Warning: return global::NLog.LogLevel.Warn;
                case Microsoft.Extensions.Logging.LogLevel.Error: return global::NLog.LogLevel.Error;
                case Microsoft.Extensions.Logging.LogLevel.Critical: return global::NLog.LogLevel.Fatal;
                default: return global::NLog.LogLevel.Off;
            }
        }

        private static void Write(global::NLog.LogLevel level, string format, object[] args)
        {
            if (!logger.IsEnabled(level))
            {
                return;
            }
            string text = format ?? string.Empty;
            if (args != null && args.Length != 0)
            {
                try
                {
                    text = string.Format(text, args);
                }
                catch (FormatException)
                {
                    text += " " + string.Join(", ", args);
                }

                // callers pass the exception after a plain message, e.g. Error("Error doing x", ex)
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] is Exception ex && !(format ?? string.Empty).Contains("{" + i))
                    {
                        text += Environment.NewLine + ex;
                    }
                }
            }
            logger.Log(level, text);
        }
    }
}
