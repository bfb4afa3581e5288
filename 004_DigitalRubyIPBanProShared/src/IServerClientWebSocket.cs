using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Websocket interface, represents client or server with common methods
    /// </summary>
    public interface IServerClientWebSocket : IDisposable
    {
        /// <summary>
        /// Send async
        /// </summary>
        /// <param name="data">Data</param>
        /// <param name="messageType">Message type</param>
        /// <param name="endOfMessage">True if final message, false if not (usually false).</param>
        /// <param name="cancellationToken">Cancel token</param>
        /// <returns>Task</returns>
        ValueTask SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken);

        /// <summary>
        /// Receive data async
        /// </summary>
        /// <param name="buffer">Buffer to receive into</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task of result</returns>
        ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);

        /// <summary>
        /// Close the socket
        /// </summary>
        /// <param name="closeStatus">Close status</param>
        /// <param name="statusDescription">Status description</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task</returns>
        Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken);

        /// <summary>
        /// Determine if the websocket is open
        /// </summary>
        bool IsOpen { get; }
    }
}
