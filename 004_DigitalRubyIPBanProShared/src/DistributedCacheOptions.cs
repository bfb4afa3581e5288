using System.Collections.Generic;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Options for distributed caching
    /// </summary>
    public class DistributedCacheOptions
    {
        /// <summary>
        /// Connection string
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Connection string overrides for server roles
        /// </summary>
        public IReadOnlyDictionary<string, string> ConnectionStringOverrides { get; set; }

        /// <summary>
        /// Key prefix
        /// </summary>
        public string KeyPrefix { get; set; } = string.Empty;

        /// <summary>
        /// Host to reeust if using ssl
        /// </summary>
        public string SslHost { get; set; } = string.Empty;
    }
}
