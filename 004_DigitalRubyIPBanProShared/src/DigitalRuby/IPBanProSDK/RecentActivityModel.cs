using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Recent bans and logins, for all machines or one
    /// </summary>
    public class RecentActivityModel
    {
        /// <summary>
        /// The machine the activity is limited to, null for all machines
        /// </summary>
        public Machine Machine { get; set; }

        /// <summary>
        /// Counts and the per-country summary
        /// </summary>
        public RecentActivitySummaryModel Summary { get; set; }

        /// <summary>
        /// Recently banned ip addresses, newest first
        /// </summary>
        public List<BlacklistedIPAddress> BlacklistedIPAddresses { get; set; }

        /// <summary>
        /// Recent failed logins, newest first
        /// </summary>
        public List<FailedLoginAttempt> FailedLoginAttempts { get; set; }

        /// <summary>
        /// Recent successful logins, newest first
        /// </summary>
        public List<SuccessLoginAttempt> SuccessLoginAttempts { get; set; }
    }
}
