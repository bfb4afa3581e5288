/*
 * Wraps the rest of the request pipeline and turns unhandled exceptions and error status codes
 * into logged errors. Where the response is still unwritten, it also writes a JSON body of the
 * form {"message": ..., "error": true}. InvokeAsync enables handling through an HttpContext item.
 * DisableGlobalExceptionHandler clears that item, so exceptions then pass through this middleware
 * and error statuses are only logged. HandleException does the logging and response writing for
 * both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Global exception middleware
    /// </summary>
    public class GlobalExceptionMiddleware
    {
        /// <summary>
        /// Per-request HttpContext.Items key; true enables the JSON error response, false disables
        /// it.
        /// </summary>
        internal const string globalExceptionItemKey = "__AllowGlobalExceptionHandler__";

        private readonly RequestDelegate nextDelegate;
        /// <summary>
        /// Error status codes that are neither logged nor rewritten, on top of 429, which is always
        /// skipped.
        /// </summary>
        private readonly HashSet<int> ignoreStatusCodeErrors;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nextDelegate">Next delegate</param>
        /// <param name="ignoreStatusCodeErrors">Ignore certain response status codes</param>
        public GlobalExceptionMiddleware(RequestDelegate nextDelegate, IEnumerable<int> ignoreStatusCodeErrors)
        {
            this.nextDelegate = nextDelegate;
            this.ignoreStatusCodeErrors = new HashSet<int>(ignoreStatusCodeErrors);
        }

        /// <summary>
        /// Invoke
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>Task</returns>
        public async Task InvokeAsync(HttpContext context)
        {
            // Set before calling the pipeline so later middleware or views can switch it off with
            // DisableGlobalExceptionHandler.
            context.Items[globalExceptionItemKey] = true;

            try
            {
                await nextDelegate(context);

                // Only 4xx and 5xx responses that finished without throwing are inspected here.
                if (context.Response.StatusCode >= 400 && context.Response.StatusCode <= 599)
                {
                    if (!context.Response.HasStarted)
                    {
                        context.Response.Headers["cache-control"] = "no-cache";
                    }
                    // For a 404 this builds an exception with the message "Status: 404" and logs
                    // it; a JSON body is written only if nothing was written yet and no content
                    // type is set.
                    if (context.Response.StatusCode != StatusCodes.Status429TooManyRequests && !ignoreStatusCodeErrors.Contains(context.Response.StatusCode))
                    {
                        HttpStatusCodeException ex = new HttpStatusCodeException(context.Response.StatusCode, "Status: " + context.Response.StatusCode.ToStringInvariant());

                        // log and ignore, we don't want the entire request to fail
                        await HandleException(context, ex, false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // do nothing, client disconnected or timed out
            }
            catch (Exception ex) when (context.Items[globalExceptionItemKey] is not false)
            {
                // a context that disabled the handler (a view) leaves its error to the host, which answers 500
                await HandleException(context, ex, true);
            }
        }

        /// <summary>
        /// Always logs first, then writes JSON only when handling is enabled, the response has not
        /// started and no content type is set, so existing error pages are left as they are.
        /// </summary>
        private async Task HandleException(HttpContext context, Exception ex, bool disableCaching)
        {
            Logger.Error("Global error: {0}, inner error: {1}, Request: {2}", ex, ex.InnerException, context.ToDebugString());
            if ((context.Items.TryGetValue(globalExceptionItemKey, out object value) && value is bool allowException && !allowException) ||
                context.Response.HasStarted ||
                !string.IsNullOrEmpty(context.Response.ContentType))
            {
                return;
            }
            JObject obj = new JObject();
            obj["message"] = (ex.Message + System.Environment.NewLine + (ex.InnerException == null ? string.Empty : ex.InnerException.Message)).Trim();
            obj["error"] = true;

            // A status outside 400–599, such as the default 200, means the failure is not yet
            // reflected in the response.
            bool ignoreStatusCode = (context.Response.StatusCode < 400 || context.Response.StatusCode >= 600);
            string json = obj.ToString(Newtonsoft.Json.Formatting.None);
            byte[] data = Encoding.UTF8.GetBytes(json);

            context.Response.ContentType = "application/json";
            // Length is the UTF-8 byte count, not the character count, so non-ASCII messages are
            // sized correctly.
            context.Response.ContentLength = data.Length;
            // An HttpStatusCodeException supplies its own code. Other exceptions keep an existing
            // 4xx/5xx code, so one thrown after a 404 was set still answers 404, and otherwise
            // answer 500.
            if (ex is HttpStatusCodeException hex)
            {
                context.Response.StatusCode = hex.StatusCode;
            }
            else if (ignoreStatusCode)
            {
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            }
            if (disableCaching)
            {
                context.Response.Headers["cache-control"] = "no-cache";
            }
            await context.Response.Body.WriteAsync(data, 0, data.Length);
        }
    }

    /// <summary>
    /// HttpContext extensions for global exception middleware
    /// </summary>
    public static class HttpContextExtensionsGlobalExceptionMiddleware
    {
        /// <summary>
        /// Disable the global exception handler for this context
        /// </summary>
        /// <param name="context">Context</param>
        public static void DisableGlobalExceptionHandler(this HttpContext context)
        {
            context.Items[GlobalExceptionMiddleware.globalExceptionItemKey] = false;
        }
    }
}
