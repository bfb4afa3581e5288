using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Summary of the recent activity
    /// </summary>
    public class RecentActivitySummaryModel
    {
        /// <summary>
        /// Bans and failed logins per country
        /// </summary>
        public List<CountrySummaryModel> CountrySummaries { get; set; }

        /// <summary>
        /// Count of recently banned ip addresses
        /// </summary>
        public int SumRecentBannedIPAddresses { get; set; }

        /// <summary>
        /// Count of recent failed logins
        /// </summary>
        public int SumRecentFailedLogins { get; set; }

        /// <summary>
        /// Count of recent successful logins
        /// </summary>
        public int SumRecentSuccessfulLogins { get; set; }
    }
}
