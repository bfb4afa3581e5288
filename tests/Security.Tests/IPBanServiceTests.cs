/*
 * Runs the core service in the test process against a config built from the shipped one, and
 * records what it reports through a delegate. Each test writes its config into its own temp folder
 * and starts the service there. It then feeds in failed logins, through the plugin or by appending
 * lines to a log file, and polls with WaitFor for the firewall state or the recorded reports.
 * Dispose stops the service and deletes the folder. WaitFor, MakeConfig and FailedLine are
 * internal so the delegate test in the same assembly reuses them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, not in parallel.
    /// </summary>
    [Collection("App")]
    public class IPBanServiceTests : IDisposable
    {
        /// <summary>
        /// Records what the service tells its delegate
        /// </summary>
        private class RecordingDelegate : IIPBanDelegate
        {
            /// <summary>
            /// Concurrent because the service may call the delegate off the test thread while the
            /// tests read the queue.
            /// </summary>
            public ConcurrentQueue<string> Reports { get; } = new ConcurrentQueue<string>();
            public Task Start(IPBanService service) => Task.CompletedTask;
            public void Stop() { }
            /// <summary>
            /// Only failures carry source and user, so the plugin test can check both; the other
            /// reports hold just the kind and the address.
            /// </summary>
            public Task LoginAttemptFailed(string ipAddress, string source, string userName, DateTime timestamp) => Add("failed " + ipAddress + " " + source + " " + userName);
            public Task LoginAttemptSucceeded(string ipAddress, string source, string userName, DateTime timestamp) => Add("succeeded " + ipAddress);
            /// <summary>
            /// The banned flag picks the word, so BanExpires can look for the ban and the unban as
            /// separate reports.
            /// </summary>
            public Task IPAddressBanned(string ipAddress, string source, string userName, bool banned, DateTime timestamp) => Add((banned ? "banned " : "unbanned ") + ipAddress);
            private Task Add(string report)
            {
                Reports.Enqueue(report);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and config
        /// file.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("ipbanservice").FullName;
        private readonly RecordingDelegate recorder = new RecordingDelegate();
        /// <summary>
        /// Null until StartService runs; Dispose allows for that.
        /// </summary>
        private IPBanService service;

        /// <summary>
        /// Checks the condition first, then every 20 ms. It returns true as soon as the condition
        /// holds, and false once more than the limit (10 s by default) has passed. For example, a
        /// condition that becomes true at 150 ms returns after about eight delays.
        /// </summary>
        internal static async Task<bool> WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                await Task.Delay(20);
            }
            return true;
        }

        /// <summary>
        /// The shipped config with fast cycles, no urls, its log file entry pointed at logFile (null to keep the
        /// plugin's) and the given settings
        /// </summary>
        internal static string MakeConfig(string logFile, params (string key, string value)[] settings)
        {
            // The shipped config is read from the test output folder; the tests only change
            // settings in it.
            string config = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DigitalRuby.IPBan.dll.config"));
            if (logFile != null)
            {
                // This is an exact text match. If the shipped entry is written any other way,
                // nothing is replaced and the plugin's log stays the source.
                config = config.Replace("<PathAndMask>ipbanplugin.log</PathAndMask>", "<PathAndMask>" + logFile + "</PathAndMask>");
            }
            // Blanked so the config names no url; the delegate test sets its web socket url back
            // through the settings.
            foreach (string key in new[] { "GetUrlStart", "GetUrlStop", "GetUrlUpdate", "GetUrlConfig", "IPBanPro_UrlWebSocket" })
            {
                config = IPBanConfig.ChangeConfigAppSetting(config, key, string.Empty);
            }
            // 50 ms cycles keep the waits short, and a zero minimum time below lets every failed
            // line count.
            config = IPBanConfig.ChangeConfigAppSetting(config, "CycleTime", "00:00:00:00.050");
            config = IPBanConfig.ChangeConfigAppSetting(config, "MinimumTimeBetweenFailedLoginAttempts", "00:00:00:00");
            // Applied last, so a given setting overrides the defaults above, as the minimum-time
            // test does.
            foreach ((string key, string value) in settings)
            {
                config = IPBanConfig.ChangeConfigAppSetting(config, key, value);
            }
            return config;
        }

        /// <summary>
        /// A line with a UTC time to the millisecond, the address, source SSH and user root. The
        /// delegate test's asserts show the service reads those fields from it.
        /// </summary>
        internal static string FailedLine(string ip, DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " ipban failed login, ip address: " + ip + ", source: SSH, user: root\n";

        private async Task StartService(string logFile, params (string key, string value)[] settings)
        {
            string configPath = Path.Combine(folder, "DigitalRuby.IPBan.dll.config");
            File.WriteAllText(configPath, MakeConfig(logFile, settings));
            service = new IPBanService { ConfigFilePath = configPath, IPBanDelegate = recorder };
            await service.StartAsync(CancellationToken.None);
        }

        public void Dispose()
        {
            // service is null when a test failed before starting it.
            service?.Stop();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Logins IPBanPlugin records (the web admin's) are found through the shipped config's log file entry; the
        /// address is banned at the configured count, and every failure and the ban are reported.
        /// </summary>
        [Fact]
        public async Task PluginFailedLoginsBanAtConfiguredCount()
        {
            await StartService(null, ("FailedLoginAttemptsBeforeBan", "3"));
            // Three failures for the same address, one of them given as an IPv4-mapped IPv6
            // address. The reports show it is counted and reported in its IPv4 form.
            IPBanPlugin.IPBanLoginFailed("IPBanProWebAdmin", "bob", "192.0.2.10");
            IPBanPlugin.IPBanLoginFailed("IPBanProWebAdmin", "bob", "::ffff:192.0.2.10");
            // With a threshold of 3, two failures give two reports and no block yet.
            Assert.True(await WaitFor(() => recorder.Reports.Count == 2));
            Assert.False(service.Firewall.IsIPAddressBlocked("192.0.2.10", out _));

            IPBanPlugin.IPBanLoginFailed("IPBanProWebAdmin", "bob", "192.0.2.10");
            // The third failure makes four reports: three failed and one banned.
            Assert.True(await WaitFor(() => recorder.Reports.Count == 4));
            Assert.True(service.Firewall.IsIPAddressBlocked("192.0.2.10", out string rule));
            // The block is under the service's own ban rule.
            Assert.Equal(service.BanRuleName, rule);
            Assert.Equal(new[] { "failed 192.0.2.10 IPBanProWebAdmin bob", "failed 192.0.2.10 IPBanProWebAdmin bob",
                "failed 192.0.2.10 IPBanProWebAdmin bob", "banned 192.0.2.10" }, recorder.Reports);
        }

        /// <summary>
        /// A whitelisted address (in the form the web admin's whitelisting writes) is never banned.
        /// </summary>
        [Fact]
        public async Task WhitelistedAddressIsNeverBanned()
        {
            string log = Path.Combine(folder, "auth.log");
            await StartService(log, ("FailedLoginAttemptsBeforeBan", "1"), ("Whitelist", "192.0.2.20?2024-01-01T00:00:00.000Z?Whitelisted from Web Admin"));
            // Threshold 1: two lines for the whitelisted address and one for the other.
            File.AppendAllText(log, FailedLine("192.0.2.20", DateTime.UtcNow) + FailedLine("192.0.2.20", DateTime.UtcNow) + FailedLine("192.0.2.21", DateTime.UtcNow));

            // The other address's ban shows the lines were read, so the checks below are not made
            // too early.
            Assert.True(await WaitFor(() => service.Firewall.IsIPAddressBlocked("192.0.2.21", out _)));
            Assert.False(service.Firewall.IsIPAddressBlocked("192.0.2.20", out _));
            Assert.DoesNotContain(recorder.Reports, r => r.Contains("192.0.2.20"));
        }

        /// <summary>
        /// A ban ends when its ban time is over, and the unban is reported.
        /// </summary>
        [Fact]
        public async Task BanExpires()
        {
            string log = Path.Combine(folder, "auth.log");
            await StartService(log, ("FailedLoginAttemptsBeforeBan", "1"), ("BanTime", "00:00:00:00.300"));
            File.AppendAllText(log, FailedLine("192.0.2.30", DateTime.UtcNow));

            // With BanTime at 300 ms, the unban follows the ban well within the wait.
            Assert.True(await WaitFor(() => recorder.Reports.Contains("banned 192.0.2.30")));
            Assert.True(await WaitFor(() => recorder.Reports.Contains("unbanned 192.0.2.30")));
            Assert.False(service.Firewall.IsIPAddressBlocked("192.0.2.30", out _));
        }

        /// <summary>
        /// Failed logins closer than MinimumTimeBetweenFailedLoginAttempts count once, by the times the lines carry,
        /// also when one cycle reads them all.
        /// </summary>
        [Fact]
        public async Task MinimumTimeBetweenFailedLoginsGoesByLineTimes()
        {
            string log = Path.Combine(folder, "auth.log");
            // Threshold 2, with a 1 s minimum between counted failures.
            await StartService(log, ("FailedLoginAttemptsBeforeBan", "2"), ("MinimumTimeBetweenFailedLoginAttempts", "00:00:00:01"));
            DateTime time = DateTime.UtcNow;
            File.AppendAllText(log, FailedLine("192.0.2.50", time) + FailedLine("192.0.2.50", time.AddSeconds(0.5)) +
                FailedLine("192.0.2.51", time) + FailedLine("192.0.2.51", time.AddSeconds(2.0)));

            // The second address's ban shows the lines were processed before the first address is
            // checked.
            Assert.True(await WaitFor(() => service.Firewall.IsIPAddressBlocked("192.0.2.51", out _)));
            Assert.False(service.Firewall.IsIPAddressBlocked("192.0.2.50", out _));
        }
    }
}
