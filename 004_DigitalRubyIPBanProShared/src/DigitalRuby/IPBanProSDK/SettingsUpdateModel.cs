using System.Collections.Generic;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// The settings page: the settings row, plus the client config's appSettings values, which are
    /// read from and written to the config XML by property name. A property with a
    /// LocalizedDisplayNameAttribute is added to appSettings when the key is absent.
    /// </summary>
    public class SettingsUpdateModel : SettingsModel
    {
        /// <summary>
        /// Failed logins from one ip address before it is banned (appSettings key FailedLoginAttemptsBeforeBan)
        /// </summary>
        [LocalizedDisplayName("FailedLoginAttemptsBeforeBan")]
        public string FailedLoginAttemptsBeforeBan { get; set; }

        /// <summary>
        /// How long a ban lasts, a comma separated list of time spans for repeated bans (appSettings key BanTime)
        /// </summary>
        [LocalizedDisplayName("BanTime")]
        public string BanTime { get; set; }

        /// <summary>
        /// Whether bans are cleared when the service restarts (appSettings key ClearBannedIPAddressesOnRestart)
        /// </summary>
        [LocalizedDisplayName("ClearBannedIPAddressesOnRestart")]
        public string ClearBannedIPAddressesOnRestart { get; set; }

        /// <summary>
        /// How long failed logins are remembered (appSettings key ExpireTime)
        /// </summary>
        [LocalizedDisplayName("ExpireTime")]
        public string ExpireTime { get; set; }

        /// <summary>
        /// How often the service runs its cycle (appSettings key CycleTime)
        /// </summary>
        [LocalizedDisplayName("CycleTime")]
        public string CycleTime { get; set; }

        /// <summary>
        /// Failed logins closer together than this count once (appSettings key MinimumTimeBetweenFailedLoginAttempts)
        /// </summary>
        [LocalizedDisplayName("MinimumTimeBetweenFailedLoginAttempts")]
        public string MinimumTimeBetweenFailedLoginAttempts { get; set; }

        /// <summary>
        /// Firewall type (appSettings key FirewallType)
        /// </summary>
        [LocalizedDisplayName("FirewallType")]
        public string FirewallType { get; set; }

        /// <summary>
        /// Prefix of the firewall rule names (appSettings key FirewallRulePrefix)
        /// </summary>
        [LocalizedDisplayName("FirewallRulePrefix")]
        public string FirewallRulePrefix { get; set; }

        /// <summary>
        /// Process run on each ban (appSettings key ProcessToRunOnBan)
        /// </summary>
        [LocalizedDisplayName("ProcessToRunOnBan")]
        public string ProcessToRunOnBan { get; set; }

        /// <summary>
        /// Extra firewall rules (appSettings key FirewallRules)
        /// </summary>
        [LocalizedDisplayName("FirewallRules")]
        public string FirewallRules { get; set; }

        /// <summary>
        /// Firewall rules from urls (appSettings key FirewallUriRules)
        /// </summary>
        [LocalizedDisplayName("FirewallUriRules")]
        public string FirewallUriRules { get; set; }

        /// <summary>
        /// Comma separated ip addresses, ranges or DNS names never banned (appSettings key Whitelist)
        /// </summary>
        [LocalizedDisplayName("IPWhitelist")]
        public string Whitelist { get; set; }

        /// <summary>
        /// Regex of ip addresses never banned (appSettings key WhitelistRegex)
        /// </summary>
        [LocalizedDisplayName("IPWhitelistRegex")]
        public string WhitelistRegex { get; set; }

        /// <summary>
        /// Comma separated ip addresses, ranges or DNS names always banned (appSettings key Blacklist)
        /// </summary>
        [LocalizedDisplayName("IPBlacklist")]
        public string Blacklist { get; set; }

        /// <summary>
        /// Regex of ip addresses always banned (appSettings key BlacklistRegex)
        /// </summary>
        [LocalizedDisplayName("IPBlacklistRegex")]
        public string BlacklistRegex { get; set; }

        /// <summary>
        /// User names whose failed logins ban only after FailedLoginAttemptsBeforeBanUserNameWhitelist (appSettings key UserNameWhitelist)
        /// </summary>
        [LocalizedDisplayName("UserNameWhitelist")]
        public string UserNameWhitelist { get; set; }

        /// <summary>
        /// Regex of whitelisted user names (appSettings key UserNameWhitelistRegex)
        /// </summary>
        [LocalizedDisplayName("UserNameWhitelistRegex")]
        public string UserNameWhitelistRegex { get; set; }

        /// <summary>
        /// Edit distance within which a user name counts as whitelisted (appSettings key UserNameWhiteListMinimumEditDistance)
        /// </summary>
        [LocalizedDisplayName("UserNameWhiteListMinimumEditDistance")]
        public string UserNameWhiteListMinimumEditDistance { get; set; }

        /// <summary>
        /// Failed logins with a whitelisted user name before a ban (appSettings key FailedLoginAttemptsBeforeBanUserNameWhitelist)
        /// </summary>
        [LocalizedDisplayName("FailedLoginsBeforeBanUserNameWhitelist")]
        public string FailedLoginAttemptsBeforeBanUserNameWhitelist { get; set; }

        /// <summary>
        /// Log files to parse, from the config's LogFilesToParse
        /// </summary>
        public List<IPBanLogFileToParse> LogFilesToParse { get; set; }

        /// <summary>
        /// Windows event viewer expressions that lead to a ban
        /// </summary>
        public EventViewerExpressions EventViewerExpressionsBlock { get; set; } = new EventViewerExpressions();

        /// <summary>
        /// Windows event viewer expressions that only notify
        /// </summary>
        public EventViewerExpressions EventViewerExpressionsNotify { get; set; } = new EventViewerExpressions();

        /// <summary>
        /// Count of blocked ip ranges of the blacklisted countries (display only)
        /// </summary>
        public int CountryBlockRangeEntryCount { get; set; }

        /// <summary>
        /// Count of entries of the recent ban list (display only)
        /// </summary>
        public int RecentListEntryCount { get; set; }

        /// <summary>
        /// Count of entries of the naughty list (display only)
        /// </summary>
        public int NaughtyListEntryCount { get; set; }
    }
}
