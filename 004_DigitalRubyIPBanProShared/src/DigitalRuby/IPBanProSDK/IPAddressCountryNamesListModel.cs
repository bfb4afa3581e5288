using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Countries matching a query
    /// </summary>
    public class IPAddressCountryNamesListModel
    {
        /// <summary>
        /// Language code of the query
        /// </summary>
        public string LanguageCode { get; set; }

        /// <summary>
        /// Normalized query
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Matching countries, sorted by name
        /// </summary>
        public List<IPAddressCountryName> Names { get; set; }
    }
}
