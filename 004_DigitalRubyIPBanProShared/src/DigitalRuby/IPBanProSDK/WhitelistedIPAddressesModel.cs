using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Whitelisted ip addresses for a machine
    /// </summary>
    public class WhitelistedIPAddressesModel
    {
        /// <summary>
        /// Whitelisted ip addresses
        /// </summary>
        public List<string> WhitelistedIPAddresses { get; set; }
    }
}
