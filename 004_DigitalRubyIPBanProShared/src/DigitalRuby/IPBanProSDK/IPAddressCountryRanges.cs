using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// The ip address ranges of a country
    /// </summary>
    public class IPAddressCountryRanges
    {
        /// <summary>
        /// Ranges, i.e. 1.2.3.0/24 or 1.2.3.4-1.2.3.9
        /// </summary>
        public IEnumerable<string> Ranges { get; set; }
    }
}
