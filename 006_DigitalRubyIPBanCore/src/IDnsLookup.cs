using System.Net;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Dns lookups
    /// </summary>
    public interface IDnsLookup
    {
        /// <summary>
        /// Get the host entry of a host name or ip address
        /// </summary>
        /// <param name="hostNameOrAddress">Host name or ip address</param>
        /// <returns>Host entry</returns>
        Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress);
    }
}
