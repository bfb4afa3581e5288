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
    public class Settings
    {
        public long Id { get; set; }
        public string BaseUrl { get; set; }
        public string ConfigXml { get; set; }
        public string CountryBlacklist { get; set; }
        public int MaxActiveBlacklistedIPAddresses { get; set; }
        public int MinimumTrustLevel { get; set; }
        public int RecentListCount { get; set; }
        public int NaughtyListCount { get; set; }
        public string PrivateAPIKey { get; set; }
        public string PublicAPIKey { get; set; }
        public IPAddressEventFlags NotificationFlags { get; set; }
        public string SmtpFrom { get; set; }
        public string SmtpPassword { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpEnableSsl { get; set; }
        public string SmtpServer { get; set; }
        public string SmtpTo { get; set; }
        public string SmtpUser { get; set; }
        public string SmtpBodyTemplate { get; set; }
        public string SmtpSubjectTemplate { get; set; }
        public string SmtpWhoIsSubjectTemplate { get; set; }
        public string SmtpWhoIsBodyTemplate { get; set; }
        public IEnumerable<string> SmtpToAddresses => throw new NotImplementedException();
    }
}
