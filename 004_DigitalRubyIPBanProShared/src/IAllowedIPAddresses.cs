using System.Net;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Amalgamation of IP addresses, ranges and subnet masks
    /// </summary>
    public interface IAllowedIPAddresses
    {
        /// <summary>
        /// Determine if an IP address is allowed given the current set of IPAddresses and IPAddressRanges properties
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <returns>True if allowed, false if not</returns>
        bool IsIPAddressAllowed(IPAddress ipAddress);
    }
}
