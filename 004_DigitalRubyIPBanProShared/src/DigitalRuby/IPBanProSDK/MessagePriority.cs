namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Message group ids by priority
    /// </summary>
    public static class MessagePriority
    {
        /// <summary>
        /// Low priority: group 2000, which every client receives without subscribing
        /// </summary>
        public const int low = 2000;
    }
}
