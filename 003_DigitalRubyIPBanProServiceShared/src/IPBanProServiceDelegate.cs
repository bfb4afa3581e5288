/*
 * Links the ban service to a web admin over a websocket. The service's login and ban callbacks
 * become messages in a queue. While connected, a send loop drains that queue and a receive loop
 * applies what the web admin pushes: config, api keys, ip lists and software updates. Pushed lists
 * are kept per list name and written to one firewall rule each. Start launches a reconnect loop
 * that runs until Stop. Messages with an Id are tracked until acked, so they are sent again on the
 * next connection if the last one dropped before the ack.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProShared.Services;
using DigitalRuby.IPBanShared;

using Newtonsoft.Json.Linq;

namespace DigitalRuby.IPBanProServiceShared
{
    /// <summary>
    /// The service's link to the web admin: a websocket client to the config's IPBanPro_UrlWebSocket that sends the
    /// queued messages (heartbeats, the service's ip address events) and applies what the web admin pushes
    /// (config, api keys, blacklists, ip address events, software updates). It reconnects when the link drops.
    /// </summary>
    public class IPBanProServiceDelegate : IIPBanDelegate
    {
        /// <summary>
        /// Each list name is a key in lists and the suffix of its firewall rule, e.g. the config's
        /// FirewallRulePrefix followed by NaughtyBlacklist.
        /// </summary>
        private const string listLocal = "LocalBlacklist";
        private const string listNaughty = "NaughtyBlacklist";
        private const string listRecent = "RecentBlacklist";
        private const string listWebAdmin = "WebAdmin";

        /// <summary>
        /// Messages wait here while no connection is up and are drained by SendLoop once one is.
        /// </summary>
        private readonly AsyncQueue<Message> sendQueue = new AsyncQueue<Message>();
        /// <summary>
        /// Sent messages that carry an Id, keyed by that Id, until an "ack" with the same Id
        /// removes them; RunConnection sends what is left again after reconnecting.
        /// </summary>
        private readonly ConcurrentDictionary<string, Message> unacked = new ConcurrentDictionary<string, Message>();
        /// <summary>
        /// Addresses per list name, compared without case; every read and write happens under
        /// lock(lists) because pushes and unban events reach it from the receive loop.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> lists = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private readonly ISerializer serializer = DefaultSerializer.Instance;
        private IPBanService service;
        private CancellationTokenSource cancelToken;
        private Task connectTask;

        /// <summary>
        /// Time between connection attempts
        /// </summary>
        public TimeSpan ReconnectInterval { get; set; } = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Public api key, as the web admin pushed it
        /// </summary>
        public SecureString PublicAPIKey { get; private set; }

        /// <summary>
        /// Private api key, as the web admin pushed it
        /// </summary>
        public SecureString PrivateAPIKey { get; private set; }

        /// <summary>
        /// Queue a message for the web admin; a message with an Id is sent again after a reconnect until acked
        /// </summary>
        /// <param name="message">Message</param>
        public void QueueMessage(Message message)
        {
            sendQueue.Enqueue(message);
        }

        /// <inheritdoc />
        public Task Start(IPBanService service)
        {
            // Only the first Start after construction or after Stop does anything; a second call
            // while running keeps the first service and loop.
            if (cancelToken == null)
            {
                this.service = service;
                cancelToken = new CancellationTokenSource();
                connectTask = Task.Run(ConnectLoop);
            }
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public void Stop()
        {
            if (cancelToken != null)
            {
                // Cancelling ends the send loop and the reconnect delay; the wait is bounded to 10
                // seconds and any error from it is logged rather than thrown.
                cancelToken.Cancel();
                try
                {
                    connectTask.Wait(TimeSpan.FromSeconds(10.0));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                // Clearing the source lets a later Start run again.
                cancelToken = null;
            }
        }

        /// <inheritdoc />
        public Task LoginAttemptFailed(string ipAddress, string source, string userName, DateTime timestamp)
        {
            QueueEvent(ipAddress, source, userName, IPAddressEventType.FailedLogin, timestamp);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task LoginAttemptSucceeded(string ipAddress, string source, string userName, DateTime timestamp)
        {
            QueueEvent(ipAddress, source, userName, IPAddressEventType.SuccessfulLogin, timestamp);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task IPAddressBanned(string ipAddress, string source, string userName, bool banned, DateTime timestamp)
        {
            QueueEvent(ipAddress, source, userName, banned ? IPAddressEventType.Blocked : IPAddressEventType.Unblocked, timestamp);
            return Task.CompletedTask;
        }

        private void QueueEvent(string ipAddress, string source, string userName, IPAddressEventType type, DateTime timestamp)
        {
            // A fresh Id (32 hex digits) puts each event under ack tracking, so it is resent after
            // a reconnect until acknowledged. Before Start, service is null, so the machine fields
            // are null and UserNameMatch is false.
            QueueMessage(new Message
            {
                Name = "push_ipaddress_event",
                Id = Guid.NewGuid().ToString("N"),
                Data = new IPAddressEvent
                {
                    IPAddress = ipAddress,
                    Source = source,
                    UserName = userName,
                    UserNameMatch = service?.Config?.IsUserNameWhitelisted(userName) == true,
                    MachineGuid = service?.MachineGuid,
                    OSName = service?.OSName,
                    OSVersion = service?.OSVersion,
                    Type = type,
                    Timestamp = timestamp
                }
            });
        }

        private async Task ConnectLoop()
        {
            CancellationToken token = cancelToken.Token;
            while (!token.IsCancellationRequested)
            {
                // The url is read on each pass, so a config change takes effect at the next
                // reconnect; with no url the loop only waits and checks again.
                string url = service.Config?.GetAppSetting("IPBanPro_UrlWebSocket")?.Trim();
                if (!string.IsNullOrWhiteSpace(url))
                {
                    try
                    {
                        await RunConnection(new Uri(url), token);
                    }
                    catch (Exception ex)
                    {
                        // Errors caused by Stop are not logged; any other connection failure is
                        // logged and retried.
                        if (!token.IsCancellationRequested)
                        {
                            Logger.Warn("Web admin websocket {0} failed: {1}", url, ex.Message);
                        }
                    }
                }
                try
                {
                    // The pause follows every connection end, normal or failed, e.g. 5 seconds by
                    // default; cancellation cuts it short and the while condition then exits.
                    await Task.Delay(ReconnectInterval, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private async Task RunConnection(Uri uri, CancellationToken token)
        {
            using ClientWebSocket socket = new ClientWebSocket();
            string authorization = service.GetAuthorizationHeader();
            if (authorization != null)
            {
                socket.Options.SetRequestHeader("Authorization", authorization);
            }
            using (CancellationTokenSource connectToken = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The connect attempt gets at most 10 seconds, or less if Stop is called.
                connectToken.CancelAfter(TimeSpan.FromSeconds(10.0));
                await socket.ConnectAsync(uri, connectToken.Token);
            }
            Logger.Info("Connected to web admin websocket {0}", uri);

            // ask for the blacklists, then send again what the last connection did not get acked
            using CancellationTokenSource sendToken = CancellationTokenSource.CreateLinkedTokenSource(token);
            using CancellationTokenSource receiveToken = new CancellationTokenSource();
            // The subscribe message has no Id, so it is not tracked for acks.
            await Send(socket, new Message { Name = "subscribe", Data = new { Id = MessagePriority.low } }, sendToken.Token);
            // Keys are copied first because the dictionary changes inside the loop; Send puts each
            // removed message back under its Id, so it stays tracked until acked.
            foreach (string id in unacked.Keys.ToArray())
            {
                if (unacked.TryRemove(id, out Message message))
                {
                    await Send(socket, message, sendToken.Token);
                }
            }
            // The receive loop has its own token, not linked to Stop, so it can keep reading until
            // the web admin answers the close.
            Task receive = ReceiveLoop(socket, receiveToken.Token);
            Task send = SendLoop(socket, sendToken.Token);
            // Either loop ending (Stop, a send error, a close from the server, a receive error)
            // ends the connection.
            await Task.WhenAny(receive, send);
            sendToken.Cancel();
            try
            {
                // on stop, close the link properly: the receive loop ends with the web admin's close answer
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    using CancellationTokenSource closeToken = new CancellationTokenSource(TimeSpan.FromSeconds(2.0));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closeToken.Token);
                }
                // The receive loop gets up to 2 seconds to read the close answer before it is
                // cancelled.
                await Task.WhenAny(receive, Task.Delay(TimeSpan.FromSeconds(2.0)));
                receiveToken.Cancel();
                // Awaiting both loops brings their exceptions here; cancellations and socket
                // errors count as a normal disconnect, and anything else goes to ConnectLoop's
                // warning.
                await Task.WhenAll(receive, send);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is WebSocketException)
            {
            }
            Logger.Info("Disconnected from web admin websocket {0}", uri);
        }

        private async Task Send(ClientWebSocket socket, Message message, CancellationToken token)
        {
            // The message is recorded before sending, so if the send fails it is still sent again
            // on the next connection.
            if (message.Id != null)
            {
                unacked[message.Id] = message;
            }
            WebSocketRawMessage raw = new WebSocketRawMessage(message, serializer);
            // Each message goes out as one complete frame.
            await socket.SendAsync(raw.Data, raw.MessageType, true, token);
        }

        private async Task SendLoop(ClientWebSocket socket, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // A false key means the queue gave no message, and the loop ends.
                KeyValuePair<bool, Message> item = await sendQueue.TryDequeueAsync(token);
                if (!item.Key)
                {
                    break;
                }
                await Send(socket, item.Value, token);
            }
        }

        private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken token)
        {
            // Reads take up to 8192 bytes, so a 20000-byte message needs at least three reads,
            // joined in the stream until EndOfMessage.
            byte[] buffer = new byte[8192];
            using MemoryStream received = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(), token);
                // A close frame from the web admin ends the loop, which in turn ends the
                // connection.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                received.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    byte[] bytes = received.ToArray();
                    // The stream is emptied so the next message starts at zero length.
                    received.SetLength(0L);
                    // Only binary frames are decoded; text frames are read and dropped. A payload
                    // that is not a Message becomes null and HandleMessage ignores it.
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        HandleMessage(serializer.Deserialize(bytes, Message.Type) as Message);
                    }
                }
            }
        }

        private void HandleMessage(Message message)
        {
            if (message == null)
            {
                return;
            }
            Logger.Debug("Service received web admin message {0}", message);
            try
            {
                // Data is turned into one JToken shape: a JToken stays as it is, and any other
                // object, e.g. a plain string, is converted.
                JToken data = (message.Data is null ? null : message.Data as JToken ?? JToken.FromObject(message.Data));
                switch (message.Name)
                {
                    case "ack":
                        // A null Id becomes an empty key, because a ConcurrentDictionary throws on
                        // a null key.
                        unacked.TryRemove(message.Id ?? string.Empty, out _);
                        break;

                    case "push_config":
                        HandlePushConfig(data?["configXml"]?.ToString());
                        break;

                    case "push_api_key":
                        // Each push replaces both keys; a key missing from the data becomes null.
                        PublicAPIKey = data?["publicKey"]?.ToString()?.ToSecureString();
                        PrivateAPIKey = data?["privateKey"]?.ToString()?.ToSecureString();
                        break;

                    case "push_local_blacklist":
                        // With no removed list, SetList replaces the whole list with the pushed
                        // addresses.
                        SetList(listLocal, data, null);
                        break;

                    case "push_naughty_blacklist":
                        SetList(listNaughty, data, null);
                        break;

                    case "push_naughty_blacklist_delta":
                        // The delta keys differ between the naughty list (bansAdded/bansRemoved)
                        // and the recent list (Add/Remove); if the remove key is absent, removed
                        // is null and the delta replaces the list.
                        SetList(listNaughty, data?["bansAdded"], data?["bansRemoved"]);
                        break;

                    case "push_recent_blacklist":
                        SetList(listRecent, data, null);
                        break;

                    case "push_recent_blacklist_delta":
                        SetList(listRecent, data?["Add"], data?["Remove"]);
                        break;

                    case "push_ipaddress_event":
                        HandleIPAddressEvent(data);
                        break;

                    case "push_software_update":
                        // The url comes either as a plain string value or as the Value member of
                        // an object. It is handed to the thread pool so the receive loop keeps
                        // running during the download.
                        string url = (data is JValue ? data.ToString() : data?["Value"]?.ToString());
                        Task.Run(() => SoftwareUpdate(url));
                        break;
                }
            }
            catch (Exception ex)
            {
                // A message that fails is logged and the receive loop goes on with the next one.
                Logger.Error(ex);
            }
        }

        private void HandlePushConfig(string configXml)
        {
            if (string.IsNullOrWhiteSpace(configXml))
            {
                return;
            }
            try
            {
                // The loaded config is thrown away; loading only proves the xml parses before it
                // replaces the file.
                IPBanConfig.LoadFromXml(configXml);
            }
            catch (Exception ex)
            {
                Logger.Error("Ignoring pushed config, it does not load: {0}", ex.Message);
                return;
            }
            string path = service.ConfigFilePath;
            // The file is written only when its text differs from the pushed xml.
            if (!File.Exists(path) || File.ReadAllText(path) != configXml)
            {
                // the service loads it on its next cycle
                path.FileWriteAllTextWithRetry(configXml, 200, 10);
                Logger.Info("Wrote pushed config to {0}", path);
            }
        }

        private static string GetAddress(JToken item)
        {
            string ip = (item is JObject obj ? (obj["IPAddress"] ?? obj["Value"])?.ToString() : item?.ToString())?.Trim();
            return (string.IsNullOrEmpty(ip) ? null : ip);
        }

        /// <summary>
        /// Change one of the pushed lists: with no removed list, added replaces the list; then its firewall rule
        /// is set to the list's addresses that are not whitelisted
        /// </summary>
        private void SetList(string listName, JToken added, JToken removed)
        {
            // A token that is not an array counts as empty, so a full push whose data is not an
            // array leaves the list empty. Both sequences are evaluated lazily, inside the lock.
            IEnumerable<string> addedAddresses = (added as JArray ?? new JArray()).Select(GetAddress).Where(ip => ip != null);
            IEnumerable<string> removedAddresses = (removed as JArray ?? new JArray()).Select(GetAddress).Where(ip => ip != null);
            lock (lists)
            {
                // Delta example: list {a, b}, added [c], removed [a] gives {b, c}; an address in
                // both added and removed ends up removed, because ExceptWith runs last.
                if (!lists.TryGetValue(listName, out HashSet<string> list) || removed == null)
                {
                    lists[listName] = list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                list.UnionWith(addedAddresses);
                list.ExceptWith(removedAddresses);
                // The rule is rewritten while the lock is held, so two pushes cannot write the
                // same rule out of order.
                UpdateListRule(listName, list);
            }
        }

        private void UpdateListRule(string listName, HashSet<string> list)
        {
            List<IPAddressRange> ranges = new List<IPAddressRange>();
            foreach (string ip in list.Where(ip => !service.IsWhitelisted(ip)))
            {
                try
                {
                    // An address that does not parse is logged and left out of the rule, but it
                    // stays in the list.
                    ranges.Add(IPAddressRange.Parse(ip));
                }
                catch (Exception ex)
                {
                    Logger.Warn("Ignoring pushed address {0}: {1}", ip, ex.Message);
                }
            }
            // Sync blocks until the firewall call finishes, with the lock still held by the
            // caller.
            service.Firewall.BlockIPAddresses(service.Config.FirewallRulePrefix + listName, ranges).Sync();
            Logger.Info("Firewall rule {0} holds {1} addresses", listName, ranges.Count);
        }

        /// <summary>
        /// An ip address event from the web admin (not one of this machine's own): a ban is applied here too, an
        /// unban lifts the address from every list and from the service's bans
        /// </summary>
        private void HandleIPAddressEvent(JToken data)
        {
            // Events this machine reported itself and events without an ip or with an unknown type
            // are ignored.
            string ip = data?["IPAddress"]?.ToString();
            if (ip == null || data["MachineGuid"]?.ToString() == service.MachineGuid ||
                !Enum.TryParse(data["Type"]?.ToString(), out IPAddressEventType type))
            {
                return;
            }
            if (type == IPAddressEventType.Blocked)
            {
                // The empty removed array makes this a delta, so the address joins the WebAdmin
                // list instead of replacing it.
                SetList(listWebAdmin, new JArray(ip), new JArray());
            }
            else if (type == IPAddressEventType.Unblocked)
            {
                lock (lists)
                {
                    foreach (KeyValuePair<string, HashSet<string>> list in lists)
                    {
                        // Only lists that held the address get their rule rewritten.
                        if (list.Value.Remove(ip))
                        {
                            UpdateListRule(list.Key, list.Value);
                        }
                    }
                }
                // The unban reaches the service whether or not any list held the address.
                service.UnbanIPAddress(ip);
            }
        }

        private static async Task SoftwareUpdate(string url)
        {
            try
            {
                Logger.Warn("Software update pushed by web admin: {0}", url);
                // Runs on the thread pool; a failed download or install is only logged.
                await SoftwareUpdateService.DownloadAndInstallSoftwareUpdate(url);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
