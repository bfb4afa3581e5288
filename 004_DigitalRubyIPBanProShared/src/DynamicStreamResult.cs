using System;
using System.IO;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Action result that executes given a stream
    /// </summary>
    public class DynamicStreamResult : IActionResult
    {
        private readonly string contentType;
        private readonly Func<Stream, Task> executor;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="contentType">Content type</param>
        /// <param name="executor">Executor with stream</param>
        public DynamicStreamResult(string contentType, Func<Stream, Task> executor)
        {
            this.contentType = contentType;
            this.executor = executor;
        }

        /// <summary>
        /// Optional content length
        /// </summary>
        public long? ContentLength { get; set; }

        /// <summary>
        /// Execute action
        /// </summary>
        /// <param name="context">Context</param>
        public async Task ExecuteResultAsync(ActionContext context)
        {
            context.HttpContext.Response.ContentType = contentType;

            if (ContentLength is null)
            {
                // requires a copy as it appears .NET core has length set to 0 causing browsers to not download or play media
                using MemoryStream ms = new MemoryStream();
                // The whole output is held in memory before any byte is sent.
                await executor(ms);
                context.HttpContext.Response.ContentLength = ms.Length;
                // GetBuffer can be longer than the data, so only ms.Length bytes are written. The
                // int cast limits this path to under 2 GB.
                await context.HttpContext.Response.Body.WriteAsync(ms.GetBuffer(), 0, (int)ms.Length);
            }
            else
            {
                // A zero or negative length leaves the header unset, and the body is then streamed
                // without a known length.
                if (ContentLength > 0)
                {
                    context.HttpContext.Response.ContentLength = ContentLength;
                }
                await executor(context.HttpContext.Response.Body);
            }
        }
    }
}
