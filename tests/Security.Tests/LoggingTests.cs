using System;
using System.Linq;
using System.Threading;

using DigitalRuby.IPBanProShared;

using Microsoft.Extensions.Logging;

using NLog;
using NLog.Targets;

using Xunit;

using ILogger = Microsoft.Extensions.Logging.ILogger;
using Logger = DigitalRuby.IPBanCore.Logger;

namespace Security.Tests
{
    public sealed class LoggingTests : IDisposable
    {
        private readonly MemoryTarget memory = new MemoryTarget("library-" + Guid.NewGuid().ToString("N")) { Layout = "${level:uppercase=true}|${message}" };

        public LoggingTests()
        {
            // the project's Logger sets up NLog the first time it is used; lines are caught beside its own targets
            Logger.Debug("logging tests start");
            LogManager.Configuration.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, memory);
            LogManager.ReconfigExistingLoggers();
        }

        public void Dispose()
        {
            LogManager.Configuration.RemoveTarget(memory.Name);
            LogManager.ReconfigExistingLoggers();
        }

        private string[] Lines(string text) => memory.Logs.ToArray().Where(l => l.Contains(text)).ToArray();

        /// <summary>
        /// Lines logged through Microsoft.Extensions.Logging with the provider reach the project's log at their level,
        /// with the exception; levels the log doesn't take are off.
        /// </summary>
        [Fact]
        public void ProviderWritesIntoProjectLog()
        {
            using (ILoggerFactory factory = LoggerFactory.Create(builder => builder.AddProvider(new IPBanProLogProvider())))
            {
                ILogger logger = factory.CreateLogger("Library.Category");
                logger.LogWarning("provider line {Number}", 42);
                logger.LogError(new InvalidOperationException("provider failure"), "provider error");
                logger.LogDebug("provider debug");
                Assert.False(logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug));
            }
            Assert.Equal(new[] { "WARN|provider line 42" }, Lines("provider line"));
            string error = Assert.Single(Lines("provider error"));
            Assert.StartsWith("ERROR|provider error" + Environment.NewLine + "System.InvalidOperationException: provider failure", error);
            Assert.Empty(Lines("provider debug"));
        }

        /// <summary>
        /// After two warm-up runs a profiled key warns each time a run is slower than the slowest one seen.
        /// </summary>
        [Fact]
        public void ProfilerWarnsOnSlowerRuns()
        {
            string key = "profile-" + Guid.NewGuid().ToString("N");
            foreach (int sleep in new[] { 300, 300, 200, 0, 700 })
            {
                using (CPUIncreaseProfiler.Profile(key))
                {
                    Thread.Sleep(sleep);
                }
            }
            string[] warnings = Lines(key);
            Assert.Equal(2, warnings.Length);
            Assert.All(warnings, w => Assert.StartsWith("WARN|Profile " + key + " took ", w));
        }
    }
}
