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

namespace DigitalRuby.IPBanCore
{
    public class IPBanService
    {
        public static DateTime UtcNow => throw new NotImplementedException();
        public IIPBanDelegate IPBanDelegate { get; set; }
        public string MachineGuid { get; set; }
        public SecureString Authorization { get; set; }
        public bool GotStartUrl { get; set; }
        public string LocalIPAddressString { get; set; }
        public string RemoteIPAddressString { get; set; }
        public string FQDN { get; set; }
        public string Version { get; set; }
        public string OSName { get; set; }
        public string OSVersion { get; set; }
        protected virtual Task<bool> GetUrl(UrlType urlType) => throw new NotImplementedException();
        public Task StartAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
    }
}
