using System.Collections.Generic;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Receiver of banned ip address submission results
    /// </summary>
    public interface IBannedIPSubmissionListener
    {
        /// <summary>
        /// Called after IP ban submission succeeded
        /// </summary>
        /// <param name="provider">Service provider</param>
        /// <param name="results">Results</param>
        /// <returns>Task</returns>
        Task BannedIPAddressSubmitted(IServiceProviderSingleton provider, IReadOnlyCollection<SubmitBannedIPAddressResult> results);
    }
}
