using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;

using DigitalRuby.IPBanProSDK;

using Microsoft.AspNetCore.Http;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Web socket entry
    /// </summary>
    [DataContract]
    public class WebSocketEntry
    {
        /// <summary>
        /// Whether authentication is required
        /// </summary>
        [DataMember(Order = 1)]
        public bool RequireAuthentication { get; set; }

        /// <summary>
        /// Web socket path handler, takes a context and request and returns a task to handle the socket
        /// </summary>
        [DataMember(Order = 2)]
        public Func<HttpContext, IHttpRequest, Task<WebSocketServerConnection>> PathHandler { get; set; }
    }
}
