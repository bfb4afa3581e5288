using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using IPAddress = System.Net.IPAddress;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Cluster member that keeps connections to the configured peers, pushes the settings file from
    /// the primary, and runs queued actions on chosen members until each one acks. The first valid
    /// entry under DistributedClients is the primary.
    /// </summary>
    public class DistributedService : BackgroundWorkerService, IDistributedService, IAllowedIPAddresses
    {
        /// <summary>
        /// Configuration key for clients connecting to this distributed service. Listening Uri is not required as long as at least one client is connecting.
        /// Example: --DistributedClients:0:Uri=ws://127.0.0.1:9911/\n--DistributedClients:0:IPAddress=127.0.0.1 --DistributedClients:1:Uri=ws://127.0.0.1:2448/\n--DistributedClients:1:IPAddress=127.0.0.1
        /// </summary>
        public const string KeyDistributedClients = "--DistributedClients";

        /// <summary>
        /// Configuration key for reconnect interval in the format of 00:00:05 for 5 seconds
        /// </summary>
        public const string KeyDistributedReconnectInterval = "--DistributedReconnectInterval";
        
        /// <summary>
        /// Configuration key for update interval in the format of 00:00:05 for 5 seconds to recheck registered persistent jobs
        /// </summary>
        public const string KeyDistributedUpdateInterval = "--DistributedUpdateInterval";

        private class RegisteredActionHandler
        {
            public List<KeyValuePair<object, Action<IQueueMessageAck, object>>> Handlers { get; } = new List<KeyValuePair<object, Action<IQueueMessageAck, object>>>();
            public Type Type { get; }

            public RegisteredActionHandler(Type type)
            {
                Type = type;
            }
        }

        private class AckSender : IQueueMessageAck
        {
            private readonly DistributedService service;
            private readonly IQueueMessage connection;
            private readonly string id;
            private readonly string actionName;

            public AckSender(DistributedService service, IQueueMessage connection, string id, string actionName)
            {
                this.service = service;
                this.connection = connection;
                this.id = id;
                this.actionName = actionName;
            }

            public void QueueAck(object response = null)
            {
                try
                {
                    Message msg = new()
                    {
                        Data = response,
                        Id = id,
                        Name = "ack",
                        Parameters = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("action", actionName) }
                    };
                    if (connection == null)
                    {
                        // we are the primary, handle ack on self
                        service.AckReceived?.Invoke(null, msg);
                    }
                    else
                    {
                        // primary sent command, ack back to primary
                        connection.QueueMessage(msg);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        private readonly string appSettingsFileName;
        private readonly IDisposable configChangeListener;
        private readonly SemaphoreSlim configChangeWriter = new(1, 1);
        private readonly SemaphoreSlim configChangeReader = new(0, 1);
        private readonly CancellationTokenSource cancelToken = new();
        private readonly List<IDistributedServiceClient> connectionsFromClients = new();
        private readonly List<IDistributedServiceClient> connectionsToClients = new();
        private readonly IMessageQueue messageQueue;
        private readonly ConcurrentDictionary<string, RegisteredActionHandler> registeredActionHandlers = new();
        private readonly IDistributedServiceClientConnectionFactory connectionFactory;
        private readonly ISerializer serializer;
        private bool wasPrimary; // used to determine if config stayed primary across config change
        private string appSettingsHash;
        private IPAddress externalIP;
        private HashSet<UriAndIPAddress> allowedClients = new();

        public Uri ServerUri { get; }

        public IConfigurationRoot Configuration { get; }

        public TimeSpan ReconnectInterval { get; set; } = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Event that is fired when an ack is received for a message
        /// </summary>
        public event Action<IQueueMessage, Message> AckReceived;

        /// <summary>
        /// Message handler func, use this to register continuation tasks
        /// </summary>
        public Func<IQueueMessage, Message, Task> MessageHandlerFunc { get; }

        /// <summary>
        /// Connection to primary server
        /// </summary>
        public IDistributedServiceClient PrimaryClient { get; private set; }

        /// <summary>
        /// Message queue
        /// </summary>
        public IMessageQueue Queue => messageQueue;

        /// <summary>
        /// Whether this server is the primary server
        /// </summary>
        public bool IsPrimary { get; private set; }

        private bool TryGetClientUri(string hostAndPath, out Uri uri)
        {
            // Accepts http(s) forms by rewriting them to ws(s). The trailing slash is trimmed so
            // configured Uris compare equal to client Uris and to queue destination keys.
            return Uri.TryCreate(hostAndPath?.Replace("https://", "wss://")
                .Replace("http://", "ws://").Trim('/'), UriKind.Absolute, out uri);
        }

        /// <summary>
        /// Parse the configuration and connect or disconnect clients as needed
        /// </summary>
        private HashSet<UriAndIPAddress> ParseClients(out UriAndIPAddress primaryUri)
        {
            HashSet<UriAndIPAddress> clients = new();
            IConfigurationSection section = Configuration.GetSection(KeyDistributedClients[2..]);
            primaryUri = null;

            if (section is not null)
            {
                foreach (IConfigurationSection child in section.GetChildren())
                {
                    string uri = child["Uri"];
                    string ipAddress = child["IPAddress"];

                    if (TryGetClientUri(uri, out Uri uriActual) && IPAddress.TryParse(ipAddress, out IPAddress ipActual))
                    {
                        UriAndIPAddress uriAndIp = new(uriActual, ipActual);
                        // Order matters: only the first entry that parses into both a Uri and an
                        // IP becomes primary. An invalid first entry is skipped and the next valid
                        // one becomes primary. Duplicate entries collapse in the set.
                        if (clients.Count == 0)
                        {
                            // first client is primary
                            primaryUri = uriAndIp;
                        }
                        clients.Add(uriAndIp);
                    }
                }
            }

            return clients;
        }

        /// <summary>
        /// Read configuration
        /// </summary>
        /// <returns></returns>
        private Task<string> ReadConfigurationAsync()
        {
            return File.ReadAllTextAsync(appSettingsFileName);
        }

        /// <summary>
        /// Determine if primary uri matches our current uri
        /// </summary>
        /// <param name="primaryUri"></param>
        /// <returns></returns>
        private async Task<bool> PrimaryUriMatchesAsync(UriAndIPAddress primaryUri)
        {
            // Matches by Uri first. Otherwise the primary entry's IP is compared with this
            // machine's external IP, which is looked up once and cached. If the lookup services
            // are unavailable, this server is never primary by IP.
            if (primaryUri is null)
            {
                return false;
            }
            else if (primaryUri.Uri.Equals(ServerUri))
            {
                return true;
            }

            // if we don't have the external IP, go get it
            if (externalIP is null && Provider is not null &&
                Provider.TryGetService(out ILocalMachineExternalIPAddressLookup lookup) &&
                Provider.TryGetService(out IHttpRequestMaker requestMaker))
            {
                externalIP = await lookup.LookupExternalIPAddressAsync(requestMaker);
            }

            // check external IP
            return externalIP is not null && externalIP.Equals(primaryUri.IPAddress);
        }

        /// <summary>
        /// Parse data from configuration, adding and removing connections as needed
        /// </summary>
        /// <returns>True if active, false otherwise</returns>
        private async Task<bool> ParseConfiguration()
        {
            // Reload tokens can fire for the same content, including after a push_config write.
            // Comparing a SHA-256 of the file text skips reconnecting when nothing changed. The
            // first run always proceeds because the stored hash starts null.
            string appSettingsHash = (await ReadConfigurationAsync()).ToSHA256String();
            if (this.appSettingsHash is not null && this.appSettingsHash == appSettingsHash)
            {
                return false;
            }
            var clients = ParseClients(out UriAndIPAddress primaryUri);
            IDistributedServiceClient[] connectionsToClients;
            // Swapping in the new set before tearing down connections means AddClient and
            // IsIPAddressAllowed already reject removed addresses while old connections are
            // closed.
            HashSet<UriAndIPAddress> previousClients = allowedClients;
            allowedClients = clients;
            Logger.Debug("Uri {0} has {1} clients", ServerUri, allowedClients.Count);

            // remove clients that changed
            if (previousClients is not null)
            {
                // Entries are compared as Uri and IP pairs, so changing either the Uri or the IP
                // of a member counts as a removal, and the add step below then reconnects it.
                var changed = previousClients.Except(allowedClients).ToArray();
                if (changed.Length > 0)
                {
                    IDistributedServiceClient[] connectionsFromClients;
                    lock (this.connectionsFromClients)
                    {
                        connectionsFromClients = this.connectionsFromClients.ToArray();
                    }
                    foreach (IDistributedServiceClient conn in connectionsFromClients)
                    {
                        // Incoming connections are matched by remote IP with IPv4 to IPv6 mapping,
                        // because a listening socket may report an IPv4 peer in its mapped IPv6
                        // form.
                        if (changed.Any(r => r.IPAddress.EqualsWithMapToIPv6(conn.RemoteEndPoint.Address)))
                        {
                            // remove old connection
                            Logger.Debug("Uri {0} removed connection from client {1}", ServerUri, conn.RemoteEndPoint);
                            lock (this.connectionsFromClients)
                            {
                                this.connectionsFromClients.Remove(conn);
                            }
                            conn.Dispose();
                        }
                    }
                    lock (this.connectionsToClients)
                    {
                        connectionsToClients = this.connectionsToClients.ToArray();
                    }
                    foreach (IDistributedServiceClient conn in connectionsToClients)
                    {
                        if (changed.Any(r => r.Uri.Equals(conn.Uri)))
                        {
                            // remove old connection
                            Logger.Debug("Uri {0} removed connection to client {1}", ServerUri, conn.RemoteEndPoint);
                            lock (this.connectionsToClients)
                            {
                                this.connectionsToClients.Remove(conn);
                            }
                            conn.Dispose();
                        }
                    }
                }
            }

            // the primary may now be a member linked before, or this server, which has no link
            PrimaryClient = GetClient(primaryUri?.Uri);

            // add new clients
            var newClientUris = allowedClients.Except(previousClients).Where(c => !c.Uri.Equals(ServerUri)).ToArray();
            foreach (UriAndIPAddress newClientUri in newClientUris)
            {
                IPEndPoint remoteEndPoint = new(newClientUri.IPAddress, newClientUri.Uri.Port);
                IDistributedServiceClient conn = null;
                try
                {
                    conn = await connectionFactory.CreateClient(ServerUri, newClientUri.Uri, remoteEndPoint,
                        serializer, MessageHandler, ReconnectInterval);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                // A new link to the primary becomes PrimaryClient. When we are the primary, our own
                // Uri was filtered out above and this never matches.
                if (newClientUri.Uri.Equals(primaryUri?.Uri))
                {
                    Logger.Debug("Uri {0} is the primary client", primaryUri);
                    PrimaryClient = conn; // may be null if we are the primary
                }
                if (conn is null)
                {
                    // A member that can't be linked is skipped; once up it links to us, and AddClient
                    // pushes it the settings if we are primary.
                    continue;
                }
                conn.QueueMessage(new Message { Name = "push_heartbeat", Data = ServerUri.ToString() });
                lock (this.connectionsToClients)
                {
                    Logger.Debug("Uri {0} added connection to client {1}", ServerUri, newClientUri.Uri);
                    this.connectionsToClients.Add(conn);
                }
            }

            IsPrimary = await PrimaryUriMatchesAsync(primaryUri);
            // wasPrimary lets a server that just lost the primary role still push once, so members
            // get the settings that named the new primary.
            if (IsPrimary || wasPrimary)
            {
                // send out config to all clients
                lock (this.connectionsToClients)
                {
                    connectionsToClients = this.connectionsToClients.ToArray();
                }
                SendConfig(connectionsToClients);
            }
            wasPrimary = IsPrimary;
            // stored only once the settings are applied, so a failed parse is retried with the same text
            this.appSettingsHash = appSettingsHash;

            // A true result means this instance is active and lets ConfigChanged signal
            // WaitForConfigChange. An unchanged hash returns false earlier and does not signal.
            return Active;
        }

        /// <summary>
        /// Send configuration to client(s), primary server should call this
        /// </summary>
        /// <param name="connections">Connections to send to</param>
        private void SendConfig(params IQueueMessage[] connections)
        {
            Logger.Debug("Uri {0} sending config out", ServerUri);
            // Sends the raw file text, so members receive the primary's whole settings file,
            // including its client list.
            string appSettingsData = ReadConfigurationAsync().Sync();
            Message msg = new()
            {
                Name = "push_config",
                Data = appSettingsData
            };
            foreach (IQueueMessage conn in connections)
            {
                conn.QueueMessage(msg);
            }
        }

        /// <summary>
        /// Handle push heartbeat messages
        /// </summary>
        /// <param name="message">Message</param>
        private Task HandlePushHeartbeat(Message message)
        {
            Logger.Debug("Uri {0} received heartbeat, data: {1}", ServerUri, message.Data);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handle push config messages
        /// </summary>
        /// <param name="message">Message</param>
        private async Task HandlePushConfig(Message message)
        {
            Logger.Debug("Uri {0} received config, length: {1}", ServerUri, message.Data?.ToString()?.Length ?? 0);
            string currentConfiguration = await ReadConfigurationAsync();

            // don't write to file if it is already the same data
            string newConfiguration = message.Data.ToString();
            if (currentConfiguration != newConfiguration)
            {
                await appSettingsFileName.FileWriteAllTextWithRetryAsync(newConfiguration);
            }
        }

        /// <summary>
        /// Handle push action messages
        /// </summary>
        /// <param name="connection">Incoming connection, null if self-invoked action on primary</param>
        /// <param name="message">Message</param>
        private Task HandlePushAction(IQueueMessage connection, Message message)
        {
            // The action name travels in the "action" parameter. A message without it, or with an
            // unregistered name, is dropped without an ack, so its queued copy stays until it
            // expires.
            string actionName = (message.Parameters as List<KeyValuePair<string, object>>)?
                .FirstOrDefault(p => p.Key == "action").Value?.ToString();
            Logger.Debug("Uri {0} received action {1}, data: {2}", ServerUri, actionName, message.Data);
            if (actionName is not null && registeredActionHandlers.TryGetValue(actionName, out RegisteredActionHandler handlers))
            {
                // invoke the handlers, a copy taken under the lock that registrations take
                KeyValuePair<object, Action<IQueueMessageAck, object>>[] handlersCopy;
                lock (handlers.Handlers)
                {
                    handlersCopy = handlers.Handlers.ToArray();
                }
                foreach (var handler in handlersCopy)
                {
                    // Each handler gets its own AckSender bound to the message Id. When connection
                    // is null, an ack goes straight to AckReceived instead of over the network.
                    handler.Value.Invoke(new AckSender(this, connection, message.Id, actionName), message.Data);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handle ack messages
        /// </summary>
        /// <param name="connection">Incoming connection, null if self-invoked action on primary</param>
        /// <param name="message">Message</param>
        private Task HandleAck(IQueueMessage connection, Message message)
        {
            Logger.Debug("Uri {0} received ack, data: {1}", ServerUri, message.Data);

            // Acks without an Id are only logged. Otherwise the durable message is removed, so
            // ProcessPendingMessages stops resending it.
            if (!string.IsNullOrWhiteSpace(message.Id))
            {
                try
                {
                    // remove from queue, this message no longer matters
                    messageQueue.RemoveMessage(message.Id);
                    AckReceived?.Invoke(connection, message);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            return Task.CompletedTask;
        }

        private async Task MessageHandler(IQueueMessage connection, Message message)
        {
            switch (message.Name)
            {
                case "push_heartbeat":
                    await HandlePushHeartbeat(message);
                    break;

                case "push_config":
                    await HandlePushConfig(message);
                    break;

                case "push_action":
                    await HandlePushAction(connection, message);
                    break;

                case "ack":
                    await HandleAck(connection, message);
                    break;
            }
        }

        /// <summary>
        /// Serialized by configChangeWriter so two reloads never parse the file at once. On any
        /// failure other than cancellation it schedules itself again after 5 seconds, so a bad or
        /// locked file is retried until a parse succeeds.
        /// </summary>
        private async Task ConfigChanged()
        {
            try
            {
                Logger.Debug("Uri {0} config changed, hash: {1}", ServerUri, appSettingsHash);
                await configChangeWriter.WaitAsync(cancelToken.Token);
                bool active = await ParseConfiguration();
                // configChangeReader has a max count of 1, so it is only released when empty. Many
                // changes before one WaitForConfigChange wake that waiter only once.
                if (active && configChangeReader.CurrentCount == 0)
                {
                    configChangeReader.Release();
                }
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                Logger.Error(ex);
                _ = Task.Run(async () => { await Task.Delay(5000); await ConfigChanged(); }).ConfigureAwait(false);
            }
            finally
            {
                // The guard is needed because the cancellation catch can be reached before the
                // wait was acquired; releasing a SemaphoreSlim(1,1) that is already free would
                // throw SemaphoreFullException.
                if (configChangeWriter.CurrentCount == 0)
                {
                    configChangeWriter.Release();
                }
            }
        }

        // prune destinations no longer in allowed clients, we are primary and clients are removed from cluster
        private void RemoveUnusedDestinations()
        {
            var destinations = this.messageQueue.GetDestinations().ToArray();
            for (int i = 0; i < destinations.Length; i++)
            {
                KeyValuePair<string, int> destination = destinations[i];
                // Queued messages for members no longer configured are deleted, so they stop being
                // resent.
                if (!allowedClients.Any(c => c.Uri.ToString() == destination.Key))
                {
                    this.messageQueue.DeleteDestination(destination.Key);
                }
            }
        }

        /// <summary>
        /// Create a message
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="data">Data</param>
        /// <param name="actionName">Action</param>
        /// <returns>New message</returns>
        private Message CreateMessage(string id, object data, string actionName)
        {
            return new Message
            {
                Data = data,
                Id = id,
                Name = "push_action",
                Parameters = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("action", actionName) }
            };
        }

        /// <summary>
        /// Send a message to a client
        /// </summary>
        /// <param name="msg">Message to send</param>
        /// <param name="clients">Clients</param>
        private void SendMessageToClient(DurableMessage msg, IDistributedServiceClient[] clients)
        {
            Logger.Debug("Uri {0} sending message to {1} clients", ServerUri, clients is null ? -1 : clients.Length);
            // Destinations are stored as Uri strings, so this needs the same string form used in
            // EnqueueMessage. A message whose member is not connected stays queued until it is
            // acked or expires.
            IDistributedServiceClient client = clients.FirstOrDefault(c => c.Uri.ToString() == msg.Destination);
            if (client is not null)
            {
                // Keys look like "action|guid", as in "restart|3f2a...". The action name is
                // rebuilt from the part before the bar, and the full key is sent as the Id that
                // the ack returns.
                string[] key = msg.Key.Split('|');
                if (key.Length == 2)
                {
                    client.QueueMessage(CreateMessage(msg.Key, msg.Message, key[0]));
                }
            }
        }

        /// <summary>
        /// Process pending messages
        /// </summary>
        private void ProcessPendingMessages()
        {
            Logger.Debug("Uri {0} process pending messages", ServerUri);
            IDistributedServiceClient[] connectionsToClients;
            lock (this.connectionsToClients)
            {
                connectionsToClients = this.connectionsToClients.ToArray();
            }
            // Every pending message is resent on each update, by default once per second, until an
            // ack removes it. Handlers may therefore see the same Id more than once.
            foreach (DurableMessage msg in this.messageQueue.GetMessages())
            {
                try
                {
                    SendMessageToClient(msg, connectionsToClients);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Enqueue a message
        /// </summary>
        /// <param name="connection">IQueueMessage to send to</param>
        /// <param name="actionName">Action name</param>
        /// <param name="timestamp">Timestamp</param>
        /// <param name="expires">Datetime for message to expire</param>
        /// <param name="message">Message (object, must be serializable)</param>
        private void EnqueueMessage(IDistributedServiceClient connection, string actionName, object message, DateTime timestamp, DateTime expires)
        {
            Logger.Debug("Uri {0} enqueue message, action: {1}, data: {2}", ServerUri, actionName, message);
            // A Guid suffix keeps keys unique for each recipient and call. The expiry bounds how
            // long unacked messages are retried.
            messageQueue.AppendMessage(actionName + "|" + Guid.NewGuid().ToString("N"), message, connection.Uri.ToString(), timestamp, expires);
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            configChangeListener.Dispose();
            // Cancelling makes a pending writer wait end with cancellation, which ConfigChanged
            // ignores instead of retrying.
            cancelToken.Cancel();
            lock (connectionsFromClients)
            {
                connectionsFromClients.ForEach(c => c.Dispose());
                connectionsFromClients.Clear();
            }
            lock (connectionsToClients)
            {
                connectionsToClients.ForEach(c => c.Dispose());
                connectionsToClients.Clear();
            }
        }

        protected override Task OnUpdate()
        {
            RemoveUnusedDestinations();
            ProcessPendingMessages();
            return Task.CompletedTask;
        }

        public DistributedService(IServiceProviderSingleton serviceProvider, IConfigurationRoot configuration, ISerializer serializer,
            IDistributedServiceClientConnectionFactory connectionFactory,
            IMessageQueue messageQueue, Uri serverUri, string appSettingsFileName = "appsettings.json") : base(serviceProvider)
        {
            MessageHandlerFunc = MessageHandler;
            this.serializer = serializer ?? DefaultSerializer.Instance;
            Configuration = configuration;
            // Keys are stored with a "--" prefix for command-line use, and the range strips it for
            // configuration lookup. The values use TimeSpan invariant format, for example
            // "00:00:05".
            string reconnectInterval = configuration[KeyDistributedReconnectInterval[2..]];
            if (!string.IsNullOrWhiteSpace(reconnectInterval))
            {
                ReconnectInterval = TimeSpan.Parse(reconnectInterval, CultureInfo.InvariantCulture);
            }
            string updateInterval = configuration[KeyDistributedUpdateInterval[2..]];
            if (string.IsNullOrWhiteSpace(updateInterval))
            {
                Interval = TimeSpan.FromSeconds(1.0);
            }
            else
            {
                Interval = TimeSpan.Parse(updateInterval, CultureInfo.InvariantCulture);
            }
            // The reload token is renewed on every change. The async lambda is not awaited by
            // ChangeToken, so overlapping reloads are serialized only by configChangeWriter.
            this.configChangeListener = ChangeToken.OnChange(() => configuration.GetReloadToken(), async (state) =>
            {
                await ConfigChanged();
            }, (object)null);
            this.appSettingsFileName = Path.GetFullPath(appSettingsFileName);
            this.connectionFactory = connectionFactory;
            this.ServerUri = serverUri;
            this.messageQueue = messageQueue ?? throw new ArgumentNullException(nameof(messageQueue), "Message queue is required");
        }

        /// <summary>
        /// Get client by destination
        /// </summary>
        /// <param name="destination"></param>
        /// <returns></returns>
        public IDistributedServiceClient GetClient(Uri destination)
        {
            lock (connectionsToClients)
            {
                return connectionsToClients.FirstOrDefault(c => c.Uri.Equals(destination));
            }
        }

        /// <summary>
        /// Get the client for the specified connection object
        /// </summary>
        /// <param name="connection">Connection</param>
        /// <returns>Client</returns>
        public IDistributedServiceClient GetClient(IQueueMessage connection)
        {
            lock (connectionsToClients)
            {
                return connectionsToClients.FirstOrDefault(c => c == connection);
            }
        }

        /// <summary>
        /// Add client, server should call this
        /// </summary>
        /// <param name="client">Client</param>
        public bool AddClient(IDistributedServiceClient client)
        {
            // Rejects before the connection is tracked, so only configured member IPs are ever
            // recorded.
            if (!allowedClients.Any(c => c.IPAddress.EqualsWithMapToIPv6(client.RemoteEndPoint.Address)))
            {
                client.Reject();
                return false;
            }

            // A connection without a handshake Uri is rejected before it is tracked.
            if (client.Uri == null)
            {
                // client didn't hand shake, no uri
                client.Reject();
                return false;
            }

            lock (connectionsFromClients)
            {
                connectionsFromClients.Add(client);
            }

            client.Accept(MessageHandler);

            // if we were already primary, send out new config
            if (IsPrimary)
            {
                SendConfig(client);
            }

            return true;
        }

        /// <summary>
        /// Register a handler for an action invoked by PerformAction
        /// </summary>
        /// <typeparam name="T">Handler data type that matches PerformAction Task data</typeparam>
        /// <param name="actionName">Action name that matches PerformAction Task actionName</param>
        /// <param name="handler">Handler</param>
        public void RegisterActionHandler<T>(string actionName, Action<IQueueMessageAck, T> handler)
        {
            RegisteredActionHandler registeredHandlers = registeredActionHandlers.GetOrAdd(actionName, _ => new RegisteredActionHandler(typeof(T)));
            // Duplicate registrations of the same delegate are ignored, so one action does not run
            // twice for one message.
            lock (registeredHandlers.Handlers)
            {
                if (!registeredHandlers.Handlers.Any(h => h.Key as Action<IQueueMessageAck, T> == handler))
                {
                    registeredHandlers.Handlers.Add(new KeyValuePair<object, Action<IQueueMessageAck, object>>(handler, (ack, obj) =>
                    {
                        // The cast throws InvalidCastException if the payload is not a T. After a trip
                        // through a serializer this depends on how ISerializer restores the object.
                        handler(ack, (T)obj);
                    }));
                }
            }
        }

        /// <summary>
        /// Unregister a handler for an action
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="actionName">Action name</param>
        /// <param name="handler">Handler</param>
        /// <returns></returns>
        public bool UnregisterActionHandler<T>(string actionName, Action<IQueueMessageAck, T> handler)
        {
            if (actionName is null)
            {
                // A null action name clears every registered handler.
                registeredActionHandlers.Clear();
                return true;
            }
            else if (registeredActionHandlers.TryGetValue(actionName, out RegisteredActionHandler registeredHandlers))
            {
                // A null handler drops the whole action entry; otherwise only that handler goes,
                // and the others registered for that name stay.
                if (handler is null)
                {
                    registeredActionHandlers.TryRemove(actionName, out _);
                }
                else
                {
                    lock (registeredHandlers.Handlers)
                    {
                        registeredHandlers.Handlers.RemoveAll(h => h.Key as Action<IQueueMessageAck, T> == handler);
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Perform an action on specified clients. You should register a handler by calling RegisterActionHandler first.
        /// </summary>
        /// <param name="actionName">Unique action name that both client and server recognize</param>
        /// <param name="action">Performs an action, creates and returns data to be sent to clients.</param>
        /// <param name="runOnSelf">True to run this action on this server instance</param>
        /// <param name="ackTimeout">Ack timeout in milliseconds, used as the expiration of the queued messages.</param>
        /// <param name="clients">Clients to perform this action</param>
        /// <returns>Task</returns>
        public async Task PerformAction(string actionName, Func<Task<IQueueActionDataSource>> action, bool runOnSelf = true, int ackTimeout = 30000, params IDistributedServiceClient[] clients)
        {
            IDistributedServiceClient[] clientsToPerformAction;

            // A null or empty clients list means every current outgoing connection.
            if (clients is null || clients.Length == 0)
            {
                lock (connectionsToClients)
                {
                    clientsToPerformAction = connectionsToClients.ToArray();
                }
            }
            else
            {
                clientsToPerformAction = clients;
            }

            // The action runs once, and the same data object goes to self and to every member.
            IQueueActionDataSource data = await action();
            object dataObject = data.GetData();

            if (runOnSelf)
            {
                // The self-run happens before the message is queued for members, and its ack goes
                // through AckReceived with no connection.
                await HandlePushAction(null, CreateMessage(actionName + "|" + Guid.NewGuid().ToString("N"), dataObject, actionName));
            }

            if (clientsToPerformAction.Length > 0)
            {
                // All copies share one timestamp and expiry, ackTimeout milliseconds later; for
                // example, 30000 means 30 seconds.
                DateTime now = IPBanService.UtcNow;
                foreach (IDistributedServiceClient c in clientsToPerformAction.Where(c => c is not null))
                {
                    EnqueueMessage(c, actionName, dataObject, now, now.AddMilliseconds(ackTimeout));
                }
            }
        }

        public void NotifyConfigChanged()
        {
            // Blocks the caller until the reparse finishes. It competes with reload-triggered runs
            // for the same writer semaphore.
            ConfigChanged().Sync();
        }

        public void WaitForConfigChange(int timeoutMilliseconds = 5000)
        {
            // Consumes the signal from an active reparse. A reparse that found the same hash gives
            // no signal, so this times out.
            if (!configChangeReader.Wait(timeoutMilliseconds))
            {
                throw new TimeoutException("Timed out waiting for config to change");
            }
        }

        public bool IsIPAddressAllowed(IPAddress ipAddress)
        {
            // Plain equality with no IPv6 mapping, unlike AddClient, so a mapped IPv4 address does
            // not match here.
            return allowedClients.Any(u => u.IPAddress.Equals(ipAddress));
        }
    }
}
