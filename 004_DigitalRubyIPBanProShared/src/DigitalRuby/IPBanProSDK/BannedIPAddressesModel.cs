using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// The naughty list
    /// </summary>
    public class BannedIPAddressesModel
    {
        /// <summary>
        /// Ip addresses
        /// </summary>
        public List<BannedIPAddress> BannedIPAddresses { get; set; }
    }
}
