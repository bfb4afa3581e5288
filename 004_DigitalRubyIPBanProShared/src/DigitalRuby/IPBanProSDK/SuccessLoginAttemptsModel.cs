using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Successful login history
    /// </summary>
    public class SuccessLoginAttemptsModel
    {
        /// <summary>
        /// Successful login attempts, newest first
        /// </summary>
        public List<SuccessLoginAttempt> SuccessLoginAttempts { get; set; }
    }
}
