using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Recently banned ip addresses
    /// </summary>
    public class RecentBannedIPAddressesModel
    {
        /// <summary>
        /// Ip addresses
        /// </summary>
        public List<RecentBannedIPAddress> RecentBannedIPAddresses { get; set; }
    }
}
