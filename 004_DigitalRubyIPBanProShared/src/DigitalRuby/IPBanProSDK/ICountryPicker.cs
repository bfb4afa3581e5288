using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Looks up country names by typed text or by country code
    /// </summary>
    public interface ICountryPicker
    {
        /// <summary>
        /// Replace the country names
        /// </summary>
        /// <param name="names">Country names</param>
        void Update(IPAddressCountryNamesModel names);

        /// <summary>
        /// Get the countries whose name or code starts with a query
        /// </summary>
        /// <param name="languageCode">Language code, i.e. en or pt-BR</param>
        /// <param name="query">Query</param>
        /// <returns>Matching countries</returns>
        IPAddressCountryNamesListModel GetCountryNamesList(string languageCode, string query);

        /// <summary>
        /// Get the names of country codes
        /// </summary>
        /// <param name="languageCode">Language code</param>
        /// <param name="countryCodes">Country codes</param>
        /// <returns>Country names</returns>
        CountryCodesToCountryNamesModel GetCountryNames(string languageCode, IEnumerable<string> countryCodes);
    }
}
