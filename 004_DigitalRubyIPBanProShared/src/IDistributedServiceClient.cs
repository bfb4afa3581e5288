using System;
using System.Threading.Tasks;

using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Distributed service client
    /// </summary>
    public interface IDistributedServiceClient : IQueueMessage, IDisposable, IRemoteEndPoint
    {
        /// <summary>
        /// Accept
        /// </summary>
        /// <param name="messageHandler">Message handler</param>
        /// <returns>Task</returns>
        Task Accept(Func<IQueueMessage, Message, Task> messageHandler);

        /// <summary>
        /// Reject, close socket
        /// </summary>
        void Reject();
    }

    /// <summary>
    /// Distributed service client connection
    /// </summary>
    public interface IDistributedServiceClientConnectionFactory
    {
        /// <summary>
        /// Create a service client
        /// </summary>
        /// <param name="sourceUri">Us</param>
        /// <param name="destUri">Source</param>
        /// <param name="destEndPoint">Source endpoint</param>
        /// <param name="serializer">Serializer</param>
        /// <param name="messageHandler">Message received handler</param>
        /// <param name="reconnectInterval">Reconnect interval</param>
        /// <returns>Client connection or null if failure</returns>
        Task<IDistributedServiceClient> CreateClient(Uri sourceUri, Uri destUri, System.Net.IPEndPoint destEndPoint,
            ISerializer serializer, Func<IQueueMessage, Message, Task> messageHandler, TimeSpan reconnectInterval);
    }
}
