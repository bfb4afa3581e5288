using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// All country names
    /// </summary>
    public class IPAddressCountryNamesModel
    {
        /// <summary>
        /// Country id to the country's code (first element) followed by its names as "language=name"
        /// </summary>
        public Dictionary<int, List<string>> Names { get; set; }
    }
}
