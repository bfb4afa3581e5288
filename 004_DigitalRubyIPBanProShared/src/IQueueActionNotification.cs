namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Queue action notification
    /// </summary>
    public interface IQueueActionNotification
    {
        /// <summary>
        /// Receive the action notification
        /// </summary>
        void QueueActionNotification();
    }
}
