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
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    public class IPBanProBaseApp
    {
        public IPBanProBaseAppOptions Options { get; } = null;
        public IServiceProviderSingleton Services { get; }
        public IPBanProBaseAppState State { get; }
        protected virtual void OnConfigureServices(IServiceCollection services) => throw new NotImplementedException();
        protected virtual void OnConfigure(IApplicationBuilder app) => throw new NotImplementedException();
        protected virtual void OnMapEndPoints(IEndpointRouteBuilder builder) => throw new NotImplementedException();
        protected virtual void OnStopped() => throw new NotImplementedException();
        public static Task AppMain(string[] args, IPBanProBaseApp app) => throw new NotImplementedException();
    }
}
