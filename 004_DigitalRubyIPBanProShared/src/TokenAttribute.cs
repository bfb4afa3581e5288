using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Attribute to require a token for a specific action, and set a token for a future page refresh to be used
    /// </summary>
    public class TokenAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Set duration the token is valid. 0 or less to use Cache-Control response header max-age=seconds value.
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// Query string key for token
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="durationSeconds">The amount of time (seconds) for the token to be valid. 0 or less to use Cache-Control response header max-age=seconds value.</param>
        /// <param name="key">Query string key</param>
        public TokenAttribute(int durationSeconds = -1, string key = "token")
        {
            // Highest order runs this filter after the others, just before the action.
            Order = int.MaxValue; // Set to max to make sure this is last thing that is run, but before the action is called. Else authorization filters run before.
            Duration = TimeSpan.FromSeconds(durationSeconds);
            Key = key;
        }

        /// <summary>
        /// Called as an async action filter before the controller action runs
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="next">Next handler</param>
        /// <returns>Task</returns>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            ITokenService tokenService = context.HttpContext.RequestServices.GetRequiredService<ITokenService>();
            string key = context.ActionDescriptor.DisplayName;
            TimeSpan duration = Duration;
            // Any zero or negative duration falls back to max-age from the response Cache-Control
            // header, which must already be set by an earlier filter.
            if (duration.Ticks < 1L)
            {
                var match = Regex.Match(context.HttpContext.Response.Headers["Cache-Control"].FirstOrDefault() ?? string.Empty,
                    "max-age=([0-9]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // max-age digits that overflow an int make int.Parse throw instead of
                    // redirecting.
                    duration = TimeSpan.FromSeconds(int.Parse(match.Groups[1].Value));
                }
                else
                {
                    throw new InvalidOperationException("Duration must be set if not using Cache-Control header");
                }
            }
            // Token is keyed by the action's display name, so every caller of the same action
            // shares it for the duration window.
            var newToken = tokenService.GetToken(key, duration);
            var tokenString = context.HttpContext.Request.Query[Key].FirstOrDefault();
            // A missing or stale token redirects to the same path with the current token; the
            // action runs only when the query token matches.
            if (string.IsNullOrWhiteSpace(tokenString) || tokenString != newToken)
            {
                QueryString queryString = new QueryString();
                // Every other query value is kept, including repeated keys, and any old token
                // value is dropped before the new one is added.
                foreach (var kv in context.HttpContext.Request.Query.Where(kv => kv.Key != Key))
                {
                    foreach (var str in kv.Value)
                    {
                        queryString = queryString.Add(kv.Key, str);
                    }
                }

                // add the token
                queryString = queryString.Add(Key, newToken);

                string url = context.HttpContext.Request.PathBase + context.HttpContext.Request.Path + queryString;
                // The redirect must not be cached, or a browser could replay an expired token URL.
                context.HttpContext.Response.Headers["Cache-Control"] = "no-cache,no-store";
                context.Result = new RedirectResult(url);
            }
            else
            {
                await base.OnActionExecutionAsync(context, next);
            }
        }
    }
}
