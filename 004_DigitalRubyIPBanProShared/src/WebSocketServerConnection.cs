using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Server websocket client
    /// </summary>
    public class WebSocketServerConnection : IQueueMessage, IDisposable
    {
        private static readonly TimeSpan sendTimeout = TimeSpan.FromSeconds(1.0);
        /// <summary>
        /// Shared empty set used when no valid subscriptions are given, so no group subscription is
        /// accepted.
        /// </summary>
        private static readonly HashSet<int> emptyValidSubscriptions = new HashSet<int>();
        
        private readonly ISerializer serializer;
        private readonly ArraySegment<byte> receiverBuffer;
        private readonly int maxReceiveMessageLength;
        private readonly int hashCode;
        private readonly MemoryStream receiveMessage = new MemoryStream();
        private readonly AsyncQueue<Message> sendQueue = new AsyncQueue<Message>();
        private readonly HashSet<int> subscriptions = new HashSet<int>();
        private readonly HashSet<int> validSubscriptions = new HashSet<int>();

        /// <summary>
        /// Handles the subscribe and unsubscribe messages. A group id is honoured only if it is in
        /// the valid subscription set, and errors are logged so a malformed message never breaks
        /// the receive path.
        /// </summary>
        void HandleBuiltinMessage(Message message)
        {
            if (message == null)
            {
                return;
            }
            try
            {
                if (!string.IsNullOrWhiteSpace(message.Name))
                {
                    string name = message.Name;
                    dynamic data = message.Data;
                    // String data cannot be indexed by "Id", so only structured data is examined.
                    if (data != null && !(data is string))
                    {
                        // group id must be an int, cast to string and try to parse, ignore all errors
                        if (int.TryParse((string)data["Id"]?.ToString(), out int groupId) && validSubscriptions.Contains(groupId))
                        {
                            if (name == "subscribe")
                            {
                                lock (subscriptions)
                                {
                                    subscriptions.Add(groupId);
                                }
                            }
                            else if (name == "unsubscribe")
                            {
                                lock (subscriptions)
                                {
                                    subscriptions.Remove(groupId);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info(ex.ToString());
            }
        }

        /// <summary>
        /// Task completion source
        /// </summary>
        public TaskCompletionSource<object> Completion { get; private set; }

        /// <summary>
        /// Web socket
        /// </summary>
        public IServerClientWebSocket Socket { get; private set; }

        /// <summary>
        /// URI
        /// </summary>
        public Uri Uri { get; private set; }

        /// <summary>
        /// Remote end point
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Local end point
        /// </summary>
        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="socket">Raw web socket object</param>
        /// <param name="serializer">Serializer</param>
        /// <param name="completion">Task completion source, completes when websocket client disconnects</param>
        /// <param name="uri">Uri</param>
        /// <param name="remoteEndPoint">Remote end point</param>
        /// <param name="localEndPoint">Local end point</param>
        /// <param name="validSubscriptions">Valid subscription ids</param>
        /// <param name="receiveBufferSize">Receive buffer size</param>
        /// <param name="maxReceiveMessageLength">Max receive message length before closing the web socket</param>
        public WebSocketServerConnection(IServerClientWebSocket socket, ISerializer serializer, TaskCompletionSource<object> completion,
            Uri uri, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, HashSet<int> validSubscriptions = null,
            int receiveBufferSize = 256, int maxReceiveMessageLength = 1024 * 16)
        {
            Socket = socket;
            Completion = completion;
            // The hash is taken from the socket once, because Socket is nulled on dispose and the
            // hash must stay stable while the connection is in the server's set.
            hashCode = Socket.GetHashCode();
            this.validSubscriptions = (validSubscriptions ?? emptyValidSubscriptions);
            // A negative limit becomes 0, which makes any non-empty message exceed it and close
            // the connection.
            this.maxReceiveMessageLength = Math.Max(0, maxReceiveMessageLength);
            // Buffer size is held between 16 bytes and 8 KB; for example 4 becomes 16 and 100000
            // becomes 8192.
            receiveBufferSize = Math.Clamp(receiveBufferSize, 16, 1024 * 8);
            receiverBuffer = new ArraySegment<byte>(new byte[receiveBufferSize]);
            Uri = uri;
            RemoteEndPoint = remoteEndPoint;
            LocalEndPoint = localEndPoint;
            this.serializer = (serializer ?? DefaultSerializer.Instance);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Dispose may run from both the send and the receive side, so errors are swallowed
                // and Socket is nulled so later calls see a closed connection.
                Socket?.Dispose();
            }
            catch
            {
            }
            Socket = null;
        }

        /// <summary>
        /// Send a message
        /// </summary>
        /// <param name="cancelToken">Cancel token</param>
        public async Task SendAsync(System.Threading.CancellationToken cancelToken)
        {
            // Throwing here is what ends the server's send loop once the socket closes.
            if (Socket == null || !Socket.IsOpen)
            {
                throw new InvalidOperationException("Server client connection is closed");
            }
            var result = await sendQueue.TryDequeueAsync(cancelToken);
            // A false result means the dequeue produced no message, so nothing is sent.
            if (result.Key)
            {
                try
                {
                    var rawMessage = new WebSocketRawMessage(result.Value, serializer);
                    await Socket.SendAsync(rawMessage.Data, rawMessage.MessageType, true, cancelToken);
                }
                catch (Exception ex)
                {
                    Logger.Info("Failed to send to client web socket, closing connection. {0}", ex);
                    // A failed send closes the connection; the receive loop then fails on its next
                    // check and cleans up.
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Receive a message
        /// </summary>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns>Message or null if failure or websocket closed</returns>
        public async Task<Message> ReceiveAsync(System.Threading.CancellationToken cancelToken)
        {
            if (Socket == null || !Socket.IsOpen)
            {
                throw new InvalidOperationException("Server client connection is closed");
            }
            try
            {
                // Frames are read one buffer at a time and accumulated, so a message may need
                // several calls, each returning null until it is complete.
                ValueWebSocketReceiveResult result = await Socket.ReceiveAsync(receiverBuffer, cancelToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancelToken);
                    Dispose();
                }
                else if (result.Count > 0)
                {
                    // accumulate bytes
                    receiveMessage.Write(receiverBuffer.Array, 0, result.Count);

                    // if we are over max size of message, disconnect
                    if (receiveMessage.Length > maxReceiveMessageLength)
                    {
                        Dispose();
                    }
                    else if (result.EndOfMessage)
                    {
                        // entire message received, convert to our object
                        byte[] bytes = receiveMessage.ToArray();
                        // The accumulator is reset before decoding so a deserialize failure does
                        // not leak bytes into the next message.
                        receiveMessage.SetLength(0L);
                        if (result.MessageType == WebSocketMessageType.Binary)
                        {
                            // convert the bytes to messages via the serializer
                            var message = serializer.Deserialize(bytes, Message.Type) as Message;
                            HandleBuiltinMessage(message);
                            return message;
                        }
                        else if (result.MessageType == WebSocketMessageType.Text)
                        {
                            string s = Encoding.UTF8.GetString(bytes);
                            // Text frames bypass the serializer and the built-in subscription
                            // handling and arrive as a message named "text".
                            return new Message { Name = "text", Data = s };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation, which includes read timeouts, is not logged, but the connection is
                // still disposed here.
                if (!(ex is OperationCanceledException))
                {
                    Logger.Info("Failed to receive from client web socket, closing connection. {0}", ex);
                }
                Dispose();
            }
            return null;
        }

        /// <summary>
        /// Override
        /// </summary>
        /// <param name="obj">Object</param>
        /// <returns>True if equal, false otherwise</returns>
        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                if (obj is WebSocketServerConnection other)
                {
                    // Equality is by socket identity, which matches the hash code taken from the
                    // same socket.
                    return Socket == other.Socket;
                }
            }
            return false;
        }

        /// <summary>
        /// Get hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode() => hashCode;

        /// <summary>
        /// Queue a message for sending to the client - non-blocking
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="groupId">Group id, if greater than zero, only clients subscribed to that group id will be sent this message</param>
        /// <returns>True if message queued successfully, false if websocket closed or not writable or client not subscribed to group id</returns>
        public bool QueueMessage(Message message, int groupId = 0)
        {
            if (Socket != null && Socket.IsOpen)
            {
                // Groups 0, 2000 and negative ids skip the subscription check; any other group is
                // delivered only to subscribers.
                if (groupId > 0 && groupId != MessagePriority.low)
                {
                    lock (subscriptions)
                    {
                        if (!subscriptions.Contains(groupId))
                        {
                            return false;
                        }
                    }
                }
                sendQueue.Enqueue(message);
                return true;
            }
            return false;
        }
    }
}
