using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Memory;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Extension methods for http contexts, caches and service providers
    /// </summary>
    public static class IPBanProExtensionMethods
    {
        /// <summary>
        /// Where to take a request's client address from. Each mode falls back to the connection's
        /// remote address when its header is missing or holds no address.
        /// </summary>
        public enum RemoteAddressMode
        {
            /// <summary>
            /// The first address of the X-Forwarded-For header, as a proxy sets it
            /// </summary>
            Forwarded,

            /// <summary>
            /// The X-Real-IP header, the address that really connected to the proxy in front
            /// </summary>
            RealIP,

            /// <summary>
            /// The first for= address of the standard Forwarded header (RFC 7239)
            /// </summary>
            ForwardedHeader
        }

        private static readonly ConcurrentDictionary<(IMemoryCache, object), Lazy<Task<object>>> collapsedCreates = new();

        private static IPAddress ParseAddress(string value)
        {
            // an address may carry a port, i.e. 1.2.3.4:80 or [::1]:80
            value = value?.Trim().Trim('"');
            return (!string.IsNullOrWhiteSpace(value) && IPEndPoint.TryParse(value, out IPEndPoint endPoint) ? endPoint.Address : null);
        }

        /// <summary>
        /// Get the client address of a request
        /// </summary>
        /// <param name="context">Http context</param>
        /// <param name="mode">Where to take the address from</param>
        /// <returns>Client address</returns>
        public static IPAddress GetRemoteIPAddress(this HttpContext context, RemoteAddressMode mode)
        {
            var headers = context.Request.Headers;
            IPAddress address = mode switch
            {
                RemoteAddressMode.Forwarded => ParseAddress(headers["X-Forwarded-For"].ToString().Split(',')[0]),
                RemoteAddressMode.RealIP => ParseAddress(headers["X-Real-IP"].ToString()),
                _ => ParseAddress(headers["Forwarded"].ToString().Split(',')[0].Split(';')
                    .Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("for=", StringComparison.OrdinalIgnoreCase))?[4..])
            };
            return address ?? context.Connection.RemoteIpAddress;
        }

        /// <summary>
        /// Get a cached value or create it; concurrent callers for one key share a single factory call
        /// </summary>
        /// <typeparam name="T">Value type</typeparam>
        /// <param name="cache">Cache</param>
        /// <param name="key">Key</param>
        /// <param name="factory">Creates the value and sets the entry's expiration and size</param>
        /// <returns>Value</returns>
        public static async Task<T> GetOrCreateCollapsedAsync<T>(this IMemoryCache cache, object key, Func<ICacheEntry, Task<T>> factory)
        {
            if (cache.TryGetValue(key, out T value))
            {
                return value;
            }
            var create = collapsedCreates.GetOrAdd((cache, key), k => new Lazy<Task<object>>(async () =>
            {
                try
                {
                    // the entry is committed to the cache when disposed, and only if a value was set
                    using ICacheEntry entry = cache.CreateEntry(key);
                    T created = await factory(entry);
                    entry.Value = created;
                    return created;
                }
                finally
                {
                    collapsedCreates.TryRemove(k, out _);
                }
            }));
            return (T)await create.Value;
        }

        /// <summary>
        /// Validate the api key of a request; sets status code 400 when invalid
        /// </summary>
        /// <param name="context">Http context</param>
        /// <param name="requireAPIKey">Whether a public api key is required</param>
        /// <param name="publicApiKey">Public api key of the request or null if none</param>
        /// <param name="requireSignature">Whether the X-IPBAN-SIGNATURE header must hold the hex HMAC-SHA256 of the
        /// X-IPBAN-TIMESTAMP header, keyed with the public api key</param>
        /// <returns>True if valid, false if not</returns>
        public static bool TryValidateAPIKeySignature(this HttpContext context, bool requireAPIKey, SecureString publicApiKey, bool requireSignature)
        {
            bool valid = (publicApiKey is not null || !requireAPIKey);
            if (valid && requireSignature)
            {
                string timestamp = context.Request.Headers["X-IPBAN-TIMESTAMP"].ToString();
                string signature = context.Request.Headers["X-IPBAN-SIGNATURE"].ToString();
                byte[] key = Encoding.UTF8.GetBytes(new NetworkCredential(string.Empty, publicApiKey).Password ?? string.Empty);
                string expected = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(timestamp)));
                valid = publicApiKey is not null && expected.Equals(signature, StringComparison.OrdinalIgnoreCase);
            }
            if (!valid)
            {
                Logger.Warn("Invalid or missing api key from ip {0}", context.GetRemoteIPAddress(RemoteAddressMode.Forwarded));
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
            }
            return valid;
        }

        /// <summary>
        /// Describe a request for logging: method, url, client address and headers
        /// </summary>
        /// <param name="context">Http context</param>
        /// <returns>Debug string</returns>
        public static string ToDebugString(this HttpContext context)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(context.Request.Method).Append(' ').Append(context.Request.GetDisplayUrl())
                .Append(", ip: ").Append(context.GetRemoteIPAddress(RemoteAddressMode.Forwarded)).AppendLine();
            foreach (var header in context.Request.Headers.Where(h => !h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) &&
                !h.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)))
            {
                sb.Append(header.Key).Append(": ").Append(header.Value.ToString()).AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compile a constructor into a delegate, so later constructions use no reflection
        /// </summary>
        /// <typeparam name="T">Type to construct</typeparam>
        /// <param name="ctor">Constructor</param>
        /// <returns>Activator taking the constructor's arguments in order</returns>
        public static ObjectActivator<T> GetActivator<T>(this ConstructorInfo ctor)
        {
            ParameterExpression args = Expression.Parameter(typeof(object[]), "args");
            var argExpressions = ctor.GetParameters().Select((p, i) =>
                Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(i)), p.ParameterType));
            return Expression.Lambda<ObjectActivator<T>>(Expression.New(ctor, argExpressions), args).Compile();
        }

        /// <summary>
        /// Get a service if registered
        /// </summary>
        /// <typeparam name="T">Service type</typeparam>
        /// <param name="provider">Service provider</param>
        /// <param name="service">Service or default if not registered</param>
        /// <returns>True if found, false if not</returns>
        public static bool TryGetService<T>(this IServiceProvider provider, out T service)
        {
            object obj = provider?.GetService(typeof(T));
            service = (obj is T found ? found : default);
            return obj is T;
        }
    }
}
