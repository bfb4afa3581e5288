using System.Collections.Generic;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Looks up geography for a whole batch of IP address strings in one call.
    /// </summary>
    public interface IIPAddressLookup
    {
        /// <summary>
        /// Lookup IP addresses
        /// </summary>
        /// <param name="ipAddresses">IP addresses to look up</param>
        /// <returns>Task of results</returns>
        Task<IReadOnlyList<IPAddressGeographyModel>> LookupIPAddressesAsync(IEnumerable<string> ipAddresses);
    }
}
