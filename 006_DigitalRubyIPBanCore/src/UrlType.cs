namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Kinds of call the service makes to the url its config names for each (appSettings GetUrl + name)
    /// </summary>
    public enum UrlType
    {
        /// <summary>
        /// The service started
        /// </summary>
        Start,

        /// <summary>
        /// One update cycle ran
        /// </summary>
        Update,

        /// <summary>
        /// The service stopped
        /// </summary>
        Stop,

        /// <summary>
        /// Fetch the config, run with each update
        /// </summary>
        Config,

        /// <summary>
        /// Check-in outside the cycle, for derived services; the service itself does not make it
        /// </summary>
        Check
    }
}
