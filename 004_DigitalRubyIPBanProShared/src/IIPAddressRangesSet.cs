using DigitalRuby.IPBanCore;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Set of IP address ranges
    /// </summary>
    public interface IIPAddressRangesSet
    {
        /// <summary>
        /// Get IP address ranges
        /// </summary>
        /// <returns>IP address ranges</returns>
        Task<IReadOnlyCollection<IPAddressRange>> GetIPAddressRanges();
    }
}
