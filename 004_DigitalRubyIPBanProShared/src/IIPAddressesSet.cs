using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Set of IP addresses
    /// </summary>
    public interface IIPAddressesSet
    {
        /// <summary>
        /// Get IP addresses
        /// </summary>
        /// <returns>IP addresses</returns>
        ValueTask<HashSet<IPAddress>> GetIPAddresses();
    }
}
