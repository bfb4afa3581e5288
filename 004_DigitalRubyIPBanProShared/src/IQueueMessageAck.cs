namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Allows acknowledge of queue message
    /// </summary>
    public interface IQueueMessageAck
    {
        /// <summary>
        /// Send a response to a message.
        /// </summary>
        /// <param name="response">Data to send with the response, can be null.</param>
        void QueueAck(object response = null);
    }
}
