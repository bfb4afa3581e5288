using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// The blocking service's config (DigitalRuby.IPBan.dll.config): the log files to parse, the event viewer
    /// expressions and the appSettings that rule banning and the links to the web admin.
    /// </summary>
    public class IPBanConfig
    {
        /// <summary>
        /// Options for every regex of the config
        /// </summary>
        public const RegexOptions DefaultRegexOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private readonly Dictionary<string, string> appSettings = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<IPBanLogFileToParse> logFilesToParse = new List<IPBanLogFileToParse>();
        private readonly List<IPAddressRange> whitelist = new List<IPAddressRange>();
        private readonly List<IPAddressRange> blacklist = new List<IPAddressRange>();
        private readonly HashSet<string> userNameWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private IPBanConfig()
        {
        }

        private static string AppSettingPattern(string key)
        {
            return "<add\\s+key\\s*=\\s*\"" + Regex.Escape(key) + "\"\\s+value\\s*=\\s*\"(?<value>[^\"]*)\"\\s*/>";
        }

        /// <summary>
        /// Change (or add) an appSettings value in config text. The value goes into the text as given, so it must
        /// already be escaped for XML; the rest of the text is left as it is.
        /// </summary>
        /// <param name="config">Config text</param>
        /// <param name="key">Key</param>
        /// <param name="newValue">New value, XML escaped</param>
        /// <returns>New config text</returns>
        public static string ChangeConfigAppSetting(string config, string key, string newValue)
        {
            newValue ??= string.Empty;
            Match match = Regex.Match(config, AppSettingPattern(key));
            if (match.Success)
            {
                Group value = match.Groups["value"];
                return config[..value.Index] + newValue + config[(value.Index + value.Length)..];
            }
            string add = "<add key=\"" + key + "\" value=\"" + newValue + "\" />";
            match = Regex.Match(config, "(?<indent>[ \\t]*)</appSettings>");
            if (match.Success)
            {
                string indent = match.Groups["indent"].Value;
                return config[..match.Index] + indent + "  " + add + Environment.NewLine + config[match.Index..];
            }
            match = Regex.Match(config, "<appSettings\\s*/>");
            if (match.Success)
            {
                return config[..match.Index] + "<appSettings>" + add + "</appSettings>" + config[(match.Index + match.Length)..];
            }
            int end = config.LastIndexOf("</configuration>", StringComparison.Ordinal);
            if (end < 0)
            {
                throw new ArgumentException("Config has no configuration element");
            }
            return config[..end] + "<appSettings>" + add + "</appSettings>" + config[end..];
        }

        /// <summary>
        /// Get an appSettings value from config text, as it is written there (XML escaped)
        /// </summary>
        /// <param name="config">Config text</param>
        /// <param name="key">Key</param>
        /// <returns>Value or null if the key is not there</returns>
        public static string GetConfigAppSetting(string config, string key)
        {
            Match match = Regex.Match(config, AppSettingPattern(key));
            return (match.Success ? match.Groups["value"].Value : null);
        }

        /// <summary>
        /// Load a config from XML text
        /// </summary>
        /// <param name="xml">XML</param>
        /// <returns>Config</returns>
        public static IPBanConfig LoadFromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            IPBanConfig config = new IPBanConfig();
            foreach (XmlElement add in doc.SelectNodes("//appSettings/add").OfType<XmlElement>())
            {
                config.appSettings[add.GetAttribute("key")] = add.GetAttribute("value");
            }
            foreach (XmlElement node in doc.SelectNodes("//LogFilesToParse/LogFiles/LogFile").OfType<XmlElement>())
            {
                config.logFilesToParse.Add(new IPBanLogFileToParse
                {
                    Source = ChildText(node, nameof(IPBanLogFileToParse.Source)),
                    PathAndMask = ChildText(node, nameof(IPBanLogFileToParse.PathAndMask)),
                    FailedLoginRegex = ChildText(node, nameof(IPBanLogFileToParse.FailedLoginRegex)),
                    SuccessfulLoginRegex = ChildText(node, nameof(IPBanLogFileToParse.SuccessfulLoginRegex)),
                    PlatformRegex = ChildText(node, nameof(IPBanLogFileToParse.PlatformRegex))
                });
            }
            config.WindowsEventViewerExpressionsToBlock = LoadExpressions(doc, "//ExpressionsToBlock/Groups/Group");
            config.WindowsEventViewerExpressionsToNotify = LoadExpressions(doc, "//ExpressionsToNotify/Groups/Group");
            config.ParseAppSettings();
            return config;
        }

        private static string ChildText(XmlElement element, string name)
        {
            XmlNode child = element.SelectSingleNode(name);
            return (child == null ? string.Empty : CleanMultilineString(child.InnerText));
        }

        private static EventViewerExpressions LoadExpressions(XmlDocument doc, string xpath)
        {
            EventViewerExpressions expressions = new EventViewerExpressions { Groups = new List<EventViewerExpressionGroup>() };
            foreach (XmlElement node in doc.SelectNodes(xpath).OfType<XmlElement>())
            {
                EventViewerExpressionGroup group = new EventViewerExpressionGroup
                {
                    Source = ChildText(node, nameof(EventViewerExpressionGroup.Source)),
                    Keywords = ChildText(node, nameof(EventViewerExpressionGroup.Keywords)),
                    Path = ChildText(node, nameof(EventViewerExpressionGroup.Path)),
                    Expressions = new List<EventViewerExpression>()
                };
                foreach (XmlElement expression in node.SelectNodes("Expressions/Expression").OfType<XmlElement>())
                {
                    // one line each, so that the web admin can edit them as xpath and regex line pairs
                    group.Expressions.Add(new EventViewerExpression
                    {
                        XPath = JoinLines(ChildText(expression, nameof(EventViewerExpression.XPath))),
                        Regex = JoinLines(ChildText(expression, nameof(EventViewerExpression.Regex)))
                    });
                }
                expressions.Groups.Add(group);
            }
            return expressions;
        }

        /// <summary>
        /// Trim each line of a multi-line config value and the value as a whole (blank lines inside stay)
        /// </summary>
        /// <param name="s">String</param>
        /// <returns>Clean string, null if s is null</returns>
        public static string CleanMultilineString(string s)
        {
            if (s is null)
            {
                return null;
            }
            return string.Join("\n", s.Split('\n').Select(line => line.Trim())).Trim();
        }

        /// <summary>
        /// Join the lines of a multi-line value into one (a long regex may be written on several lines)
        /// </summary>
        /// <param name="s">String</param>
        /// <returns>One line</returns>
        private static string JoinLines(string s)
        {
            return string.Concat((s ?? string.Empty).Split('\n').Select(line => line.Trim()));
        }

        /// <summary>
        /// Make a regex from a config value, its lines joined
        /// </summary>
        /// <param name="regex">Regex text</param>
        /// <returns>Regex or null if the text is blank</returns>
        public static Regex ParseRegex(string regex)
        {
            string text = JoinLines(regex);
            return (text.Length == 0 ? null : new Regex(text, DefaultRegexOptions));
        }

        /// <summary>
        /// Check a regex from a config value
        /// </summary>
        /// <param name="regex">Regex text, lines are joined</param>
        /// <param name="options">Options</param>
        /// <returns>Null if valid (or blank), else the error</returns>
        public static string ValidateRegex(string regex, RegexOptions options)
        {
            string text = JoinLines(regex);
            if (text.Length == 0)
            {
                return null;
            }
            try
            {
                _ = new Regex(text, options);
                return null;
            }
            catch (ArgumentException ex)
            {
                return ex.Message;
            }
        }

        private static TimeSpan ParseTimeSpan(string text, TimeSpan defaultValue)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return defaultValue;
            }
            // DD:HH:MM:SS or DD:HH:MM:SS:ms
            string[] parts = text.Trim().Split(':');
            if (parts.Length == 5 && int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out int ms) &&
                TimeSpan.TryParse(string.Join(':', parts, 0, 4), CultureInfo.InvariantCulture, out TimeSpan span))
            {
                return span.Add(TimeSpan.FromMilliseconds(ms));
            }
            return (TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out span) ? span : defaultValue);
        }

        private static void ParseIPList(string text, List<IPAddressRange> ranges)
        {
            // entries are comma separated, each is an address or range optionally followed by ?timestamp?notes
            foreach (string entry in (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string ip = entry.Split('?')[0].Trim();
                if (ip.Length != 0)
                {
                    try
                    {
                        ranges.Add(IPAddressRange.Parse(ip));
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Ignoring config ip address entry {0}: {1}", ip, ex.Message);
                    }
                }
            }
        }

        private static Regex TryParseRegex(string text, string key)
        {
            try
            {
                return ParseRegex(text);
            }
            catch (ArgumentException ex)
            {
                Logger.Warn("Ignoring invalid {0}: {1}", key, ex.Message);
                return null;
            }
        }

        private void ParseAppSettings()
        {
            if (int.TryParse(GetAppSetting(nameof(FailedLoginAttemptsBeforeBan)), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0)
            {
                FailedLoginAttemptsBeforeBan = count;
            }
            if (int.TryParse(GetAppSetting(nameof(FailedLoginAttemptsBeforeBanUserNameWhitelist)), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) && count > 0)
            {
                FailedLoginAttemptsBeforeBanUserNameWhitelist = count;
            }
            BanTimes = (GetAppSetting("BanTime") ?? string.Empty).Split(',', ';', '|')
                .Select(t => ParseTimeSpan(t, TimeSpan.Zero)).Where(t => t > TimeSpan.Zero).ToArray();
            if (BanTimes.Length == 0)
            {
                BanTimes = new[] { TimeSpan.FromDays(1.0) };
            }
            ExpireTime = ParseTimeSpan(GetAppSetting(nameof(ExpireTime)), ExpireTime);
            CycleTime = ParseTimeSpan(GetAppSetting(nameof(CycleTime)), CycleTime);
            MinimumTimeBetweenFailedLoginAttempts = ParseTimeSpan(GetAppSetting(nameof(MinimumTimeBetweenFailedLoginAttempts)), MinimumTimeBetweenFailedLoginAttempts);
            string prefix = GetAppSetting(nameof(FirewallRulePrefix));
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                FirewallRulePrefix = prefix.Trim();
            }
            ParseIPList(GetAppSetting("Whitelist"), whitelist);
            ParseIPList(GetAppSetting("Blacklist"), blacklist);
            WhitelistRegex = TryParseRegex(GetAppSetting(nameof(WhitelistRegex)), nameof(WhitelistRegex));
            BlacklistRegex = TryParseRegex(GetAppSetting(nameof(BlacklistRegex)), nameof(BlacklistRegex));
            userNameWhitelist.UnionWith((GetAppSetting("UserNameWhitelist") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            UserNameWhitelistRegex = TryParseRegex(GetAppSetting(nameof(UserNameWhitelistRegex)), nameof(UserNameWhitelistRegex));
        }

        private static bool ListMatches(string ipAddress, IEnumerable<IPAddressRange> ranges, Regex regex)
        {
            if (!System.Net.IPAddress.TryParse(ipAddress, out System.Net.IPAddress ip))
            {
                return false;
            }
            return ranges.Any(r => r.Contains(ip)) || (regex != null && regex.IsMatch(ipAddress));
        }

        /// <summary>
        /// Get an appSettings value
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Value or null if not there</returns>
        public string GetAppSetting(string key)
        {
            return (appSettings.TryGetValue(key, out string value) ? value : null);
        }

        /// <summary>
        /// Get the url the config names for a url type (appSettings key GetUrl + type, e.g. GetUrlUpdate)
        /// </summary>
        /// <param name="urlType">Url type</param>
        /// <returns>Url or null if none</returns>
        public string GetUrl(UrlType urlType)
        {
            string url = GetAppSetting("GetUrl" + urlType)?.Trim();
            return (string.IsNullOrWhiteSpace(url) ? null : url);
        }

        /// <summary>
        /// Whether an address is in the whitelist or matches the whitelist regex (never banned)
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <returns>True if whitelisted</returns>
        public bool IsWhitelisted(string ipAddress) => ListMatches(ipAddress, whitelist, WhitelistRegex);

        /// <summary>
        /// Whether an address is in the blacklist or matches the blacklist regex (banned on its first failed login)
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <returns>True if blacklisted</returns>
        public bool IsBlacklisted(string ipAddress) => ListMatches(ipAddress, blacklist, BlacklistRegex);

        /// <summary>
        /// Whether a user name is one of UserNameWhitelist (exact, ignoring case) or matches UserNameWhitelistRegex
        /// </summary>
        /// <param name="userName">User name</param>
        /// <returns>True if whitelisted</returns>
        public bool IsUserNameWhitelisted(string userName) =>
            userName != null && (userNameWhitelist.Contains(userName) || (UserNameWhitelistRegex != null && UserNameWhitelistRegex.IsMatch(userName)));

        /// <summary>
        /// Log files to parse
        /// </summary>
        public IEnumerable<IPBanLogFileToParse> LogFilesToParse => logFilesToParse;

        /// <summary>
        /// Windows event viewer expressions whose matches count as failed logins
        /// </summary>
        public EventViewerExpressions WindowsEventViewerExpressionsToBlock { get; private set; }

        /// <summary>
        /// Windows event viewer expressions whose matches are only reported
        /// </summary>
        public EventViewerExpressions WindowsEventViewerExpressionsToNotify { get; private set; }

        /// <summary>
        /// Failed logins from one address before it is banned
        /// </summary>
        public int FailedLoginAttemptsBeforeBan { get; private set; } = 5;

        /// <summary>
        /// Failed logins from one address with a whitelisted user name before it is banned
        /// </summary>
        public int FailedLoginAttemptsBeforeBanUserNameWhitelist { get; private set; } = 20;

        /// <summary>
        /// Ban times (BanTime, comma separated): the first ban of an address lasts the first, a later ban the next
        /// </summary>
        public TimeSpan[] BanTimes { get; private set; }

        /// <summary>
        /// How long failed logins of an address are remembered
        /// </summary>
        public TimeSpan ExpireTime { get; private set; } = TimeSpan.FromDays(1.0);

        /// <summary>
        /// Time between the service's cycles
        /// </summary>
        public TimeSpan CycleTime { get; private set; } = TimeSpan.FromSeconds(15.0);

        /// <summary>
        /// Failed logins of one address closer together than this count once
        /// </summary>
        public TimeSpan MinimumTimeBetweenFailedLoginAttempts { get; private set; } = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Prefix of the firewall rules the service makes
        /// </summary>
        public string FirewallRulePrefix { get; private set; } = "IPBan_";

        /// <summary>
        /// Whitelisted addresses and ranges
        /// </summary>
        public IReadOnlyList<IPAddressRange> Whitelist => whitelist;

        /// <summary>
        /// Blacklisted addresses and ranges, always banned
        /// </summary>
        public IReadOnlyList<IPAddressRange> Blacklist => blacklist;

        /// <summary>
        /// Whitelist regex, null if none
        /// </summary>
        public Regex WhitelistRegex { get; private set; }

        /// <summary>
        /// Blacklist regex, null if none
        /// </summary>
        public Regex BlacklistRegex { get; private set; }

        /// <summary>
        /// User name whitelist regex, null if none
        /// </summary>
        public Regex UserNameWhitelistRegex { get; private set; }
    }
}
