using System;
using System.Threading.Tasks;

using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Distributed service
    /// </summary>
    public interface IDistributedService
    {
        /// <summary>
        /// Received an ack
        /// </summary>
        event Action<IQueueMessage, Message> AckReceived;

        /// <summary>
        /// Add a client
        /// </summary>
        /// <param name="client">Client</param>
        /// <returns>True if added, false if it was an existing client and was replaced</returns>
        bool AddClient(IDistributedServiceClient client);

        /// <summary>
        /// Get a client given destination
        /// </summary>
        /// <param name="destination">Destination</param>
        /// <returns>Client or null if not found</returns>
        IDistributedServiceClient GetClient(Uri destination);

        /// <summary>
        /// Get a client given a queue message
        /// </summary>
        /// <param name="connection">Queue message</param>
        /// <returns>Client or null if not found</returns>
        IDistributedServiceClient GetClient(IQueueMessage connection);

        /// <summary>
        /// Register an action handler
        /// </summary>
        /// <typeparam name="T">Handler type</typeparam>
        /// <param name="actionName">Action name</param>
        /// <param name="handler">Handler</param>
        void RegisterActionHandler<T>(string actionName, Action<IQueueMessageAck, T> handler);

        /// <summary>
        /// Unregister an action handler
        /// </summary>
        /// <typeparam name="T">Handler type</typeparam>
        /// <param name="actionName">Action name</param>
        /// <param name="handler">Handler</param>
        /// <returns>True if removed, false if not</returns>
        bool UnregisterActionHandler<T>(string actionName, Action<IQueueMessageAck, T> handler);

        /// <summary>
        /// Perform an action
        /// </summary>
        /// <param name="actionName">Action to perform</param>
        /// <param name="action">Action. Null for no action data.</param>
        /// <param name="runOnSelf">True to include self in the list of machines to perform the action on, false if not.</param>
        /// <param name="ackTimeout">Acknowledge timeout in milliseconds</param>
        /// <param name="clients">Clients to include in the list of machines to perform the action on</param>
        /// <returns>Task</returns>
        Task PerformAction(string actionName, Func<Task<IQueueActionDataSource>> action, bool runOnSelf = true, int ackTimeout = 30000, params IDistributedServiceClient[] clients);

        /// <summary>
        /// Primary client
        /// </summary>
        IDistributedServiceClient PrimaryClient { get; }

        /// <summary>
        /// Message queue
        /// </summary>
        IMessageQueue Queue { get; }

        /// <summary>
        /// True if this instance is primary, false if not
        /// </summary>
        bool IsPrimary { get; }
    }
}
