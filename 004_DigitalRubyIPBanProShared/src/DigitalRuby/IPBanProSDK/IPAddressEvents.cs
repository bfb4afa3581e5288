using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Everything stored for one ip address
    /// </summary>
    public class IPAddressEvents
    {
        /// <summary>
        /// The ip address
        /// </summary>
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// Its failed logins, null if the address is not stored
        /// </summary>
        public List<FailedLoginAttempt> FailedLoginAttempts { get; set; }

        /// <summary>
        /// Its successful logins, null if the address is not stored
        /// </summary>
        public List<SuccessLoginAttempt> SuccessLoginAttempts { get; set; }

        /// <summary>
        /// Its ban, null if the address is not stored
        /// </summary>
        public List<BlacklistedIPAddress> BlacklistedIPAddresses { get; set; }
    }
}
