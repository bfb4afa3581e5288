using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Default server web socket implementation
    /// </summary>
    public class DefaultServerClientWebSocket : IServerClientWebSocket
    {
        private readonly WebSocket socket;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="socket">Web socket, if null an exception is thrown</param>
        public DefaultServerClientWebSocket(WebSocket socket)
        {
            // Null is rejected here so every other member can use the socket without checking.
            this.socket = socket ?? throw new ArgumentNullException("Socket must not be null");
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Any exception from disposing the socket is swallowed, so Dispose never throws and
            // calling it twice does no harm here.
            try
            {
                socket.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // Hashes the wrapped socket so equal wrappers always give equal hash codes, as Equals
            // requires.
            return socket.GetHashCode();
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj">Object to check equality with</param>
        /// <returns>True if equal, false otherwise</returns>
        public override bool Equals(object obj)
        {
            // Equality is identity of the wrapped socket, so two wrappers around the same
            // WebSocket are equal and collapse to one entry in a set or dictionary key; this must
            // stay in step with GetHashCode.
            return (obj is DefaultServerClientWebSocket c && c.socket == socket);
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return base.ToString() + ": " + socket.ToString();
        }

        /// <summary>
        /// Send a message
        /// </summary>
        /// <param name="data">Message data</param>
        /// <param name="messageType">Message type</param>
        /// <param name="endOfMessage">Whether this is the end of the message</param>
        /// <param name="cancellationToken">Cancel</param>
        /// <returns>A value task</returns>
        public ValueTask SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
        {
            return socket.SendAsync(data, messageType, endOfMessage, cancellationToken);
        }


        /// <summary>
        /// Recieve a message
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="cancellationToken">Cancel</param>
        /// <returns>Value task of receive result</returns>
        public ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            return socket.ReceiveAsync(buffer, cancellationToken);
        }

        /// <summary>
        /// Close the socket
        /// </summary>
        /// <param name="closeStatus">Close status</param>
        /// <param name="statusDescription">Close description</param>
        /// <param name="cancellationToken">Cancel</param>
        /// <returns>Task</returns>
        public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
        {
            // Sends only a close frame and returns without waiting for the client's close frame,
            // so the state becomes CloseSent rather than Closed; IsOpen is false from then on and
            // ReceiveAsync can still read until the peer answers.
            return socket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
        }

        /// <summary>
        /// Whether the socket is open
        /// </summary>
        public bool IsOpen
        {
            // Only the Open state counts; Connecting, CloseSent, CloseReceived, Closed and Aborted
            // all report false.
            get { return socket.State == WebSocketState.Open; }
        }
    }
}
