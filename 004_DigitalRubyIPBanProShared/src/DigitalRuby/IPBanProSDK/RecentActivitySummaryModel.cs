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
    public class RecentActivitySummaryModel
    {
        public List<CountrySummaryModel> CountrySummaries { get; set; }
        public int SumRecentBannedIPAddresses { get; set; }
        public int SumRecentFailedLogins { get; set; }
        public int SumRecentSuccessfulLogins { get; set; }
    }
}
