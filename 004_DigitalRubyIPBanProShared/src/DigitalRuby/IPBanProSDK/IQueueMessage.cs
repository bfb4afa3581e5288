namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Something messages can be queued to for sending, i.e. a web socket connection or server
    /// </summary>
    public interface IQueueMessage
    {
        /// <summary>
        /// Queue a message for sending - non-blocking
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="groupId">Group id, greater than zero to only reach subscribers of that group</param>
        /// <returns>True if queued, false otherwise</returns>
        bool QueueMessage(Message message, int groupId = 0);
    }
}
