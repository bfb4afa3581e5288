using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Blacklisted ip addresses
    /// </summary>
    public class BlacklistedIPAddressesModel
    {
        /// <summary>
        /// Blacklisted ip addresses
        /// </summary>
        public List<string> BlacklistedIPAddresses { get; set; }
    }
}
