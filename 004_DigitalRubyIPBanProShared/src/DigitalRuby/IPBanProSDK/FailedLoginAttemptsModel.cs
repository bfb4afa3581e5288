using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Failed login history
    /// </summary>
    public class FailedLoginAttemptsModel
    {
        /// <summary>
        /// Failed login attempts, newest first
        /// </summary>
        public List<FailedLoginAttempt> FailedLoginAttempts { get; set; }
    }
}
