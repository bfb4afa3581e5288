using System;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Which ip address events send a notification; the default settings (11) notify failed logins, successful logins
    /// and bans
    /// </summary>
    [Flags]
    public enum IPAddressEventFlags
    {
        /// <summary>
        /// Failed login
        /// </summary>
        FailedLogin = 1,

        /// <summary>
        /// Successful login
        /// </summary>
        SuccessfulLogin = 2,

        /// <summary>
        /// Ip address unbanned
        /// </summary>
        Unblocked = 4,

        /// <summary>
        /// Ip address banned
        /// </summary>
        Blocked = 8
    }
}
