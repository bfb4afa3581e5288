using System;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// A failed login a machine reported (table FailedLoginAttempts)
    /// </summary>
    public class FailedLoginAttempt
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Id of the ip address the login came from
        /// </summary>
        public long IPAddressId { get; set; }

        /// <summary>
        /// The ip address the login came from
        /// </summary>
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// Id of the machine that reported the login
        /// </summary>
        public long MachineId { get; set; }

        /// <summary>
        /// The machine that reported the login
        /// </summary>
        public Machine Machine { get; set; }

        /// <summary>
        /// When the login happened (UTC)
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// What was logged into, e.g. SSH or RDP
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// User name tried
        /// </summary>
        public string UserName { get; set; }
    }
}
