using System;
using System.Net;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// What a web socket handler knows about the http request that opened the socket
    /// </summary>
    public interface IHttpRequest
    {
        /// <summary>
        /// Request uri
        /// </summary>
        Uri Uri { get; }

        /// <summary>
        /// Remote end point
        /// </summary>
        IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Local end point
        /// </summary>
        IPEndPoint LocalEndPoint { get; }
    }
}
