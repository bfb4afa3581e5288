using System;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Http status exception that can be handled to turn into the appropriate http status code
    /// </summary>
    public class HttpStatusCodeException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="statusCode">Status code</param>
        public HttpStatusCodeException(int statusCode)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="statusCode">Status code</param>
        /// <param name="message">Message</param>
        public HttpStatusCodeException(int statusCode, string message) : base(message)
        {
            // The inner-exception constructor also ends here. Its message is inner.ToString(),
            // which carries the inner type and stack trace, and a null inner throws
            // NullReferenceException.
            StatusCode = statusCode;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="statusCode">Status code</param>
        /// <param name="inner">Inner exception</param>
        public HttpStatusCodeException(int statusCode, Exception inner) : this(statusCode, inner.ToString())
        {
        }

        /// <summary>
        /// Status code
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Content type of the response
        /// </summary>
        public string ContentType { get; set; } = "text/plain";
    }
}
