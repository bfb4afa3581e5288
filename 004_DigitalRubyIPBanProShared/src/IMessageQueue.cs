using System;
using System.Collections.Generic;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Message queue to persist messages between service restarts
    /// </summary>
    public interface IMessageQueue
    {
        /// <summary>
        /// Add a message to the queue
        /// </summary>
        /// <param name="key">Message key, allows for updating an existing message</param>
        /// <param name="message">Message object, can be of any type</param>
        /// <param name="destination">Destination id</param>
        /// <param name="timestamp">Timestamp for the message, default is UTC now</param>
        /// <param name="expires">When the message expires, default is never</param>
        void AppendMessage(string key, object message, string destination, DateTime timestamp = default, DateTime expires = default);

        /// <summary>
        /// Remove a message from the queue
        /// </summary>
        /// <param name="id">Message id</param>
        /// <returns>True if removed, false if not found</returns>
        bool RemoveMessage(string id);

        /// <summary>
        /// Get all messages for a given destination
        /// </summary>
        /// <param name="destination">Message destination id</param>
        /// <param name="timestamp">Message must be added or updated after this timestamp</param>
        /// <returns>Messages</returns>
        IReadOnlyCollection<DurableMessage> GetMessages(string destination = null, DateTime timestamp = default);

        /// <summary>
        /// Delete a destination and all messages
        /// </summary>
        /// <param name="destination">Destination</param>
        /// <returns>Number of messages deleted</returns>
        int DeleteDestination(string destination);

        /// <summary>
        /// Get destinations
        /// </summary>
        /// <returns>List of key value pair, where each item is destination and message count</returns>
        IEnumerable<KeyValuePair<string, int>> GetDestinations();

        /// <summary>
        /// Get count of messages in the queue
        /// </summary>
        /// <returns>Message count</returns>
        int GetCount();

        /// <summary>
        /// Set destination metadata
        /// </summary>
        /// <param name="destination">Destination</param>
        /// <param name="metadata">Metadata</param>
        void SetDestinationMetadata(string destination, Dictionary<string, object> metadata);

        /// <summary>
        /// Get destination metadata
        /// </summary>
        /// <param name="destination">Destination</param>
        /// <returns>Metadata or null if not exist</returns>
        Dictionary<string, object> GetDestinationMetadata(string destination);

        /// <summary>
        /// Get all destination metadatas
        /// </summary>
        /// <returns>Key value pair, key is destination, value is metadata</returns>
        IEnumerable<KeyValuePair<string, Dictionary<string, object>>> GetDestinationMetadatas();
    }
}
