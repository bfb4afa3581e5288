/*
 * Serves the web admin's web socket endpoint. One authenticated root path registers each client
 * with a WebSocketServer, together with this class's connect, disconnect and message callbacks. On
 * connect, a client is first sent the serializer description, then the current config XML and API
 * keys. Incoming messages are routed by name to handlers that resolve notifiers, IP address event
 * handlers or the database from the service provider. A settings change queues the same config
 * messages on the server itself rather than on a single connection. Dispose releases the server.
 */
using System;
using System.Linq;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// IPBan Pro server web socket handler
    /// </summary>
    public class IPBanProWebAdminWebSocketHandler : ISettingsChangedListener, IDisposable
    {
        private readonly IServiceProviderSingleton serviceProvider;
        private readonly ISerializer serializer;
        private readonly WebSocketServer webSocketServer = new WebSocketServer();
        /// <summary>
        /// Null until the first push_ipaddress_event message. It is then filled from the service
        /// provider and reused for later events.
        /// </summary>
        private IIPAddressEventHandler[] ipAddressEventHandlers;

        internal WebSocketServer Server => webSocketServer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceProvider">Service provider</param>
        /// <param name="serializer">Serializer to use, or null to use default</param>
        public IPBanProWebAdminWebSocketHandler(IServiceProviderSingleton serviceProvider, ISerializer serializer = null)
        {
            this.serviceProvider = serviceProvider;
            // A null serializer falls back to DefaultSerializer.Instance. Its Description is what
            // clients receive under "compression" when they connect.
            this.serializer = serializer ?? DefaultSerializer.Instance;
        }

        /// <summary>
        /// Get web socket handlers
        /// </summary>
        /// <returns>Web socket handlers</returns>
        public System.Collections.Generic.Dictionary<string, WebSocketEntry> GetWebSocketHandlers()
        {
            // Only "/" is mapped. Each request on it goes through AddClient with the three
            // callbacks below, and RequireAuthentication marks the path as needing an
            // authenticated caller.
            return new System.Collections.Generic.Dictionary<string, WebSocketEntry>
            {
                ["/"] = new WebSocketEntry { PathHandler = (context, request) =>
                    webSocketServer.AddClient(context, request, null, false,
                        OnConnected, OnDisconnected, OnMessage), RequireAuthentication = true }
            };
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            webSocketServer.Dispose();
        }

        /// <summary>
        /// Explicit interface implementation, so it is reachable only through
        /// ISettingsChangedListener. The server is passed as the IQueueMessage target instead of
        /// one connection.
        /// </summary>
        void ISettingsChangedListener.SettingsChanged(Settings newSettings)
        {
            SendSettings(webSocketServer, newSettings);
        }

        private void SendSettings(IQueueMessage connection, Settings settings)
        {
            // Nothing is sent when settings are null or the config XML is null, empty or
            // whitespace. In that case the API keys are skipped as well.
            if (settings == null || settings.ConfigXml is null || settings.ConfigXml.Trim().Length == 0)
            {
                return;
            }
            string configXml = settings.ConfigXml;
            connection.QueueMessage(new Message { Name = "push_config", Data = new { configXml } });
            // The keys come from IPBanProWebAdminDB.CurrentSettings, not from the settings
            // argument. After a change, clients therefore get whatever keys CurrentSettings holds
            // at that moment.
            connection.QueueMessage(new Message 
            {
                Name = "push_api_key",
                Data = new { publicKey = IPBanProWebAdminDB.CurrentSettings.PublicAPIKey, privateKey = IPBanProWebAdminDB.CurrentSettings.PrivateAPIKey }
            });
        }

        private void SendInitialConfig(WebSocketServerConnection connection)
        {
            SendSettings(connection, IPBanProWebAdminDB.CurrentSettings);
        }

        private System.Threading.Tasks.Task<bool> OnConnected(IHttpRequest request, WebSocketServerConnection connection)
        {
            // The data is a hand-built JSON string with no message name. For example, a
            // Description of "X" yields {"compression":"X"}. It is queued before the config
            // messages.
            Message message = new Message { Data = "{\"compression\":\"" + serializer.Description + "\"}" };
            connection.QueueMessage(message);

            SendInitialConfig(connection);
            // Always completes with true; no connection is refused here.
            return System.Threading.Tasks.Task.FromResult(true);
        }

        private System.Threading.Tasks.Task OnDisconnected(WebSocketServerConnection connection)
        {
            // No per-connection state is kept, so there is nothing to release on disconnect.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private async System.Threading.Tasks.Task OnMessage(WebSocketServerConnection connection, Message message)
        {
            Logger.Debug("WebAdmin Receive Message: {0}", message);

            // Names that match no case are ignored and get no reply.
            switch (message.Name)
            {
                case "pull_naughty_blacklist":
                    await HandleMessagePullNaughtyBlackList(connection, message);
                    break;

                case "pull_recent_blacklist":
                    await HandleMessagePullRecentBlackList(connection, message);
                    break;

                case "push_ipaddress_event":
                    await HandleMessagePushIPAddressEvent(connection, message);
                    break;

                case "subscribe":
                    // A subscribe sends the local blacklist, the naughty list and the recent
                    // banned list in that order. Each send is awaited before the next starts.
                    var localDb = serviceProvider.GetRequiredService<LocalDatabaseIPAddressHandler>();
                    var naughtyList = serviceProvider.GetRequiredService<NaughtyListNotifier>();
                    var recentList = serviceProvider.GetRequiredService<RecentBannedListNotifier>();
                    await localDb.SendLocalBlacklist(serviceProvider, webSocketServer, connection);
                    await naughtyList.SendNaughtyList(false, serviceProvider, webSocketServer, connection);
                    await recentList.SendRecentBannedList(false, serviceProvider, webSocketServer, connection);
                    break;

                case "push_heartbeat":
                    await HandleMessagePushHeartbeat(connection, message);
                    break;
            }
        }

        private async System.Threading.Tasks.Task HandleMessagePullNaughtyBlackList(WebSocketServerConnection connection, Message message)
        {
            // Sends the same naughty list that subscribe sends, but on its own.
            var naughtyList = serviceProvider.GetRequiredService<NaughtyListNotifier>();
            await naughtyList.SendNaughtyList(false, serviceProvider, webSocketServer, connection);
        }

        private async System.Threading.Tasks.Task HandleMessagePullRecentBlackList(WebSocketServerConnection connection, Message message)
        {
            // Sends the same recent banned list that subscribe sends, but on its own.
            var recentList = serviceProvider.GetRequiredService<RecentBannedListNotifier>();
            await recentList.SendRecentBannedList(false, serviceProvider, webSocketServer, connection);
        }

        private async System.Threading.Tasks.Task HandleMessagePushIPAddressEvent(WebSocketServerConnection connection, Message message)
        {
            // The handlers are resolved once and reused for every later event message.
            if (ipAddressEventHandlers == null)
            {
                ipAddressEventHandlers = serviceProvider.GetServices<IIPAddressEventHandler>().ToArray();
            }
            await LocalDatabaseIPAddressHandler.ProcessIPAddressEvent(serviceProvider, webSocketServer, message, ipAddressEventHandlers);
        }

        private async System.Threading.Tasks.Task HandleMessagePushHeartbeat(WebSocketServerConnection connection, Message message)
        {
            // update ip, fqdn, machine id, version, os name, os version and status
            dynamic data = message.Data;
            using IPBanProWebAdminDB db = serviceProvider.GetIPBanProWebAdminDB();
            // Each field is read by key and turned into a string, and a null value passes on as
            // null through ?. The database object is disposed when the method ends, after the
            // upsert has been awaited.
            await db.UpsertMachine(data["LocalIPAddressString"]?.ToString(), data["RemoteIPAddressString"]?.ToString(), data["FQDN"]?.ToString(),
                data["MachineGuid"]?.ToString(), data["Version"]?.ToString(), data["OSName"]?.ToString(), data["OSVersion"]?.ToString(), data["UrlType"]?.ToString());
        }
    }
}
