/*
 * Runs DistributedService members against each other over real loopback websockets inside the test
 * process. Each member gets an ASP.NET Core host that accepts incoming sockets and passes them to
 * the member's AddClient, while LinkFactory dials the outgoing ones. Both sides wrap a socket in
 * Link, which pumps sends and receives on background tasks. Every Link goes into one shared bag so
 * the test can dispose them all. MemoryQueue keeps queued messages in dictionaries the test can
 * inspect, FlakyLookup makes the first external address lookup fail, and WaitUntil polls a
 * condition for about ten seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Xunit;

namespace Security.Tests
{
    public class DistributedServiceTests
    {
        /// <summary>
        /// The caller's link between members: the project's websocket framing, one socket per link
        /// </summary>
        private sealed class Link : IDistributedServiceClient
        {
            private readonly WebSocketServerConnection connection;
            private readonly CancellationTokenSource cancel = new();

            public Link(WebSocket socket, ISerializer serializer, Uri uri, IPEndPoint remoteEndPoint)
            {
                connection = new WebSocketServerConnection(new DefaultServerClientWebSocket(socket), serializer, new TaskCompletionSource<object>(),
                    uri, remoteEndPoint, null, null, 1024, 1 << 20);
            }

            public Uri Uri => connection.Uri;
            public IPEndPoint RemoteEndPoint => connection.RemoteEndPoint;
            public Task Closed => connection.Completion.Task;

            public bool QueueMessage(Message message, int groupId = 0) => connection.QueueMessage(message, groupId);

            /// <summary>
            /// Starts two loops and returns at once. One calls SendAsync until it throws, for
            /// example after Dispose cancels the token. The other receives messages and passes each
            /// non-null one to the handler, with this Link as the queue. Exceptions end both loops
            /// quietly because nothing awaits these tasks.
            /// </summary>
            public Task Accept(Func<IQueueMessage, Message, Task> messageHandler)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            await connection.SendAsync(cancel.Token);
                        }
                    }
                    catch
                    {
                    }
                });
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!cancel.IsCancellationRequested)
                        {
                            Message message = await connection.ReceiveAsync(cancel.Token);
                            if (message != null)
                            {
                                await messageHandler(this, message);
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Completing Completion here lets Closed finish when the peer goes away, which
                    // releases the host request waiting on it.
                    connection.Completion.TrySetResult(null);
                });
                return Task.CompletedTask;
            }

            public void Reject() => Dispose();

            /// <summary>
            /// Cancels first so both loops stop, then disposes the connection. TrySetResult is used
            /// because the receive loop may already have completed Completion, and calling it here
            /// makes Closed finish even if that loop is still blocked.
            /// </summary>
            public void Dispose()
            {
                cancel.Cancel();
                connection.Dispose();
                connection.Completion.TrySetResult(null);
            }
        }

        private sealed class LinkFactory : IDistributedServiceClientConnectionFactory
        {
            public ConcurrentBag<Link> Links { get; } = new();

            public async Task<IDistributedServiceClient> CreateClient(Uri sourceUri, Uri destUri, IPEndPoint destEndPoint, ISerializer serializer,
                Func<IQueueMessage, Message, Task> messageHandler, TimeSpan reconnectInterval)
            {
                ClientWebSocket socket = new();
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
                await socket.ConnectAsync(new Uri(destUri, "?from=" + Uri.EscapeDataString(sourceUri.ToString())), timeout.Token);
                Link link = new(socket, serializer, destUri, destEndPoint);
                Links.Add(link);
                await link.Accept(messageHandler);
                return link;
            }
        }

        private sealed class MemoryQueue : IMessageQueue
        {
            /// <summary>
            /// Messages are keyed by their key, so appending an existing key replaces the earlier
            /// message; only key, message and destination are kept.
            /// </summary>
            private readonly ConcurrentDictionary<string, DurableMessage> messages = new();
            private readonly ConcurrentDictionary<string, Dictionary<string, object>> metadata = new();

            public void AppendMessage(string key, object message, string destination, DateTime timestamp = default, DateTime expires = default) =>
                messages[key] = new DurableMessage { Key = key, Message = message, Destination = destination };
            public bool RemoveMessage(string id) => messages.TryRemove(id, out _);
            /// <summary>
            /// A null destination returns every message, and the array copy is not changed by later
            /// removals.
            /// </summary>
            public IReadOnlyCollection<DurableMessage> GetMessages(string destination = null, DateTime timestamp = default) =>
                messages.Values.Where(m => destination is null || m.Destination == destination).ToArray();
            /// <summary>
            /// Counts only the removals that succeed.
            /// </summary>
            public int DeleteDestination(string destination) =>
                messages.Values.Where(m => m.Destination == destination).Count(m => messages.TryRemove(m.Key, out _));
            public IEnumerable<KeyValuePair<string, int>> GetDestinations() =>
                messages.Values.GroupBy(m => m.Destination).Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).ToArray();
            public int GetCount() => messages.Count;
            public void SetDestinationMetadata(string destination, Dictionary<string, object> metadata) => this.metadata[destination] = metadata;
            public Dictionary<string, object> GetDestinationMetadata(string destination) => metadata.GetValueOrDefault(destination);
            public IEnumerable<KeyValuePair<string, Dictionary<string, object>>> GetDestinationMetadatas() => metadata.ToArray();
        }

        private sealed class ActionData : IQueueActionDataSource
        {
            public object GetData() => "now";
        }

        /// <summary>
        /// The program's services as a member sees them: an external address lookup that fails once, then finds loopback
        /// </summary>
        private sealed class FlakyLookup : IServiceProviderSingleton, ILocalMachineExternalIPAddressLookup, IHttpRequestMaker
        {
            /// <summary>
            /// Counts lookups: the first call (calls == 1) throws HttpRequestException, and every
            /// later call returns 127.0.0.1.
            /// </summary>
            private int calls;

            public IServiceProvider ServiceProvider => this;
            /// <summary>
            /// Answers for any service type this object implements, so the one object serves as
            /// provider, lookup and request maker; any other type gets null.
            /// </summary>
            public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
            public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task<System.Net.IPAddress> LookupExternalIPAddressAsync(IHttpRequestMaker requestMaker) =>
                ++calls == 1 ? throw new System.Net.Http.HttpRequestException("lookup down") : Task.FromResult(System.Net.IPAddress.Loopback);
            public Task<byte[]> MakeRequestAsync(Uri uri) => throw new NotSupportedException();
        }

        private sealed class Worker : BackgroundWorkerService
        {
            public TaskCompletionSource Stopped { get; } = new();

            public Worker() : base(null) { }

            protected override Task OnStop()
            {
                Stopped.TrySetResult();
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Starts a host on a free loopback port (port 0) before its member exists. The member is
        /// read through the delegate on every request, so the test can assign it later, and the
        /// host answers 503 until then. A missing or relative from value leaves the Link's Uri
        /// null. While AddClient has accepted the link, the request stays open until the link
        /// closes, because the accepted websocket lasts only as long as the request.
        /// </summary>
        private static async Task<WebApplication> StartMemberHostAsync(Func<DistributedService> service, LinkFactory links)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.UseWebSockets();
            app.Run(async context =>
            {
                if (service() is null)
                {
                    // member down
                    context.Response.StatusCode = 503;
                    return;
                }
                Uri.TryCreate(context.Request.Query["from"].ToString(), UriKind.Absolute, out Uri from);
                Link link = new(await context.WebSockets.AcceptWebSocketAsync(), DefaultSerializer.Instance, from,
                    new IPEndPoint(context.Connection.RemoteIpAddress, context.Connection.RemotePort));
                links.Links.Add(link);
                if (service().AddClient(link))
                {
                    await link.Closed;
                }
            });
            await app.StartAsync();
            return app;
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            // Checks up to 200 times, 50 ms apart (about ten seconds), then asserts, so a
            // condition that never holds fails the test.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// A member whose settings fail to apply, here because its external address can't be looked up yet, applies
        /// them on the retry and so finds itself primary by its address.
        /// </summary>
        [Fact]
        public async Task FailedSettingsAreAppliedOnRetry()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"DistributedClients\":[{\"Uri\":\"ws://127.0.0.1:9/\",\"IPAddress\":\"127.0.0.1\"}]}");
            using DistributedService service = new(new FlakyLookup(), new ConfigurationBuilder().AddJsonFile(file).Build(), DefaultSerializer.Instance,
                new LinkFactory(), new MemoryQueue(), new Uri("ws://127.0.0.1:8/"), file);
            service.NotifyConfigChanged();
            // The first apply hits the lookup that throws, so at this point the service is not
            // primary; the retry's lookup returns loopback.
            Assert.False(service.IsPrimary);
            await WaitUntil(() => service.IsPrimary);
            File.Delete(file);
        }

        /// <summary>
        /// A worker run in the background is stopped when its token is cancelled while it waits between updates.
        /// </summary>
        [Fact]
        public async Task BackgroundWorkerStopsOnCancel()
        {
            using CancellationTokenSource cancel = new();
            Worker worker = new();
            worker.RunInBackground(cancel.Token);
            // Waiting for Active makes the cancel arrive while the worker runs, not before it
            // starts.
            await WaitUntil(() => worker.Active);
            cancel.Cancel();
            // The ten-second limit turns a worker that never stops into a TimeoutException rather
            // than a hung test.
            await worker.Stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Two members on loopback websockets: the first listed is primary, started while the other is down, and pushes its
        /// settings file to the other once it is up; an action the other performs reaches the primary's handler, whose ack
        /// takes the message out of the durable queue, though another handler of that action was unregistered; once listed
        /// first in its settings, the other member is the primary.
        /// </summary>
        [Fact]
        public async Task PrimaryPushesConfigAndAckedAction()
        {
            string dir = Directory.CreateTempSubdirectory("distributed").FullName;
            LinkFactory links = new();
            MemoryQueue queueB = new();
            // Both members start null, and the hosts read them through closures, so both hosts
            // listen before either member exists.
            DistributedService a = null, b = null;
            WebApplication hostA = await StartMemberHostAsync(() => a, links);
            WebApplication hostB = await StartMemberHostAsync(() => b, links);
            try
            {
                Uri Address(WebApplication host) => new(host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()
                    .Addresses.First().Replace("http://", "ws://") + "/");
                Uri uriA = Address(hostA), uriB = Address(hostB);
                // Lists the primary first, which is a by default; with primary uriB the order
                // flips to b then a. The Member value differs per member, so the two files' texts
                // can be told apart.
                string Settings(string member, Uri primary = null) => "{\"DistributedClients\":[{\"Uri\":\"" + (primary ?? uriA) + "\",\"IPAddress\":\"127.0.0.1\"},{\"Uri\":\"" +
                    (primary == uriB ? uriA : uriB) + "\",\"IPAddress\":\"127.0.0.1\"}],\"Member\":\"" + member + "\"}";
                string fileA = Path.Combine(dir, "a.json"), fileB = Path.Combine(dir, "b.json");
                File.WriteAllText(fileA, Settings("a"));
                File.WriteAllText(fileB, Settings("b"));
                // a is built while b is still null, so b's host answers 503 and a starts as
                // primary with the other member down.
                a = new DistributedService(null, new ConfigurationBuilder().AddJsonFile(fileA).Build(), DefaultSerializer.Instance, links, new MemoryQueue(), uriA, fileA);
                a.NotifyConfigChanged();
                Assert.True(a.IsPrimary);
                b = new DistributedService(null, new ConfigurationBuilder().AddJsonFile(fileB).Build(), DefaultSerializer.Instance, links, queueB, uriB, fileB);
                b.NotifyConfigChanged();
                Assert.False(b.IsPrimary);
                // fileB turning into a's exact settings text shows that a pushed its file once b
                // could be reached.
                await WaitUntil(() => File.ReadAllText(fileB) == Settings("a"));

                string received = null;
                // Continuations run asynchronously, so the awaiting test does not run inline
                // inside b's AckReceived event.
                TaskCompletionSource<Message> acked = new(TaskCreationOptions.RunContinuationsAsynchronously);
                b.AckReceived += (connection, message) => acked.TrySetResult(message);
                // A second handler for the same action is registered and then removed, which must
                // leave the other handler working; the removal reports true.
                Action<IQueueMessageAck, string> other = (ack, data) => { };
                a.RegisterActionHandler("restart", other);
                a.RegisterActionHandler<string>("restart", (ack, data) =>
                {
                    received = data;
                    ack.QueueAck("done");
                });
                Assert.True(a.UnregisterActionHandler("restart", other));
                await b.StartAsync();
                await b.PerformAction("restart", () => Task.FromResult<IQueueActionDataSource>(new ActionData()), runOnSelf: false);
                // Checked before awaiting the ack: exactly one message is queued in b, addressed
                // to a's Uri.
                Assert.Equal(uriA.ToString(), Assert.Single(queueB.GetMessages()).Destination);
                Message ackMessage = await acked.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Assert.Equal("done", ackMessage.Data);
                Assert.Equal("now", received);
                Assert.Equal(0, queueB.GetCount());

                // the other member listed first makes it the primary, and it links to no primary
                Assert.Equal(uriA, b.PrimaryClient.Uri);
                // Listing b first makes it primary. Reload is needed because AddJsonFile was used
                // without reload on change, so the edited file is not seen until then.
                File.WriteAllText(fileB, Settings("b", uriB));
                b.Configuration.Reload();
                b.NotifyConfigChanged();
                Assert.True(b.IsPrimary);
                Assert.Null(b.PrimaryClient);
                await b.StopAsync();
            }
            finally
            {
                // Runs whether or not the test passed: members first, then every link either side
                // opened, then the hosts and the settings directory.
                a?.Dispose();
                b?.Dispose();
                foreach (Link link in links.Links)
                {
                    link.Dispose();
                }
                await hostA.DisposeAsync();
                await hostB.DisposeAsync();
                Directory.Delete(dir, true);
            }
        }
    }
}
