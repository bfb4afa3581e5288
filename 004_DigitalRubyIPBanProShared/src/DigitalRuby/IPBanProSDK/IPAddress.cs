using System;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// An ip address seen in an event, with where it is (table IPAddresses). "?" marks a field
    /// not looked up yet, "??" one the lookup left empty.
    /// </summary>
    public class IPAddress
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// The address as text, one row per address
        /// </summary>
        public string IPString { get; set; }

        /// <summary>
        /// Host name or provider
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// City
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// Region
        /// </summary>
        public string Region { get; set; }

        /// <summary>
        /// Country
        /// </summary>
        public string Country { get; set; }

        /// <summary>
        /// When the address was last seen (UTC)
        /// </summary>
        public DateTime UpdatedAt { get; set; }
    }
}
