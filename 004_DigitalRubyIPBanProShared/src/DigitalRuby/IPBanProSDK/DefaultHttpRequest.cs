using System;
using System.Collections.Generic;
using System.Net;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Http request captured from an http context
    /// </summary>
    public class DefaultHttpRequest : IHttpRequest
    {
        /// <inheritdoc />
        public Uri Uri { get; set; }

        /// <inheritdoc />
        public IPEndPoint RemoteEndPoint { get; set; }

        /// <inheritdoc />
        public IPEndPoint LocalEndPoint { get; set; }

        /// <summary>
        /// Items copied from the http context
        /// </summary>
        public IDictionary<object, object> Items { get; } = new Dictionary<object, object>();
    }
}
