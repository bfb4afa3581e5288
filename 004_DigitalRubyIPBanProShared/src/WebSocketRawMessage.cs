using System;
using System.Net.WebSockets;

using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// A message as it goes on the wire: one binary frame holding the serialized message. The
    /// receiving side reads binary frames back through the same serializer.
    /// </summary>
    public class WebSocketRawMessage
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="serializer">Serializer</param>
        public WebSocketRawMessage(Message message, ISerializer serializer)
        {
            Data = serializer.Serialize(message);
            MessageType = WebSocketMessageType.Binary;
        }

        /// <summary>
        /// Frame bytes
        /// </summary>
        public ReadOnlyMemory<byte> Data { get; }

        /// <summary>
        /// Frame type
        /// </summary>
        public WebSocketMessageType MessageType { get; }
    }
}
