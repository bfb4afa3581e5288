using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Finds the ip address this machine has as seen from outside
    /// </summary>
    public interface ILocalMachineExternalIPAddressLookup
    {
        /// <summary>
        /// Look up the external ip address of this machine
        /// </summary>
        /// <param name="requestMaker">Request maker</param>
        /// <returns>External ip address</returns>
        Task<System.Net.IPAddress> LookupExternalIPAddressAsync(IHttpRequestMaker requestMaker);
    }
}
