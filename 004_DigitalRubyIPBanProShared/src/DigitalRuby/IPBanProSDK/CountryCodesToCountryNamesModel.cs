using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Names of country codes
    /// </summary>
    public class CountryCodesToCountryNamesModel
    {
        /// <summary>
        /// Country names, in the order of the codes asked for
        /// </summary>
        public List<string> CountryNames { get; set; }
    }
}
