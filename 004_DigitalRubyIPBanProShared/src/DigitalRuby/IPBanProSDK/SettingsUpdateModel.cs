using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProSDK
{
    public class SettingsUpdateModel : SettingsModel
    {
        public string FailedLoginAttemptsBeforeBan { get; set; }
        public string BanTime { get; set; }
        public string ClearBannedIPAddressesOnRestart { get; set; }
        public string ExpireTime { get; set; }
        public string CycleTime { get; set; }
        public string MinimumTimeBetweenFailedLoginAttempts { get; set; }
        public string FirewallType { get; set; }
        public string FirewallRulePrefix { get; set; }
        public string ProcessToRunOnBan { get; set; }
        public string FirewallRules { get; set; }
        public string FirewallUriRules { get; set; }
        public string Whitelist { get; set; }
        public string WhitelistRegex { get; set; }
        public string Blacklist { get; set; }
        public string BlacklistRegex { get; set; }
        public string UserNameWhitelist { get; set; }
        public string UserNameWhitelistRegex { get; set; }
        public string UserNameWhiteListMinimumEditDistance { get; set; }
        public string FailedLoginAttemptsBeforeBanUserNameWhitelist { get; set; }
        public List<IPBanLogFileToParse> LogFilesToParse { get; set; }
        public EventViewerExpressions EventViewerExpressionsBlock { get; set; }
        public EventViewerExpressions EventViewerExpressionsNotify { get; set; }
        public int CountryBlockRangeEntryCount { get; set; }
        public int RecentListEntryCount { get; set; }
        public int NaughtyListEntryCount { get; set; }
    }
}
