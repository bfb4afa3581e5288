namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Bans and failed logins of one country
    /// </summary>
    public class CountrySummaryModel
    {
        /// <summary>
        /// Country
        /// </summary>
        public string Country { get; set; }

        /// <summary>
        /// Count of banned ip addresses
        /// </summary>
        public int BannedIPAddressCount { get; set; }

        /// <summary>
        /// Count of failed logins
        /// </summary>
        public int FailedLoginCount { get; set; }
    }
}
