namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// A country's name in one language
    /// </summary>
    public class IPAddressCountryName
    {
        /// <summary>
        /// Country id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Country code, i.e. US
        /// </summary>
        public string CountryCode { get; set; }

        /// <summary>
        /// Country name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Language code of the name, i.e. en
        /// </summary>
        public string LanguageCode { get; set; }
    }
}
