namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// A message kept in a message queue until its destination acks it
    /// </summary>
    public class DurableMessage
    {
        /// <summary>
        /// Key, "action|guid"
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Destination uri
        /// </summary>
        public string Destination { get; set; }

        /// <summary>
        /// Message data
        /// </summary>
        public object Message { get; set; }
    }
}
