/*
 * Runs the service with its delegate against a local WebSocket endpoint hosted in the test
 * process, then drives it through its log file and through pushed messages. The endpoint records
 * the Authorization header of the connecting client and queues every message the service sends.
 * The asserts poll that queue with IPBanServiceTests.WaitFor, and that class's MakeConfig and
 * FailedLine build the config and the log lines. Order matters: heartbeat and subscribe arrive on
 * connect, then the failed lines produce events, and only then are the blacklist and config pushed
 * back over the same connection. The finally block stops the service before the host and deletes
 * the temp folder last.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProServiceShared;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Security.Tests
{
    [Collection("App")]
    public class IPBanProServiceDelegateTests
    {
        /// <summary>
        /// IPBanProService with its delegate, linked to a WebSocketServer on loopback: the heartbeat and the ban's
        /// event arrive with the fields the web admin reads, and a pushed blacklist and config are applied.
        /// </summary>
        [Fact]
        public async Task DelegateReportsAndAppliesPushes()
        {
            string folder = Directory.CreateTempSubdirectory("ipbanprodelegate").FullName;
            using WebSocketServer server = new WebSocketServer();
            // The server's message handler writes to this queue while the test thread polls it, so
            // it must be a concurrent queue.
            ConcurrentQueue<Message> received = new ConcurrentQueue<Message>();
            // Set by the path handler when the service connects. It is read only after the
            // heartbeat has arrived, which shows the connection was made.
            string authorization = null;
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            // Port 0 lets the system pick a free loopback port; the bound address is read back
            // after StartAsync.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using WebApplication app = builder.Build();
            app.UseWebSocketsMiddleware(null, new Dictionary<string, WebSocketEntry>
            {
                ["/"] = new WebSocketEntry
                {
                    PathHandler = (context, request) =>
                    {
                        // Kept so the test can compare it with the Authorization value the service
                        // was given.
                        authorization = context.Request.Headers.Authorization;
                        return server.AddClient(context, request, null, false, messageHandler: (connection, message) =>
                        {
                            received.Enqueue(message);
                            return Task.CompletedTask;
                        });
                    }
                }
            });
            await app.StartAsync();
            string url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

            string log = Path.Combine(folder, "auth.log");
            string configPath = Path.Combine(folder, "DigitalRuby.IPBan.dll.config");
            // With a threshold of 2, the two failed lines appended below are enough for one ban.
            File.WriteAllText(configPath, IPBanServiceTests.MakeConfig(log, ("FailedLoginAttemptsBeforeBan", "2"), ("IPBanPro_UrlWebSocket", url.Replace("http://", "ws://"))));
            IPBanProService service = new IPBanProService { ConfigFilePath = configPath, Authorization = "Basic dGVzdDp0ZXN0".ToSecureString() };
            try
            {
                await service.StartAsync(CancellationToken.None);
                Assert.True(await IPBanServiceTests.WaitFor(() => received.Any(m => m.Name == "push_heartbeat")));
                JObject heartbeat = (JObject)received.First(m => m.Name == "push_heartbeat").Data;
                Assert.Equal(service.MachineGuid, heartbeat["MachineGuid"].ToString());
                Assert.Equal("Start", heartbeat["UrlType"].ToString());
                Assert.Equal("Basic dGVzdDp0ZXN0", authorization);
                Assert.Contains(received, m => m.Name == "subscribe");

                // Two lines for the same address at a threshold of 2 should give two FailedLogin
                // events and then one Blocked event.
                File.AppendAllText(log, IPBanServiceTests.FailedLine("192.0.2.40", DateTime.UtcNow) + IPBanServiceTests.FailedLine("192.0.2.40", DateTime.UtcNow));
                // Returns null for every other message name, so isBan and the FailedLogin count
                // below skip heartbeats and subscribe messages.
                Func<Message, IPAddressEventType?> eventType = m => m.Name == "push_ipaddress_event" ? Enum.Parse<IPAddressEventType>(((JObject)m.Data)["Type"].ToString()) : null;
                Func<Message, bool> isBan = m => eventType(m) == IPAddressEventType.Blocked;
                Assert.True(await IPBanServiceTests.WaitFor(() => received.Any(isBan)));
                // Read as dynamic so the JToken values can be cast straight to bool and DateTime?
                // in the asserts.
                dynamic data = received.First(isBan).Data;
                Assert.Equal(IPAddressEventType.Blocked, Enum.Parse<IPAddressEventType>(data["Type"].ToString()));
                Assert.Equal("192.0.2.40", (string)data["IPAddress"].ToString());
                Assert.Equal(service.MachineGuid, (string)data["MachineGuid"]?.ToString());
                Assert.Equal("SSH", (string)data["Source"]?.ToString());
                Assert.Equal("root", (string)data["UserName"]?.ToString());
                Assert.False((bool)data["UserNameMatch"]);
                Assert.NotNull((DateTime?)data["Timestamp"]);
                Assert.Equal(2, received.Count(m => eventType(m) == IPAddressEventType.FailedLogin));

                // Queued for every connected client, here only the service. The wait then ends
                // only once the service's firewall blocks the listed address.
                server.QueueMessageForClients(2000, new Message { Name = "push_local_blacklist", Data = new[] { "198.51.100.7" }.Select(i => new ValueHolder<string>(i)) });
                Assert.True(await IPBanServiceTests.WaitFor(() => service.Firewall.IsIPAddressBlocked("198.51.100.7", out _)));

                // The current file with only the threshold changed to 7. Both the applied config
                // and the file the service rewrites are compared with it.
                string configXml = IPBanConfig.ChangeConfigAppSetting(File.ReadAllText(configPath), "FailedLoginAttemptsBeforeBan", "7");
                server.QueueMessageForClients(2000, new Message { Name = "push_config", Data = new { configXml } });
                Assert.True(await IPBanServiceTests.WaitFor(() => service.Config.FailedLoginAttemptsBeforeBan == 7));
                Assert.Equal(configXml, File.ReadAllText(configPath));
            }
            finally
            {
                service.Stop();
                await app.StopAsync();
                Directory.Delete(folder, true);
            }
        }
    }
}
