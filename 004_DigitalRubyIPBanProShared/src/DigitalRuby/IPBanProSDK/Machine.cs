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
    public class Machine
    {
        public long Id { get; set; }
        public string MachineGuid { get; set; }
        public string FQDN { get; set; }
        public string Alias { get; set; }
        public string LocalIPAddress { get; set; }
        public string RemoteIPAddress { get; set; }
        public string MachineWhitelist { get; set; }
        public string Status { get; set; }
        public string Version { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string OSName { get; set; }
        public string OSVersion { get; set; }
        public string Props { get; set; }
        public string Notes { get; set; }
        public string ConfigXml { get; set; }
        public string EmailAddresses { get; set; }
        public IEnumerable<string> EmailAddressesCollection => throw new NotImplementedException();
    }
}
