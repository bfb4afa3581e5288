namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Location and provider of an ip address
    /// </summary>
    public class IPAddressGeography
    {
        /// <summary>
        /// City
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// Region
        /// </summary>
        public string Region { get; set; }

        /// <summary>
        /// Country
        /// </summary>
        public string Country { get; set; }

        /// <summary>
        /// Internet service provider
        /// </summary>
        public string ISP { get; set; }
    }
}
