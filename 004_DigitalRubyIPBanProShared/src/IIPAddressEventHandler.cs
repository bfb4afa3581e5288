using System;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Handles ip address events reported by machines or made in the web admin
    /// </summary>
    public interface IIPAddressEventHandler
    {
        /// <summary>
        /// Handle an ip address event
        /// </summary>
        /// <param name="ipAddress">Ip address</param>
        /// <param name="machineGuid">Machine guid</param>
        /// <param name="source">Source, i.e. SSH</param>
        /// <param name="userName">User name</param>
        /// <param name="userNameMatch">Whether the user name matched a user name filter</param>
        /// <param name="osName">OS name</param>
        /// <param name="osVersion">OS version</param>
        /// <param name="type">Event type</param>
        /// <param name="timestamp">Timestamp</param>
        /// <param name="message">Message or null for none</param>
        /// <returns>Task</returns>
        Task HandleIPAddressEvent(System.Net.IPAddress ipAddress, string machineGuid, string source, string userName, bool userNameMatch,
            string osName, string osVersion, IPAddressEventType type, DateTime timestamp, string message = null);
    }
}
