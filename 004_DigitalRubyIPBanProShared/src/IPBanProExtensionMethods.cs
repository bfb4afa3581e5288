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
    public static class IPBanProExtensionMethods
    {
        public enum RemoteAddressMode { Forwarded, RealIP, ForwardedHeader }

        public static System.Net.IPAddress GetRemoteIPAddress(this HttpContext context, RemoteAddressMode mode) => throw new NotImplementedException();
        public static Task<T> GetOrCreateCollapsedAsync<T>(this IMemoryCache cache, object key, Func<ICacheEntry, Task<T>> factory) => throw new NotImplementedException();
        public static bool TryValidateAPIKeySignature(this HttpContext context, bool requireAPIKey, SecureString publicApiKey, bool arg3) => throw new NotImplementedException();
        public static string ToDebugString(this HttpContext context) => throw new NotImplementedException();
        public static ObjectActivator<T> GetActivator<T>(this ConstructorInfo ctor) => throw new NotImplementedException();
        public static bool TryGetService<T>(this IServiceProvider provider, out T service) => throw new NotImplementedException();
    }
}
