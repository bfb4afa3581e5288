using System;
using System.Security;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// API key validation parameters
    /// </summary>
    public class APIKeysParameters
    {
        /// <summary>
        /// Validates a public api key, null to accept any key
        /// </summary>
        public Func<SecureString, Task<bool>> ValidatePublicApiKey { get; set; }

        /// <summary>
        /// Whether to validate the request timestamp header
        /// </summary>
        public bool ValidateTimestamp { get; set; } = true;

        /// <summary>
        /// Maximum bad api keys from one ip address before requests are rejected
        /// </summary>
        public int MaxBadApiKeyCount { get; set; } = 3;
    }
}
