namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Kind of event about an ip address, sent from the blocking service to the web admin
    /// </summary>
    public enum IPAddressEventType
    {
        /// <summary>
        /// A failed login from the ip address
        /// </summary>
        FailedLogin,

        /// <summary>
        /// A successful login from the ip address
        /// </summary>
        SuccessfulLogin,

        /// <summary>
        /// The ip address was banned
        /// </summary>
        Blocked,

        /// <summary>
        /// The ip address was unbanned
        /// </summary>
        Unblocked,

        /// <summary>
        /// The ip address attempted a connection (e.g. a request from a blocked country)
        /// </summary>
        Attempt
    }
}
