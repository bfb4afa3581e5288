/*
 * Records IP address events (blocks, unblocks, failed and successful logins) in the web admin
 * database and pushes blocks, unblocks and failed logins to connected web socket clients.
 * HandleIPAddressEvent makes one database change per event type and then queues a low priority
 * client notification. ProcessIPAddressEvent unpacks an incoming message's dynamic data and hands
 * it to each supplied handler in turn. SendLocalBlacklist sends the current blacklist, which is
 * read from the database and kept in the shared memory cache for one minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using IPAddress = System.Net.IPAddress;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanShared;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class LocalDatabaseIPAddressHandler : IIPAddressEventHandler
    {
        private static readonly TimeSpan oneMinute = TimeSpan.FromMinutes(1.0);

        private readonly IServiceProviderSingleton provider;
        private readonly IMemoryCache cache;

        public LocalDatabaseIPAddressHandler(IServiceProviderSingleton provider)
        {
            this.provider = provider;
            cache = provider.GetService<IMemoryCache>();
        }

        /// <summary>
        /// Opens one database context per call and disposes it when the method returns. Event types
        /// other than the four handled cases change nothing in the database.
        /// </summary>
        public async Task HandleIPAddressEvent(IPAddress ipAddress, string machineGuid, string source, string userName, bool userNameMatch, string osName, string osVersion, IPAddressEventType type, DateTime timestamp, string message = null)
        {
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB();
            switch (type)
            {
                case IPAddressEventType.Blocked:
                    await db.UpsertBlackListedIPAddress(ipAddress.ToString());
                    break;

                case IPAddressEventType.SuccessfulLogin:
                    await db.AddSuccessLoginAttempt(machineGuid, ipAddress.ToString(), userName, source, timestamp);
                    break;

                case IPAddressEventType.FailedLogin:
                    await db.AddFailedLoginAttempt(machineGuid, ipAddress.ToString(), userName, source, timestamp);
                    break;

                case IPAddressEventType.Unblocked:
                    await db.RemoveBlacklistedIPAddress(ipAddress.ToString());
                    break;
            }

            // Successful logins are stored but never broadcast to clients.
            if (type == IPAddressEventType.Blocked || type == IPAddressEventType.Unblocked || type == IPAddressEventType.FailedLogin)
            {
                var server = provider.GetService<WebSocketServer>();

                // A null message is replaced by a fixed default text so clients always receive
                // one.
                Message eventMessage = new Message
                {
                    Name = "push_ipaddress_event",
                    Parameters = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("Message", message ?? "IPBan Web Admin Utility IP Event") },
                    Data = new IPAddressEvent
                    {
                        IPAddress = ipAddress.ToString(),
                        Type = type,
                        MachineGuid = machineGuid
                    }
                };

                server.QueueMessageForClients(MessagePriority.low, eventMessage);
            }
        }

        /// <summary>
        /// With a null connection the blacklist goes to every client; otherwise only that
        /// connection receives it.
        /// </summary>
        internal async Task SendLocalBlacklist(IServiceProviderSingleton serviceProvider, WebSocketServer server, IQueueMessage connection = null)
        {
            // cache for 1 minute
            Message message = await serviceProvider.GetService<IMemoryCache>().GetOrCreateCollapsedAsync("SendLocalBlacklist", async (e) =>
            {
                // The fixed key means concurrent callers share one build, and the database is
                // queried again only after the entry expires.
                e.AbsoluteExpirationRelativeToNow = oneMinute;

                using IPBanProWebAdminDB db = serviceProvider.GetIPBanProWebAdminDB(readOnly: true);
                // The number of addresses read is capped by the current settings.
                Settings currentSettings = IPBanProWebAdminDB.CurrentSettings;
                List<string> blockedIpAddresses = await db.GetBlackListedIPAddresses(currentSettings.MaxActiveBlacklistedIPAddresses);
                Message message = new Message
                {
                    Name = "push_local_blacklist",
                    Data = blockedIpAddresses.Select(i => new ValueHolder<string>(i))
                };
                // The entry size is a rough estimate of 32 units plus 32 per address, so 100
                // addresses count as 3232 against a size-limited cache.
                e.Size = 32 + (blockedIpAddresses.Count * 32);
                return message;
            });

            server.QueueMessageForClients(MessagePriority.low, message, connection == null ? null : new IQueueMessage[] { connection });
        }

        internal static async Task ProcessIPAddressEvent(IServiceProviderSingleton serviceProvider, WebSocketServer webSocketServer, Message message, IEnumerable<IIPAddressEventHandler> handlers)
        {
            dynamic data = message.Data;
            // Enum.Parse throws on an unknown type name, and this happens before the IP address is
            // checked.
            IPAddressEventType type = Enum.Parse<IPAddressEventType>(data["Type"].ToString());
            // A message whose IP address does not parse is dropped without any error.
            if (IPAddress.TryParse((string)data["IPAddress"].ToString(), out IPAddress ipAddress))
            {
                // A missing timestamp falls back to the current UTC time.
                DateTime ts = (DateTime?)data["Timestamp"] ?? IPBanService.UtcNow;
                foreach (IIPAddressEventHandler handler in handlers)
                {
                    // Handlers are awaited one after another, and no message text is passed, so
                    // the default text is used. UserNameMatch must be present as a boolean, while
                    // the string fields may be absent and become null.
                    await handler.HandleIPAddressEvent(ipAddress, data["MachineGuid"]?.ToString(), data["Source"]?.ToString(),
                        data["UserName"]?.ToString(), (bool)data["UserNameMatch"], data["OSName"]?.ToString(), data["OSVersion"]?.ToString(),
                        type, ts);
                }
            }
        }
    }
}
