using System;
using System.Net;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using IPAddress = System.Net.IPAddress;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Uri and ip address pair
    /// </summary>
    public class UriAndIPAddress
    {
        /// <summary>
        /// Uri
        /// </summary>
        public Uri Uri { get; }

        /// <summary>
        /// IpAddress
        /// </summary>
        public IPAddress IPAddress { get; }

        /// <summary>
        /// Casting operator to string
        /// </summary>
        /// <param name="uri">The uri and ip address pair to cast</param>
        public static implicit operator string(UriAndIPAddress uri) => uri.ToString();

        /// <summary>
        /// Casting operator to uri and ip address pair
        /// </summary>
        /// <param name="s">String to cast</param>
        public static implicit operator UriAndIPAddress(string s)
        {
            // s format - uri;ipaddress
            string[] pieces = s.Split(';');
            // Only exactly one semi-colon is accepted, so a uri that itself contains a semi-colon
            // splits into three pieces and is rejected rather than cut short.
            if (pieces.Length == 2)
            {
                // Uri and IPAddress.Parse throw on bad input, so a malformed piece surfaces as
                // their exception rather than the ArgumentException below.
                return new UriAndIPAddress(new Uri(pieces[0]), IPAddress.Parse(pieces[1]));
            }
            throw new ArgumentException("UriAndIPAddress cast to string requires two pieces - uri and ip address, separated by a semi-colon");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uri">Uri</param>
        /// <param name="ipAddress">IP address</param>
        public UriAndIPAddress(Uri uri, IPAddress ipAddress)
        {
            // Both values are required because Equals, GetHashCode and ToString dereference them
            // without null checks.
            uri.ThrowIfNull(nameof(uri));
            ipAddress.ThrowIfNull(nameof(ipAddress));
            Uri = uri;
            IPAddress = ipAddress;
        }

        /// <summary>
        /// Check equality
        /// </summary>
        /// <param name="obj">Object</param>
        /// <returns>Equal or not</returns>
        public override bool Equals(object obj)
        {
            bool equal = false;
            UriAndIPAddress url = obj as UriAndIPAddress;
            if (url != null)
            {
                // Equal only when both the uri and the address match; a null or different type is
                // never equal.
                equal = (Uri.Equals(url.Uri) && IPAddress.Equals(url.IPAddress));
            }
            return equal;
        }

        /// <summary>
        /// Get hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode() => Uri.GetHashCode() + IPAddress.GetHashCode();

        /// <summary>
        /// To string
        /// </summary>
        /// <returns>String</returns>
        public override string ToString() => Uri.ToString() + ";" + IPAddress.ToString();
    }

    /// <summary>
    /// A web socket server implementation, handles client connection, disconnection and message receive
    /// </summary>
    public class WebSocketServer : IQueueMessage, IDisposable
    {
        /// <summary>
        /// Runs for the life of one accepted connection. The client is registered first so
        /// broadcasts reach it, and the finally block always unregisters, disposes and completes
        /// it, however the loop ends.
        /// </summary>
        private async Task ReceiveLoop(WebSocketServerConnection client,
            Func<WebSocketServerConnection, Task> disconnected, Func<WebSocketServerConnection, Message, Task> message,
            TaskCompletionSource<object> completion)
        {
            lock (clients)
            {
                clients.Add(client);
            }

            try
            {
                while (!disposed)
                {
                    // A fresh timeout per read gives each receive up to two minutes, linked with
                    // the server-wide token so Dispose also ends a pending read.
                    using CancellationTokenSource timeoutTokenSource = new CancellationTokenSource(readTimeout);
                    using CancellationTokenSource cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken.Token, timeoutTokenSource.Token);

                    try
                    {
                        Message response = await client.ReceiveAsync(cancelTokenSource.Token);
                        // A null result covers partial frames, closes and read failures, so only
                        // complete messages reach the handler or get acknowledged.
                        if (response != null && response.Data != null)
                        {
                            try
                            {
                                // A failing handler is logged and swallowed so one bad message
                                // does not end the connection, and the ack below is still sent.
                                await message(client, response);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Error processing message", ex);
                            }
                            // An ack is queued only when the sender set an Id, echoing that Id
                            // back.
                            if (response.Id != null)
                            {
                                // client wants an ack
                                Logger.Debug("Server web socket ack, id: {0}, client: {1}", response.Id, client.RemoteEndPoint);
                                Message ack = new Message { Name = "ack", Id = response.Id };
                                client.QueueMessage(ack);
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // A read timeout ends the connection only when
                        // DisconnectClientOnReadTimeout is set; otherwise the loop just starts
                        // another read. Server shutdown always ends it.
                        if ((DisconnectClientOnReadTimeout && timeoutTokenSource.IsCancellationRequested) || cancelToken.IsCancellationRequested)
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    lock (clients)
                    {
                        clients.Remove(client);
                    }
                    client.Dispose();
                    if (disconnected != null)
                    {
                        await disconnected(client);
                    }
                }
                finally
                {
                    // Completion is set even if dispose or the disconnected callback throws, so
                    // whoever awaits the connection is always released.
                    completion?.SetResult(null);
                }
            }
        }

        /// <summary>
        /// Continuously send loop
        /// </summary>
        /// <param name="client">Client</param>
        private async Task SendLoop(WebSocketServerConnection client)
        {
            while (!disposed)
            {
                try
                {
                    // Waits on the queue until a message arrives or the server is cancelled; any
                    // exception, including the closed-socket one, ends this loop.
                    await client.SendAsync(cancelToken.Token);
                }
                catch
                {
                    break;
                }
            }
        }

        private void SendMessageToClients(WebSocketMessageGroup group, Message message, IEnumerable<IQueueMessage> clients = null)
        {
            if (message == null)
            {
                return;
            }

            // A null group means group 0, which the connection treats as unrestricted.
            int groupId = group == null ? 0 : group.Id;

            if (clients == null)
            {
                WebSocketServerConnection[] clientSet;

                lock (this.clients)
                {
                    // Clients are copied under the lock so queuing runs in parallel without
                    // holding it while receive loops add or remove clients.
                    clientSet = this.clients.ToArray();
                }
                Parallel.ForEach(clientSet, (client) => client.QueueMessage(message, groupId));
            }
            else
            {
                // Explicit recipients go through their own QueueMessage, so each still applies its
                // own subscription check.
                Parallel.ForEach(clients, (client) => client.QueueMessage(message, groupId));
            }
        }

        private readonly HashSet<WebSocketServerConnection> clients = new HashSet<WebSocketServerConnection>();
        private readonly Dictionary<int, WebSocketMessageGroup> messageGroups = new Dictionary<int, WebSocketMessageGroup>();
        private readonly CancellationTokenSource cancelToken = new CancellationTokenSource();
        private readonly ISerializer serializer;

        private bool disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        public WebSocketServer(ISerializer serializer = null) => this.serializer = serializer ?? DefaultSerializer.Instance;

        /// <summary>
        /// Start a client
        /// </summary>
        /// <param name="request">Http request</param>
        /// <param name="webSocket">Web socket</param>
        /// <param name="completion">Completion task that must be completed when websockets disconnect</param>
        /// <param name="validSubscriptions">Valid message group subscriptions</param>
        /// <param name="connected">Connected callback - return true to accept the client, false to reject client</param>
        /// <param name="disconnected">Disconnected callback</param>
        /// <param name="message">Message received callback</param>
        /// <param name="receiveBufferSize">Receive buffer size</param>
        /// <param name="maxReceiveMessageLength">Max receive message length before closing the web socket</param>
        /// <returns>Task of WebSocketServerClient</returns>
        public async Task<WebSocketServerConnection> StartClientAsync(IHttpRequest request, IServerClientWebSocket webSocket, TaskCompletionSource<object> completion,
            HashSet<int> validSubscriptions = null,
            Func<IHttpRequest, WebSocketServerConnection, Task<bool>> connected = null, Func<WebSocketServerConnection, Task> disconnected = null,
            Func<WebSocketServerConnection, Message, Task> message = null, int receiveBufferSize = 256, int maxReceiveMessageLength = 1024 * 16)
        {
            // The connection is built before the connected callback so the callback can queue
            // messages to it before any loop starts.
            WebSocketServerConnection client = new WebSocketServerConnection(webSocket, serializer, completion, request.Uri, request.RemoteEndPoint, request.LocalEndPoint, validSubscriptions, receiveBufferSize, maxReceiveMessageLength);
            bool accepted = (connected == null || (await connected(request, client)));
            if (accepted)
            {
                // Both loops are started and not awaited; the caller learns of disconnection
                // through the completion source.
                Task.Run(() => ReceiveLoop(client, disconnected, message, completion)).ConfigureAwait(false);
                Task.Run(() => SendLoop(client)).ConfigureAwait(false);
                return client;
            }
            // A rejected client's socket is disposed here because no receive loop exists to do it.
            webSocket.Dispose();
            return null;
        }

        /// <summary>
        /// Add a new websocket client connection - call this from your .net core controller
        /// </summary>
        /// <param name="context">Http context</param>
        /// <param name="request">Http request</param>
        /// <param name="validSubscriptions">Valid subscription ids</param>
        /// <param name="requireApiKey">True to require the api key in the request, false otherwise</param>
        /// <param name="connectedHandler">Connected handler</param>
        /// <param name="disconnectedHandler">Disconnected handler</param>
        /// <param name="messageHandler">Message handler</param>
        /// <param name="receiveBufferSize">Receive buffer size</param>
        /// <param name="maxReceiveMessageLength">Max receive message length before closing the web socket</param>
        /// <returns>Client or null if bad api key or websocket was not a request</returns>
        public async Task<WebSocketServerConnection> AddClient(HttpContext context, IHttpRequest request, HashSet<int> validSubscriptions,
            bool requireApiKey = true, Func<IHttpRequest, WebSocketServerConnection, Task<bool>> connectedHandler = null,
            Func<WebSocketServerConnection, Task> disconnectedHandler = null, Func<WebSocketServerConnection, Message, Task> messageHandler = null,
            int receiveBufferSize = 256, int maxReceiveMessageLength = 1024 * 16)
        {
            // An invalid key returns null before the web socket handshake is accepted.
            if (!(await APIKeyAttribute.ValidateAPIKey(context, requireApiKey)))
            {
                return null;
            }
            WebSocket webSocket = await context.WebSockets.AcceptWebSocketAsync();
            return await StartClientAsync(request, new DefaultServerClientWebSocket(webSocket), new TaskCompletionSource<object>(), validSubscriptions,
                (_request, _connection) =>
                {
                    // This is queued before the user's connected handler so it is the first
                    // message the client receives, telling it which serializer is in use.
                    Message compressionType = new Message { Data = "{\"compression\":\"" + serializer.Description + "\"}" };
                    _connection.QueueMessage(compressionType);
                    return connectedHandler == null ? Task.FromResult(true) : connectedHandler(_request, _connection);
                },
                (_connection) => disconnectedHandler == null ? Task.CompletedTask : disconnectedHandler(_connection),
                (_connection, _message) => messageHandler == null ? Task.CompletedTask : messageHandler(_connection, _message),
                receiveBufferSize, maxReceiveMessageLength);
        }

        /// <summary>
        /// Set message group
        /// </summary>
        /// <param name="id">Id of the message group, clients can subscribe to this group id with a message</param>
        /// <param name="name">Name of the message group, for extra information if needed</param>
        /// <returns>True if set successfully, false otherwise</returns>
        public bool SetMessageGroup(int id, string name)
        {
            if (disposed)
            {
                return false;
            }

            lock (messageGroups)
            {
                // Setting an existing id replaces the group, overwriting its name.
                messageGroups[id] = new WebSocketMessageGroup(id, name);
            }

            return true;
        }

        /// <summary>
        /// Remove a message group
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>True if removed, false if not</returns>
        public bool RemoveMessageGroup(int id)
        {
            if (disposed)
            {
                return false;
            }

            lock (messageGroups)
            {
                return messageGroups.Remove(id);
            }
        }

        /// <summary>
        /// Queue a message for a list of clients in a given group
        /// </summary>
        /// <param name="groupId">Group id</param>
        /// <param name="message">Message</param>
        /// <param name="clients">Clients to send message to or null to send to all clients connected</param>
        /// <returns>True if message queued, false if group not found</returns>
        public bool QueueMessageForClients(int groupId, Message message, IEnumerable<IQueueMessage> clients = null)
        {
            if (disposed)
            {
                return false;
            }

            // Ids below 1 fall back to group 2000.
            groupId = (groupId < 1 ? MessagePriority.low : groupId);
            WebSocketMessageGroup group;
            lock (messageGroups)
            {
                messageGroups.TryGetValue(groupId, out group);
            }
            // A registered group reaches the given clients, or all clients when none are given,
            // and each connection still filters on its own subscriptions.
            if (group != null)
            {
                // send to specific group subscribers
                SendMessageToClients(group, message, clients);
                return true;
            }
            // Group 2000 without a registered group still broadcasts to every client, ignoring the
            // clients argument, yet the method returns false.
            if (groupId == MessagePriority.low)
            {
                // 2000 is allowed for all clients
                SendMessageToClients(null, message);
            }
            return false;
        }

        /// <summary>
        /// IQueueMessage, useful to register sockets saved elsewhere
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="groupId">Group id</param>
        /// <returns>True if queued, false otherwise</returns>
        public bool QueueMessage(Message message, int groupId = 0) => QueueMessageForClients(groupId: groupId, message: message);

        /// <summary>
        /// Enumerate all queue message clients
        /// </summary>
        /// <returns>Queue message clients</returns>
        public IEnumerable<IQueueMessage> EnumerateClients()
        {
            // The lock is held between each yield, so a caller that stops enumerating early must
            // dispose the enumerator to release it.
            lock (clients)
            {
                foreach (WebSocketServerConnection connection in clients)
                {
                    yield return connection;
                }
            }
        }

        /// <summary>
        /// Stop the server
        /// </summary>
        public void Stop() => Dispose();

        /// <summary>
        /// Dispose and close
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                // Setting the flag first stops new group changes and queuing, and lets both loops
                // exit after the cancellation below.
                disposed = true;

                lock (messageGroups)
                {
                    messageGroups.Clear();
                }

                cancelToken.Cancel();
            }
        }

        /// <summary>
        /// Whether disposed
        /// </summary>
        public bool Disposed { get { return disposed; } }

        /// <summary>
        /// Whether the web socket should disconnect when a read timeout occurs
        /// </summary>
        public bool DisconnectClientOnReadTimeout { get; set; }

        /// <summary>
        /// Applies to every receive on every connection of every server.
        /// </summary>
        private static readonly TimeSpan readTimeout = TimeSpan.FromMinutes(2.0);
    }
}
