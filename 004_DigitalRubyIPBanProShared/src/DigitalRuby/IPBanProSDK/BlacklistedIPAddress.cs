using System;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// A banned ip address (table BlacklistedIPAddresses). The ban list is one list for every
    /// machine, with at most one row per address.
    /// </summary>
    public class BlacklistedIPAddress
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Id of the banned ip address
        /// </summary>
        public long IPAddressId { get; set; }

        /// <summary>
        /// The banned ip address
        /// </summary>
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// When the address was last banned (UTC)
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
