/*
 * Gates MVC actions on an API key sent in the X-IPBAN-API-KEY header. OnActionExecutionAsync runs
 * the action only when the public ValidateAPIKey succeeds. That method stores the key in
 * HttpContext.Items, then runs a check driven by APIKeysParameters, followed by the signature
 * check TryValidateAPIKeySignature. The parameter check covers an optional key validator, a
 * timestamp window and a per-IP bad key counter kept in IMemoryCache. That check sets 400 on its
 * own failures.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// API key attribute
    /// </summary>
    public class APIKeyAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// HTTP Context item key for the public API id
        /// </summary>
        public const string KeyPublicAPIKey = "PUBLIC_API_KEY";

        /// <summary>
        /// Lifetime of a per-IP bad key counter, counted from when the counter entry is first
        /// created.
        /// </summary>
        private static readonly TimeSpan fiveMinutes = TimeSpan.FromMinutes(5.0);

        private readonly bool requireAPIKey;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="requireAPIKey">Whether to require the api key</param>
        public APIKeyAttribute(bool requireAPIKey)
            : base()
        {
            this.requireAPIKey = requireAPIKey;
            base.Order = 0;
        }

        /// <summary>
        /// Api action execution
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="next">Next delegate</param>
        /// <returns>Awaitable task</returns>
        public async override Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // When validation fails the next delegate is not called, so the action never runs and
            // the response keeps whatever status validation set.
            if (await ValidateAPIKey(context.HttpContext, requireAPIKey))
            {
                // continue onward
                await base.OnActionExecutionAsync(context, next);
            }
        }

        /// <summary>
        /// Validate an API key in an http context. If invalid, the response status code will be set to bad request
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>True if valid, false if not</returns>
        public static async Task<bool> ValidateAPIKey(HttpContext context, bool requireAPIKey)
        {
            // Only the first header value is used; a missing header gives null, which skips the
            // rate limit, key and timestamp checks in the private ValidateAPIKey.
            string publicApiKey = (context.Request.Headers.ContainsKey("X-IPBAN-API-KEY") ?
                context.Request.Headers["X-IPBAN-API-KEY"].First() : null);
            bool oldApiKey = false;
            // This one key value skips the signature check at the end, though it still goes
            // through the parameter checks.
            if (publicApiKey == "OLD_PUBLIC_API_KEY_PLACEHOLDER")
            {
                // special case for the old vetted plugins which were compiled with this key, now expired
                oldApiKey = true;
            }
            SecureString publicApiKeySecure = (string.IsNullOrWhiteSpace(publicApiKey) ? null : publicApiKey.ToSecureString());
            if (publicApiKeySecure != null)
            {
                // Stored so later code in the same request can read the key under KeyPublicAPIKey;
                // nothing is stored for a blank key.
                context.Items[KeyPublicAPIKey] = publicApiKeySecure;
            }
            // Both checks must pass, and the signature check runs only if the first succeeded, so
            // a rate-limited or rejected key never reaches it.
            return (await ValidateAPIKey(context, publicApiKey, publicApiKeySecure) &&
                (oldApiKey || context.TryValidateAPIKeySignature(requireAPIKey, publicApiKeySecure, false)));
        }

        /// <summary>
        /// Accepts the X-IPBAN-TIMESTAMP header only as a plain integer of Unix milliseconds within
        /// five minutes either side of IPBanService.UtcNow; each failure is logged with the
        /// forwarded client IP.
        /// </summary>
        private static bool ValidateTimestamp(HttpContext context)
        {
            if (!context.Request.Headers.ContainsKey("X-IPBAN-TIMESTAMP"))
            {
                Logger.Warn("Missing header timestamp from ip {0}", context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded));
                return false;
            }

            string timestampString = context.Request.Headers["X-IPBAN-TIMESTAMP"].ToString();
            // NumberStyles.None rejects signs, whitespace and separators, so "-5" or " 123" fail
            // here.
            if (!long.TryParse(timestampString, NumberStyles.None, CultureInfo.InvariantCulture, out long timestamp))
            {
                Logger.Warn("Bad header timestamp {0} from ip {1}", timestampString, context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded));
                return false;
            }

            DateTime timestampDt = timestamp.ToDateTimeUnixMilliseconds();
            DateTime utcNow = IPBanService.UtcNow;
            DateTime fiveMinutesBefore = utcNow.AddMinutes(-5.0);
            // The window runs from now minus five minutes to now plus five minutes, ends included:
            // with now at 12:00, a stamp at 11:56 passes and one at 12:06 fails.
            DateTime fiveMinutesAfter = fiveMinutesBefore.AddMinutes(10.0);
            if (timestampDt < fiveMinutesBefore || timestampDt > fiveMinutesAfter)
            {
                Logger.Warn("Header timestamp {0} out of range from ip {1}", timestampString, context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded));
                return false;
            }
            return true;
        }

        private static async Task<bool> ValidateAPIKey(HttpContext context, string publicApiKey, SecureString publicApiKeySecure)
        {
            // With no APIKeysParameters registered, every request passes this check.
            APIKeysParameters parameters = context.RequestServices.GetService<APIKeysParameters>();
            if (parameters is null)
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(publicApiKey))
            {
                // bad api key rate limiting
                IMemoryCache cache = context.RequestServices.GetRequiredService<IMemoryCache>();
                // Keyed by forwarded client IP, so all bad keys from one address add to one count.
                string cacheKey = "BadApiKey_" + context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded).ToString();
                StructReference<int> badApiKeyCount = cache.Get<StructReference<int>>(cacheKey);
                // Once an address reaches MaxBadApiKeyCount failures (3 by default), even a
                // correct key is refused until the counter entry expires.
                if (badApiKeyCount is not null && badApiKeyCount.Value >= parameters.MaxBadApiKeyCount)
                {
                    Logger.Warn("Too many bad api keys sent from ip {0}", context.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.Forwarded));
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return false;
                }

                // A null validator accepts any key; publicApiKeySecure is non-null here because
                // the key is not blank.
                bool valid = (parameters.ValidatePublicApiKey is null || publicApiKeySecure is null ? true : await parameters.ValidatePublicApiKey(publicApiKeySecure));
                if (valid && parameters.ValidateTimestamp && !string.IsNullOrWhiteSpace(publicApiKey))
                {
                    valid = ValidateTimestamp(context);
                }
                if (!valid)
                {
                    // Concurrent failures from the same IP share one counter object, created at
                    // zero with an absolute five-minute expiry that later failures do not extend.
                    badApiKeyCount = await cache.GetOrCreateCollapsedAsync(cacheKey, (entry) =>
                    {
                        entry.AbsoluteExpirationRelativeToNow = fiveMinutes;
                        // A size is set so the entry can be stored in a memory cache that has a
                        // size limit.
                        entry.Size = 16L;
                        return Task.FromResult(new StructReference<int>());
                    });
                    // The cached object is changed in place rather than replaced, and Interlocked
                    // makes sure parallel failures are each counted.
                    System.Threading.Interlocked.Increment(ref badApiKeyCount.Value);
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return false;
                }
            }
            return true;
        }
    }
}
