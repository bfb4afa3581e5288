/*
 * Turns an exception thrown by an MVC action into a compact JSON body of the form {"message": ...,
 * "error": true}, logs the exception, and picks a status code. The synchronous OnException hands
 * off to OnExceptionAsync, which does all the work synchronously and returns an already completed
 * task.
 */
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json.Linq;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Handles api exceptions
    /// </summary>
    public class APIControllerExceptionAttributeAttribute : ExceptionFilterAttribute
    {
        /// <summary>
        /// Exception handling
        /// </summary>
        /// <param name="context">Context</param>
        public override void OnException(ExceptionContext context) => OnExceptionAsync(context);

        /// <summary>
        /// Exception handling
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>Awaitable task</returns>
        public override Task OnExceptionAsync(ExceptionContext context)
        {
            // The inner message follows a newline; Trim drops that trailing newline when there is
            // no inner exception, so a lone message "boom" stays "boom".
            var ret = new JObject
            {
                ["message"] = (context.Exception.Message + System.Environment.NewLine +
                    (context.Exception.InnerException == null ? string.Empty : context.Exception.InnerException.Message)).Trim(),
                ["error"] = true
            };

            // A status still at 200 means nothing else marked the failure, so it becomes 500; a
            // status already set, for example 404, is kept.
            context.Result = new ContentResult
            {
                Content = ret.ToString(Newtonsoft.Json.Formatting.None),
                ContentType = "application/json",
                StatusCode = (context.HttpContext.Response.StatusCode == StatusCodes.Status200OK ?
                    StatusCodes.Status500InternalServerError : context.HttpContext.Response.StatusCode)
            };
            Logger.Error(context.Exception);
            return Task.CompletedTask;
        }
    }
}
