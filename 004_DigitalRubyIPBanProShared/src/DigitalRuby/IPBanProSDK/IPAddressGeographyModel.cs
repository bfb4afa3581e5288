namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Lookup result of one ip address
    /// </summary>
    public class IPAddressGeographyModel
    {
        /// <summary>
        /// Where the address is, null if unknown
        /// </summary>
        public IPAddressGeography Geography { get; set; }
    }
}
