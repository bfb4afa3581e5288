using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;

using DigitalRuby.IPBanCore;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Custom rate limit parameters, inject via services
    /// </summary>
    public class RateLimitParameters
    {
        private readonly Func<Microsoft.AspNetCore.Http.HttpContext, Task<bool>> isBlacklistedFunc;
        private readonly Func<Microsoft.AspNetCore.Http.HttpContext, Task<bool>> isWhitelistedFunc;
        private readonly HashSet<string> silentPaths;

        /// <summary>
        /// Whether rate limiting is enabled, this is per request, you can modify the value at any time to temporarily disable
        /// </summary>
        public bool RateLimitingEnabled { get; set; } = true;

        /// <summary>
        /// Pass in functions for detecting blacklist and whitelist ip addresses
        /// </summary>
        /// <param name="isBlacklistedFunc">Pass null for always disabled</param>
        /// <param name="isWhitelistedFunc">Pass null for always disabled</param>
        /// <param name="silentPaths">Paths that do not include rate limiting headers, or null for none</param>
        public RateLimitParameters(Func<Microsoft.AspNetCore.Http.HttpContext, Task<bool>> isBlacklistedFunc, Func<Microsoft.AspNetCore.Http.HttpContext, Task<bool>> isWhitelistedFunc, HashSet<string> silentPaths)
        {
            // A null function is replaced by one that always returns false, so callers never need
            // a null check.
            this.isBlacklistedFunc = isBlacklistedFunc ?? (context => Task.FromResult(false));
            this.isWhitelistedFunc = isWhitelistedFunc ?? (context => Task.FromResult(false));
            // A null set becomes empty, so no path is silent.
            this.silentPaths = silentPaths ?? new HashSet<string>();
        }

        /// <summary>
        /// Check if an ip address is allowed to not be rate limited
        /// </summary>
        public Task<bool> IsWhitelisted(Microsoft.AspNetCore.Http.HttpContext context)
        {
            return isWhitelistedFunc(context);
        }
        
        /// <summary>
        /// Check if an ip address is blacklisted and the request should be dropped
        /// </summary>
        public Task<bool> IsBlacklisted(Microsoft.AspNetCore.Http.HttpContext context)
        {
            return isBlacklistedFunc(context);
        }

        /// <summary>
        /// Whether a path is silent (no rate limiting headers)
        /// </summary>
        /// <param name="path">Path</param>
        /// <returns>True if silent and no rate limiting headers, false otherwise</returns>
        public bool IsSilentPath(string path)
        {
            return silentPaths.Contains(path);
        }
    }

    /// <summary>
    /// Rate limit attribute, rate limits actions that have this attribute. For this to work you must inject a RateLimitParameters service in your Startup.
    /// </summary>
    public class RateLimitAttribute : ActionFilterAttribute
    {
        private readonly TimeSpan publicWindow;
        private readonly int publicCount;
        private readonly TimeSpan privateWindow;
        private readonly int privateCount;
        private const string acceptEncodingHeader = "Accept-Encoding";

        /// <summary>
        /// Pass in count and seconds windows for public and private counts. If you pass in 0 for any window, no rate limiting will occur.
        /// For example if you pass in 4, 6, 12, 18, the public window would be 6 seconds for 4 requests and the private window would be 18 seconds for 12 requests.
        /// If you specify publicCount and privateCount and not the durations, they both default to 60 seconds (a minute).
        /// </summary>
        /// <param name="publicCount">The allowable number of public requests in the public window</param>
        /// <param name="privateCount">The allowable number of private requests in the private window</param>
        public RateLimitAttribute(int publicCount, int privateCount) : this(60, publicCount, 60, privateCount) { }

        /// <summary>
        /// Pass in count and seconds windows for public and private counts. If you pass in 0 for any window, no rate limiting will occur.
        /// For example if you pass in 4, 6, 12, 18, the public window would be 6 seconds for 4 requests and the private window would be 18 seconds for 12 requests
        /// </summary>
        /// <param name="publicWindowSeconds">Public window in seconds</param>
        /// <param name="publicCount">The allowable number of public requests in the public window</param>
        /// <param name="privateWindowSeconds">Private window in seconds</param>
        /// <param name="privateCount">The allowable number of private requests in the private window</param>
        public RateLimitAttribute(int publicWindowSeconds = 60, int publicCount = 10, int privateWindowSeconds = 60, int privateCount = 20)
        {
            publicWindow = TimeSpan.FromSeconds(publicWindowSeconds);
            this.publicCount = publicCount;
            privateWindow = TimeSpan.FromSeconds(privateWindowSeconds);
            this.privateCount = privateCount;
            // Order 1 places this filter after filters with a lower Order value.
            Order = 1; // run after model binding
        }

        /// <summary>
        /// Rate limiting middleware
        /// </summary>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // When no RateLimitParameters service is registered, limiting is switched off or either
            // window is 0, the action runs without any counting.
            RateLimitParameters parameters = context.HttpContext.RequestServices.GetService<RateLimitParameters>();
            if (parameters != null && parameters.RateLimitingEnabled && publicWindow != TimeSpan.Zero && privateWindow != TimeSpan.Zero)
            {
                var httpContext = context.HttpContext;
                // A blacklisted request returns without calling next. The action never runs, and
                // no status code is set here.
                if (await parameters.IsBlacklisted(httpContext))
                {
                    return;
                }
                if (!(await parameters.IsWhitelisted(httpContext)))
                {
                    string remoteIP = httpContext.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded).ToString();
                    httpContext.Response.Headers["Vary"] = acceptEncodingHeader;
                    IMemoryCache cache = context.HttpContext.RequestServices.GetService<IMemoryCache>();
                    // The counter is kept per action and per client IP. One client therefore gets
                    // a separate budget for each action.
                    string key = "RateLimit_" + context.ActionDescriptor.DisplayName + "_" + remoteIP;
                    httpContext.Items.TryGetValue(APIKeyAttribute.KeyPublicAPIKey, out object privateAccessKey);
                    // A request is treated as private when the user is authenticated or a
                    // SecureString is stored under the PUBLIC_API_KEY item. Private requests use
                    // the private window and count.
                    bool isPrivate = httpContext.User != null && httpContext.User.Identity != null && httpContext.User.Identity.IsAuthenticated ||
                        privateAccessKey is SecureString;
                    TimeSpan window = (isPrivate ? privateWindow : publicWindow);
                    StructReference<int> counter = await IPBanProExtensionMethods.GetOrCreateCollapsedAsync<StructReference<int>>(cache, key, entry =>
                    {
                        // The expiration is absolute from the first request, so the window is
                        // fixed rather than sliding. With the defaults, a public client gets 10
                        // requests per 60 seconds counted from its first hit.
                        entry.AbsoluteExpirationRelativeToNow = window;
                        // A size is set on the entry because a memory cache with a SizeLimit
                        // rejects entries that have no Size.
                        entry.Size = sizeof(int) * 4L;
                        return Task.FromResult(new StructReference<int>());
                    });
                    // The increment is atomic because concurrent requests from the same client
                    // share one counter object.
                    int requests = Interlocked.Increment(ref counter.Value);
                    int maxCount = (isPrivate ? privateCount : publicCount);
                    bool silent = parameters.IsSilentPath(context.HttpContext.Request.Path);
                    if (!silent)
                    {
                        // This value can go negative once the client is over the limit. For
                        // example, with a limit of 10, the 12th request reports -2.
                        httpContext.Response.Headers["X-RateLimit-Remaining"] = (maxCount - requests).ToString(CultureInfo.InvariantCulture);
                        httpContext.Response.Headers["X-RateLimit-Limit"] = maxCount.ToString(CultureInfo.InvariantCulture);
                    }
                    // With the defaults, the 11th public request in a window is rejected. On a
                    // silent path the action is still skipped, but without a 429 status or
                    // headers.
                    if (requests > maxCount)
                    {
                        Logger.Warn("Rate limited {0}, url {1}{2}, {3}/{4}", remoteIP, httpContext.Request.Path, httpContext.Request.QueryString, requests, maxCount);
                        if (!silent)
                        {
                            httpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                        }
                        return;
                    }
                }
            }
            await base.OnActionExecutionAsync(context, next);
        }
    }
}
