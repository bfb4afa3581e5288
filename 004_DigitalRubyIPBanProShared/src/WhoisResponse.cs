using System.Collections.Generic;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Whois query response
    /// </summary>
    public class WhoisResponse
    {
        /// <summary>
        /// E-mail addresses found in the response
        /// </summary>
        public IReadOnlyList<WhoisEmailAddress> EmailAddresses { get; set; }
    }
}
