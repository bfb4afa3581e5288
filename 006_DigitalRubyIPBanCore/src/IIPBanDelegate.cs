using System;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// Receives what the blocking service sees and does
    /// </summary>
    public interface IIPBanDelegate
    {
        /// <summary>
        /// The service started
        /// </summary>
        /// <param name="service">Service, for its machine data, config and firewall</param>
        /// <returns>Task</returns>
        Task Start(IPBanService service);

        /// <summary>
        /// The service stopped
        /// </summary>
        void Stop();

        /// <summary>
        /// A failed login was seen
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <param name="source">Source</param>
        /// <param name="userName">User name</param>
        /// <param name="timestamp">Time</param>
        /// <returns>Task</returns>
        Task LoginAttemptFailed(string ipAddress, string source, string userName, DateTime timestamp);

        /// <summary>
        /// A successful login was seen
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <param name="source">Source</param>
        /// <param name="userName">User name</param>
        /// <param name="timestamp">Time</param>
        /// <returns>Task</returns>
        Task LoginAttemptSucceeded(string ipAddress, string source, string userName, DateTime timestamp);

        /// <summary>
        /// An address was banned or unbanned
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <param name="source">Source of the last failed login, null for an unban</param>
        /// <param name="userName">User name of the last failed login, null for an unban</param>
        /// <param name="banned">True if banned, false if unbanned</param>
        /// <param name="timestamp">Time</param>
        /// <returns>Task</returns>
        Task IPAddressBanned(string ipAddress, string source, string userName, bool banned, DateTime timestamp);
    }
}
