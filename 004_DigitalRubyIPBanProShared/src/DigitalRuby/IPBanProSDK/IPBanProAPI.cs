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
    public class IPBanProAPI : IDisposable
    {
        public void Dispose() => throw new NotImplementedException();
        public void SetKeys(string publicKey, string privateKey) => throw new NotImplementedException();
        public void SetKeys(SecureString publicKey, SecureString privateKey) => throw new NotImplementedException();
        public Task<IPAddressCountryNamesModel> GetCountryNamesAsync() => throw new NotImplementedException();
        public Task<IPAddressCountryRangesModel> GetIPAddressCountryRangesAsync(string country) => throw new NotImplementedException();
        public Task<BannedIPAddressesModel> GetNaughtyListAsync() => throw new NotImplementedException();
        public Task<RecentBannedIPAddressesModel> GetRecentBanListAsync() => throw new NotImplementedException();
    }
}
