using System.Net;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Represents a remote endpoint
    /// </summary>
    public interface IRemoteEndPoint
    {
        /// <summary>
        /// Remote endpoint
        /// </summary>
        IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Uri
        /// </summary>
        System.Uri Uri { get; }
    }
}
