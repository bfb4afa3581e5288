namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Ip address ranges of a country
    /// </summary>
    public class IPAddressCountryRangesModel
    {
        /// <summary>
        /// Country ranges
        /// </summary>
        public IPAddressCountryRanges CountryRanges { get; set; }
    }
}
