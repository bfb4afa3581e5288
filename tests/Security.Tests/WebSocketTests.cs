/*
 * Starts an ASP.NET Core app on a loopback port and routes the root path to a WebSocketServer. It
 * then drives that server with a raw ClientWebSocket. The server's handler reads incoming data by
 * key and queues an echo. The client decodes each reply through ReceiveAsync with the shared
 * DefaultSerializer and expects a hello, then the echo, then the ack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Security.Tests
{
    public class WebSocketTests
    {
        /// <summary>
        /// Reads results into one stream until EndOfMessage, so a large message may arrive as
        /// several 1024-byte chunks. For example, 2500 bytes could come as 1024, 1024 and 452,
        /// joined before deserializing.
        /// </summary>
        private static async Task<Message> ReceiveAsync(ClientWebSocket socket, CancellationToken cancel)
        {
            using MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[1024];
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cancel);
                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            // Only the last result's type is checked; the test requires binary frames.
            Assert.Equal(WebSocketMessageType.Binary, result.MessageType);
            return (Message)DefaultSerializer.Instance.Deserialize(ms.ToArray(), Message.Type);
        }

        /// <summary>
        /// A client on a loopback websocket is told the serializer, sends a message whose data the server
        /// indexes by key, and gets the server's answer and the ack of its message id.
        /// </summary>
        [Fact]
        public async Task MessageRoundTripWithAck()
        {
            using WebSocketServer server = new WebSocketServer();
            var builder = WebApplication.CreateBuilder();
            // Port 0 makes the OS pick a free port, so the real address is read back after
            // StartAsync.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using WebApplication app = builder.Build();
            app.UseWebSocketsMiddleware(null, new Dictionary<string, WebSocketEntry>
            {
                ["/"] = new WebSocketEntry
                {
                    PathHandler = (context, request) => server.AddClient(context, request, null, false, messageHandler: (connection, message) =>
                    {
                        // Using dynamic lets the handler index the deserialized data by key
                        // without naming its concrete type.
                        dynamic data = message.Data;
                        connection.QueueMessage(new Message { Name = "echo", Data = data["text"]?.ToString() });
                        return Task.CompletedTask;
                    })
                }
            });
            await app.StartAsync();
            // Only filled once the server has started; the first bound address is used.
            string url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

            using CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using ClientWebSocket client = new ClientWebSocket();
            // Swapping the scheme turns the HTTP address into a websocket address.
            await client.ConnectAsync(new Uri(url.Replace("http://", "ws://") + "/"), cancel.Token);

            Message hello = await ReceiveAsync(client, cancel.Token);
            Assert.Equal("{\"compression\":\"" + DefaultSerializer.Instance.Description + "\"}", hello.Data);

            WebSocketRawMessage raw = new WebSocketRawMessage(new Message { Name = "say", Id = "7", Data = new { text = "hello" } }, DefaultSerializer.Instance);
            await client.SendAsync(raw.Data, raw.MessageType, true, cancel.Token);

            Message echo = await ReceiveAsync(client, cancel.Token);
            Assert.Equal("echo", echo.Name);
            Assert.Equal("hello", echo.Data);
            // The ack is expected after the echo, since the handler queues the echo before it
            // returns.
            Message ack = await ReceiveAsync(client, cancel.Token);
            Assert.Equal("ack", ack.Name);
            Assert.Equal("7", ack.Id);

            // Sends a close frame without waiting for the server's close before stopping the app.
            await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancel.Token);
            await app.StopAsync(cancel.Token);
        }
    }
}
