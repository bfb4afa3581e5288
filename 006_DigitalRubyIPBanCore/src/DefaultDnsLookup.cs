using System.Net;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Dns lookups through the system resolver
    /// </summary>
    public class DefaultDnsLookup : IDnsLookup
    {
        /// <inheritdoc />
        public Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress)
        {
            return Dns.GetHostEntryAsync(hostNameOrAddress);
        }
    }
}
