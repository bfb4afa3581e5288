using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// The blocking service: each cycle it reads the new lines of the log files its config names, counts failed
    /// logins per address and bans an address in its in-memory firewall once it has too many, until the ban time
    /// is over. It tells its delegate of every failed and successful login, ban and unban.
    /// </summary>
    public class IPBanService
    {
        /// <summary>
        /// What the service knows of one address
        /// </summary>
        private class AddressState
        {
            public int FailedLoginCount;
            public DateTime LastFailedLogin;
            public DateTime LastCountedFailedLogin;
            public int BanCount;
            public DateTime? BanEndTime;
            public DateTime LastSeen;
        }

        /// <summary>
        /// A log file entry of the config with its regexes made
        /// </summary>
        private class LogFileParser
        {
            public IPBanLogFileToParse LogFile;
            public Regex FailedLoginRegex;
            public Regex SuccessfulLoginRegex;
        }

        /// <summary>
        /// A report for the delegate
        /// </summary>
        private class Report
        {
            public IPAddressEventType Type;
            public string IPAddress;
            public string Source;
            public string UserName;
            public DateTime Timestamp;
        }

        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10.0) };

        private readonly object syncRoot = new object();
        private readonly Dictionary<string, AddressState> addresses = new Dictionary<string, AddressState>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> logFilePositions = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly List<Report> reports = new List<Report>();
        private List<LogFileParser> logFileParsers = new List<LogFileParser>();
        private string configText;
        private CancellationTokenSource cancelToken;
        private Task cycleTask;

        /// <summary>
        /// Current time, UTC
        /// </summary>
        public static DateTime UtcNow => DateTime.UtcNow;

        /// <summary>
        /// Delegate told of what the service sees and does
        /// </summary>
        public IIPBanDelegate IPBanDelegate { get; set; }

        /// <summary>
        /// Id of this machine
        /// </summary>
        public string MachineGuid { get; set; }

        /// <summary>
        /// Value of the Authorization header for calls to the web admin, null if none
        /// </summary>
        public SecureString Authorization { get; set; }

        /// <summary>
        /// Whether the start url was called in this run
        /// </summary>
        public bool GotStartUrl { get; set; }

        /// <summary>
        /// Local ip address of this machine, found at start if not set
        /// </summary>
        public string LocalIPAddressString { get; set; }

        /// <summary>
        /// Ip address this machine is seen from outside with, if known
        /// </summary>
        public string RemoteIPAddressString { get; set; }

        /// <summary>
        /// Fully qualified domain name of this machine, found at start if not set
        /// </summary>
        public string FQDN { get; set; }

        /// <summary>
        /// Version of the program, found at start if not set
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Operating system name, found at start if not set
        /// </summary>
        public string OSName { get; set; }

        /// <summary>
        /// Operating system version, found at start if not set
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// Config file, read at start and again whenever its text changes
        /// </summary>
        public string ConfigFilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "DigitalRuby.IPBan.dll.config");

        /// <summary>
        /// Current config
        /// </summary>
        public IPBanConfig Config { get; private set; }

        /// <summary>
        /// Firewall the bans go to (the machines have no OS firewall to drive)
        /// </summary>
        public IPBanMemoryFirewall Firewall { get; } = new IPBanMemoryFirewall();

        /// <summary>
        /// Name of the firewall rule that holds the service's bans
        /// </summary>
        public string BanRuleName => Config.FirewallRulePrefix + "Block";

        /// <summary>
        /// Start the service: read the config, call the start url and run the cycles in the background
        /// </summary>
        /// <param name="cancellationToken">Cancels the cycles</param>
        /// <returns>Task</returns>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            if (cycleTask != null)
            {
                return;
            }
            SetMachineData();
            lock (syncRoot)
            {
                LoadConfig();
            }
            if (IPBanDelegate != null)
            {
                await IPBanDelegate.Start(this);
            }
            await GetUrl(UrlType.Start);
            cancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cycleTask = Task.Run(CycleLoop);
            Logger.Info("IPBan service started, config {0}", ConfigFilePath);
        }

        /// <summary>
        /// Stop the service: end the cycles, call the stop url and stop the delegate
        /// </summary>
        public void Stop()
        {
            if (cycleTask == null)
            {
                return;
            }
            cancelToken.Cancel();
            try
            {
                cycleTask.Wait(TimeSpan.FromSeconds(30.0));
                GetUrl(UrlType.Stop).Sync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            IPBanDelegate?.Stop();
            cycleTask = null;
            Logger.Info("IPBan service stopped");
        }

        /// <summary>
        /// Whether an address is whitelisted by the config
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <returns>True if whitelisted</returns>
        public bool IsWhitelisted(string ipAddress) => Config.IsWhitelisted(ipAddress);

        /// <summary>
        /// Lift the service's ban of an address and forget its failed logins; the delegate is not told
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <returns>True if the address was banned</returns>
        public bool UnbanIPAddress(string ipAddress)
        {
            string ip = NormalizeIPAddress(ipAddress);
            if (ip == null)
            {
                return false;
            }
            lock (syncRoot)
            {
                bool banned = addresses.TryGetValue(ip, out AddressState state) && state.BanEndTime != null;
                addresses.Remove(ip);
                if (banned)
                {
                    UpdateBanRule();
                }
                return banned;
            }
        }

        /// <summary>
        /// The Authorization as text for a header
        /// </summary>
        /// <returns>Header value or null if none</returns>
        public string GetAuthorizationHeader()
        {
            return (Authorization == null ? null : new NetworkCredential(string.Empty, Authorization).Password);
        }

        /// <summary>
        /// Call the url the config names for a url type (GetUrlStart, GetUrlUpdate, GetUrlStop, GetUrlConfig), its
        /// ###NAME### tokens filled with this machine's data; for Config, the answer becomes the config file
        /// </summary>
        /// <param name="urlType">Url type</param>
        /// <returns>True if the url was called with success</returns>
        protected virtual async Task<bool> GetUrl(UrlType urlType)
        {
            string url = Config?.GetUrl(urlType);
            if (url == null || (urlType == UrlType.Start && GotStartUrl))
            {
                return false;
            }
            url = url.Replace("###IPADDRESS###", Uri.EscapeDataString(LocalIPAddressString ?? string.Empty))
                .Replace("###REMOTEIPADDRESS###", Uri.EscapeDataString(RemoteIPAddressString ?? string.Empty))
                .Replace("###MACHINENAME###", Uri.EscapeDataString(FQDN ?? string.Empty))
                .Replace("###GUID###", Uri.EscapeDataString(MachineGuid ?? string.Empty))
                .Replace("###VERSION###", Uri.EscapeDataString(Version ?? string.Empty))
                .Replace("###OSNAME###", Uri.EscapeDataString(OSName ?? string.Empty))
                .Replace("###OSVERSION###", Uri.EscapeDataString(OSVersion ?? string.Empty));
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                string authorization = GetAuthorizationHeader();
                if (authorization != null)
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }
                using HttpResponseMessage response = await httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                if (urlType == UrlType.Start)
                {
                    GotStartUrl = true;
                }
                else if (urlType == UrlType.Config)
                {
                    string xml = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrWhiteSpace(xml) && xml != configText)
                    {
                        ConfigFilePath.FileWriteAllTextWithRetry(xml, 200, 10);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to get {0} url {1}: {2}", urlType, url, ex.Message);
                return false;
            }
        }

        private async Task CycleLoop()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(Config.CycleTime, cancelToken.Token);
                    await RunCycle();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        private async Task RunCycle()
        {
            lock (syncRoot)
            {
                bool reloaded = LoadConfig();
                if (!reloaded)
                {
                    ReadLogFiles(false);
                }
                UnbanExpired();
            }
            await SendReports();
            await GetUrl(UrlType.Update);
            await GetUrl(UrlType.Config);
        }

        /// <summary>
        /// Read the config file if its text changed; a new config's log files are read from their current end
        /// </summary>
        /// <returns>True if a new config was loaded</returns>
        private bool LoadConfig()
        {
            string text;
            try
            {
                text = File.ReadAllText(ConfigFilePath);
            }
            catch (Exception ex)
            {
                if (Config == null)
                {
                    Logger.Error("Failed to read config file {0}: {1}", ConfigFilePath, ex.Message);
                    Config = IPBanConfig.LoadFromXml("<configuration />");
                }
                return false;
            }
            if (text == configText)
            {
                return false;
            }
            IPBanConfig config;
            try
            {
                config = IPBanConfig.LoadFromXml(text);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load config file {0}: {1}", ConfigFilePath, ex.Message);
                configText = text;
                Config ??= IPBanConfig.LoadFromXml("<configuration />");
                return false;
            }
            List<LogFileParser> parsers = new List<LogFileParser>();
            foreach (IPBanLogFileToParse logFile in config.LogFilesToParse)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(logFile.PlatformRegex) || IPBanConfig.ParseRegex(logFile.PlatformRegex).IsMatch(OSUtility.Instance.Name))
                    {
                        parsers.Add(new LogFileParser
                        {
                            LogFile = logFile,
                            FailedLoginRegex = IPBanConfig.ParseRegex(logFile.FailedLoginRegex),
                            SuccessfulLoginRegex = IPBanConfig.ParseRegex(logFile.SuccessfulLoginRegex)
                        });
                    }
                }
                catch (ArgumentException ex)
                {
                    Logger.Error("Ignoring log file entry {0}, bad regex: {1}", logFile.PathAndMask, ex.Message);
                }
            }
            string oldPrefix = Config?.FirewallRulePrefix;
            Config = config;
            configText = text;
            logFileParsers = parsers;
            if (oldPrefix != null && oldPrefix != config.FirewallRulePrefix)
            {
                Firewall.DeleteRule(oldPrefix + "Block");
                Firewall.DeleteRule(oldPrefix + "Blacklist");
            }
            Firewall.BlockIPAddresses(config.FirewallRulePrefix + "Blacklist", config.Blacklist).Sync();
            UpdateBanRule();
            ReadLogFiles(true);
            Logger.Info("Loaded config {0}, {1} log file entries", ConfigFilePath, parsers.Count);
            return true;
        }

        private static IEnumerable<string> GetLogFiles(string pathAndMask)
        {
            foreach (string line in (pathAndMask ?? string.Empty).Split('\n'))
            {
                string path = line.Trim();
                if (path.Length == 0)
                {
                    continue;
                }
                path = Path.Combine(AppContext.BaseDirectory, path);
                string directory = Path.GetDirectoryName(path);
                string mask = Path.GetFileName(path);
                if (Directory.Exists(directory))
                {
                    foreach (string file in Directory.GetFiles(directory, mask))
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Read the lines added to the log files since the last read; a file seen for the first time is read from
        /// its end when skipToEnd is true (the files there when a config loads), else from its start
        /// </summary>
        private void ReadLogFiles(bool skipToEnd)
        {
            foreach (LogFileParser parser in logFileParsers)
            {
                foreach (string file in GetLogFiles(parser.LogFile.PathAndMask))
                {
                    try
                    {
                        string text = ReadNewText(file, skipToEnd);
                        if (text != null)
                        {
                            foreach (string line in text.Split('\n'))
                            {
                                ParseLine(parser, line.TrimEnd('\r'));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Failed to read log file {0}: {1}", file, ex.Message);
                    }
                }
            }
        }

        private string ReadNewText(string file, bool skipToEnd)
        {
            using FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long length = stream.Length;
            if (!logFilePositions.TryGetValue(file, out long position) || position > length)
            {
                // new file, or the file was cut or replaced
                position = (skipToEnd && !logFilePositions.ContainsKey(file) ? length : 0L);
                logFilePositions[file] = position;
            }
            if (position == length)
            {
                return null;
            }
            byte[] bytes = new byte[length - position];
            stream.Position = position;
            stream.ReadExactly(bytes);

            // only whole lines, the rest is read when its line ends
            int end = Array.LastIndexOf(bytes, (byte)'\n');
            if (end < 0)
            {
                return null;
            }
            logFilePositions[file] = position + end + 1;
            return Encoding.UTF8.GetString(bytes, 0, end);
        }

        private static string NormalizeIPAddress(string ipAddress)
        {
            if (!System.Net.IPAddress.TryParse(ipAddress?.Trim(), out System.Net.IPAddress ip))
            {
                return null;
            }
            return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
        }

        private static bool TryMatch(Regex regex, string line, string defaultSource, out string ipAddress, out string source, out string userName,
            out DateTime timestamp)
        {
            ipAddress = source = userName = null;
            timestamp = UtcNow;
            Match match = regex?.Match(line);
            if (match == null || !match.Success)
            {
                return false;
            }
            ipAddress = NormalizeIPAddress(match.Groups["ipaddress"].Value);
            source = match.Groups["source"].Success ? match.Groups["source"].Value.Trim() : defaultSource;
            userName = match.Groups["username"].Success ? match.Groups["username"].Value.Trim() : null;
            if (match.Groups["timestamp"].Success && DateTime.TryParse(match.Groups["timestamp"].Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime lineTime))
            {
                // the time the line was written, so that lines read in one cycle keep their spacing
                timestamp = lineTime;
            }
            return ipAddress != null;
        }

        private void ParseLine(LogFileParser parser, string line)
        {
            if (line.Length == 0)
            {
                return;
            }
            if (TryMatch(parser.FailedLoginRegex, line, parser.LogFile.Source, out string ip, out string source, out string userName, out DateTime timestamp))
            {
                HandleFailedLogin(ip, source, userName, timestamp);
            }
            else if (TryMatch(parser.SuccessfulLoginRegex, line, parser.LogFile.Source, out ip, out source, out userName, out timestamp))
            {
                Logger.Info("Successful login from {0}, source {1}, user {2}", ip, source, userName);
                reports.Add(new Report { Type = IPAddressEventType.SuccessfulLogin, IPAddress = ip, Source = source, UserName = userName, Timestamp = timestamp });
            }
        }

        /// <summary>
        /// Count a failed login; the count and the times between failed logins go by the lines' times
        /// </summary>
        private void HandleFailedLogin(string ip, string source, string userName, DateTime timestamp)
        {
            if (Config.IsWhitelisted(ip))
            {
                Logger.Info("Ignoring failed login from whitelisted {0}, source {1}, user {2}", ip, source, userName);
                return;
            }
            DateTime now = UtcNow;
            reports.Add(new Report { Type = IPAddressEventType.FailedLogin, IPAddress = ip, Source = source, UserName = userName, Timestamp = timestamp });
            if (!addresses.TryGetValue(ip, out AddressState state))
            {
                addresses[ip] = state = new AddressState();
            }
            state.LastSeen = now;
            if (state.BanEndTime != null)
            {
                return;
            }
            if (timestamp - state.LastFailedLogin > Config.ExpireTime)
            {
                state.FailedLoginCount = 0;
            }
            state.LastFailedLogin = timestamp;
            if (state.FailedLoginCount == 0 || timestamp - state.LastCountedFailedLogin >= Config.MinimumTimeBetweenFailedLoginAttempts)
            {
                state.FailedLoginCount++;
                state.LastCountedFailedLogin = timestamp;
            }
            int maxFailedLogins = (Config.IsUserNameWhitelisted(userName) ? Config.FailedLoginAttemptsBeforeBanUserNameWhitelist : Config.FailedLoginAttemptsBeforeBan);
            Logger.Info("Failed login {0} of {1} from {2}, source {3}, user {4}", state.FailedLoginCount, maxFailedLogins, ip, source, userName);
            if (state.FailedLoginCount >= maxFailedLogins || Config.IsBlacklisted(ip))
            {
                TimeSpan banTime = Config.BanTimes[Math.Min(state.BanCount, Config.BanTimes.Length - 1)];
                state.BanCount++;
                state.FailedLoginCount = 0;
                state.BanEndTime = now + banTime;
                Logger.Warn("Banning {0} for {1}, source {2}, user {3}", ip, banTime, source, userName);
                reports.Add(new Report { Type = IPAddressEventType.Blocked, IPAddress = ip, Source = source, UserName = userName, Timestamp = timestamp });
                UpdateBanRule();
            }
        }

        private void UnbanExpired()
        {
            DateTime now = UtcNow;
            bool changed = false;
            foreach (KeyValuePair<string, AddressState> kv in addresses.ToArray())
            {
                if (kv.Value.BanEndTime != null && kv.Value.BanEndTime <= now)
                {
                    Logger.Warn("Unbanning {0}, ban time is over", kv.Key);
                    kv.Value.BanEndTime = null;
                    changed = true;
                    reports.Add(new Report { Type = IPAddressEventType.Unblocked, IPAddress = kv.Key, Timestamp = now });
                }
                if (kv.Value.BanEndTime == null && now - kv.Value.LastSeen > Config.ExpireTime)
                {
                    // failed logins and past bans are forgotten after the expire time
                    addresses.Remove(kv.Key);
                }
            }
            if (changed)
            {
                UpdateBanRule();
            }
        }

        private void UpdateBanRule()
        {
            IPAddressRange[] banned = addresses.Where(kv => kv.Value.BanEndTime != null).Select(kv => IPAddressRange.Parse(kv.Key)).ToArray();
            Firewall.BlockIPAddresses(BanRuleName, banned).Sync();
        }

        private async Task SendReports()
        {
            Report[] toSend;
            lock (syncRoot)
            {
                toSend = reports.ToArray();
                reports.Clear();
            }
            IIPBanDelegate ipBanDelegate = IPBanDelegate;
            if (ipBanDelegate == null)
            {
                return;
            }
            foreach (Report report in toSend)
            {
                try
                {
                    switch (report.Type)
                    {
                        case IPAddressEventType.FailedLogin:
                            await ipBanDelegate.LoginAttemptFailed(report.IPAddress, report.Source, report.UserName, report.Timestamp);
                            break;

                        case IPAddressEventType.SuccessfulLogin:
                            await ipBanDelegate.LoginAttemptSucceeded(report.IPAddress, report.Source, report.UserName, report.Timestamp);
                            break;

                        default:
                            await ipBanDelegate.IPAddressBanned(report.IPAddress, report.Source, report.UserName, report.Type == IPAddressEventType.Blocked, report.Timestamp);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        private void SetMachineData()
        {
            if (FQDN == null)
            {
                try
                {
                    FQDN = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                }
                catch
                {
                    FQDN = Environment.MachineName;
                }
            }
            LocalIPAddressString ??= NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";
            Version ??= (Assembly.GetEntryAssembly() ?? GetType().Assembly).GetName().Version?.ToString() ?? "1.0.0.0";
            OSName ??= OSUtility.Instance.Name;
            OSVersion ??= Environment.OSVersion.Version.ToString();
        }
    }
}
