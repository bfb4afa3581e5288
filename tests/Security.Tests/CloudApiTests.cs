/*
 * Runs the cloud API script as a child process on its own copy of a JSON data file, starts the
 * program with CloudApiUrl pointing at it, and drives the program through the settings REST
 * endpoints and the web admin websocket. CloudApiAppFixture owns the order: the script starts
 * first so its address can be handed to the program, and on teardown the program goes before the
 * script. Tests change the keys and country list by posting the whole settings model back. They
 * then wait on the range count, or on an ack message, to know the program has caught up. One test
 * instead wires the two list notifiers into an in-process host, to watch the deltas sent after the
 * data file changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProWebAdmin;
using DigitalRuby.IPBanShared;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The stand-in of the cloud data API (stubs/cloudapi.py) on a free loopback port, with a copy of its data file
    /// </summary>
    public sealed class CloudApiStandIn : IDisposable
    {
        /// <summary>
        /// Both keys go to the script on its command line, and the tests send the same pair through
        /// settings; a different private key, as in the wrong-key test, leaves the cloud features
        /// off.
        /// </summary>
        public const string PublicKey = "test-public-key";
        public const string PrivateKey = "test-private-key";

        private readonly Process process;
        /// <summary>
        /// A new GUID in the name gives each instance its own data file in the temp folder, so
        /// Report edits never touch the shipped file or another instance's copy.
        /// </summary>
        private readonly string dataPath = Path.Combine(Path.GetTempPath(), "cloudapi-" + Guid.NewGuid().ToString("N") + ".json");

        public string Url { get; }

        public CloudApiStandIn()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the build output folder, one parent at a time, until a folder holding
            // stubs/cloudapi-data.json is found.
            while (!File.Exists(Path.Combine(dir, "stubs", "cloudapi-data.json")))
            {
                // BaseDirectory ends with a separator; trimming it first makes GetDirectoryName
                // return the parent instead of the same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            File.Copy(Path.Combine(dir, "stubs", "cloudapi-data.json"), dataPath);
            // Port 0 lets the script take a free port; the address it ends up on comes back in url
            // and becomes Url.
            process = TestApp.StartStandIn("cloudapi.py", out string url, "--port", "0", "--data", dataPath, "--public-key", PublicKey, "--private-key", PrivateKey);
            Url = url;
        }

        /// <summary>
        /// Report an address twice more, so it joins both lists
        /// </summary>
        public void Report(string ip)
        {
            // Reads and rewrites the whole file that the running script was given through --data,
            // adding two reports of the same address at once.
            JObject data = JObject.Parse(File.ReadAllText(dataPath));
            ((JArray)data["reports"]).Add(new JObject { ["ip"] = ip, ["time"] = "2030-01-01T00:00:00Z" });
            ((JArray)data["reports"]).Add(new JObject { ["ip"] = ip, ["time"] = "2030-01-01T00:01:00Z" });
            File.WriteAllText(dataPath, data.ToString());
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and WaitForExit makes sure it has ended
            // before the data file is deleted.
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
            File.Delete(dataPath);
        }
    }

    /// <summary>
    /// The stand-in, then the program pointed at it (CloudApiUrl) as its own process
    /// </summary>
    public sealed class CloudApiAppFixture : IAsyncLifetime
    {
        /// <summary>
        /// Property initializers run in declaration order, so the script is running before the
        /// AppFixture exists and before InitializeAsync reads its Url.
        /// </summary>
        public CloudApiStandIn StandIn { get; } = new CloudApiStandIn();

        public AppFixture App { get; } = new AppFixture();

        public async Task InitializeAsync()
        {
            // The program gets the script's address as its CloudApiUrl setting.
            await App.InitializeAsync("CloudApiUrl", StandIn.Url);
        }

        public async Task DisposeAsync()
        {
            // The program is disposed before the script it was pointed at.
            await App.DisposeAsync();
            StandIn.Dispose();
        }
    }

    /// <summary>
    /// A web admin page (or a blocking service) on a websocket, signed in with the Basic header
    /// </summary>
    public sealed class CloudApiPage : IDisposable
    {
        private readonly ClientWebSocket socket = new();
        /// <summary>
        /// One 60 second token covers the connect and every send and receive of the page, so a wait
        /// for a message that never comes ends in an OperationCanceledException instead of hanging.
        /// </summary>
        private readonly CancellationTokenSource cancel = new(TimeSpan.FromSeconds(60));

        public static async Task<CloudApiPage> OpenAsync(string url)
        {
            CloudApiPage page = new();
            // The Basic header is set before ConnectAsync because it has to travel on the upgrade
            // request.
            page.socket.Options.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(TestApp.UserName + ":" + TestApp.Password)));
            await page.socket.ConnectAsync(new Uri(url.Replace("http://", "ws://") + "/"), page.cancel.Token);
            return page;
        }

        /// <summary>
        /// Matches on the start of the JSON text, so it depends on Name being the first property
        /// written; the closing quote in the prefix keeps a name that merely begins with the same
        /// letters from matching.
        /// </summary>
        public static bool Is(string message, string name) => message.StartsWith("{\"Name\":\"" + name + "\"");

        public Task SendAsync(string name, string id, object data)
        {
            // The message is encoded with the same DefaultSerializer that ReceiveAsync uses to
            // decode replies.
            WebSocketRawMessage raw = new(new Message { Name = name, Id = id, Data = data }, DefaultSerializer.Instance);
            return socket.SendAsync(raw.Data, raw.MessageType, true, cancel.Token).AsTask();
        }

        /// <summary>
        /// Receive messages, as JSON, up to the first of a name that holds a text
        /// </summary>
        public async Task<List<string>> ReceiveAsync(string name, string text)
        {
            // Every message read is kept, not only the matching one, because callers look for
            // pushes that arrived before it.
            List<string> messages = new();
            do
            {
                using MemoryStream ms = new();
                byte[] buffer = new byte[4096];
                WebSocketReceiveResult result;
                // A message can span several frames; chunks of up to 4096 bytes are appended until
                // EndOfMessage.
                do
                {
                    result = await socket.ReceiveAsync(buffer, cancel.Token);
                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                // Each message is decoded with DefaultSerializer and written back as Newtonsoft
                // JSON, so all checks work on plain strings such as {"Name":"ack",...}.
                messages.Add(JsonConvert.SerializeObject(DefaultSerializer.Instance.Deserialize(ms.ToArray(), Message.Type)));
            }
            while (!Is(messages[^1], name) || !messages[^1].Contains(text));
            return messages;
        }

        /// <summary>
        /// Send a message with an id and receive up to its ack, which comes after the handlers ran
        /// </summary>
        public async Task<List<string>> SendAndAckAsync(string name, object data)
        {
            // A fresh 32-digit hex id tells the ack of this send apart from acks of earlier sends
            // on the same socket.
            string id = Guid.NewGuid().ToString("N");
            await SendAsync(name, id, data);
            return await ReceiveAsync("ack", id);
        }

        public void Dispose()
        {
            socket.Dispose();
            cancel.Dispose();
        }
    }

    /// <summary>
    /// Settings as the settings page posts them
    /// </summary>
    public static class CloudApiSettings
    {
        /// <summary>
        /// The settings page model: the settings sit under "settings", and counters such as
        /// countryBlockRangeEntryCount sit at the top level.
        /// </summary>
        public static async Task<JsonNode> GetAsync(HttpClient api) => JsonNode.Parse(await api.GetStringAsync("/api/Settings"));

        public static async Task SetAsync(HttpClient api, string publicKey, string privateKey, string countryBlacklist)
        {
            // Starts from the current model, so every other setting is posted back unchanged.
            JsonNode model = await GetAsync(api);
            model["settings"]["publicAPIKey"] = publicKey;
            model["settings"]["privateAPIKey"] = privateKey;
            model["settings"]["countryBlacklist"] = countryBlacklist;
            StringContent content = new(model.ToJsonString());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            HttpResponseMessage response = await api.PostAsync("/api/Settings", content);
            // A stored post answers with a redirect; reading the public key back confirms the
            // save.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal(publicKey, (await GetAsync(api))["settings"]["publicAPIKey"].GetValue<string>());
        }

        public static async Task WaitCountryRangesAsync(HttpClient api, int count)
        {
            // Polls through TestApp.WaitAsync until the count equals the target; with the shared
            // data France gives 2, and an empty list gives 0.
            await TestApp.WaitAsync(async () => (await GetAsync(api))["countryBlockRangeEntryCount"].GetValue<int>() == count);
        }
    }

    /// <summary>
    /// xUnit runs the classes of one collection one after another, so the programs and settings of
    /// App classes never overlap.
    /// </summary>
    [Collection("App")]
    public class CloudApiTests : IClassFixture<CloudApiAppFixture>, IDisposable
    {
        private readonly CloudApiAppFixture fixture;
        private readonly HttpClient api;

        public CloudApiTests(CloudApiAppFixture fixture)
        {
            this.fixture = fixture;
            // Each test gets its own client signed in with the test password, while the program is
            // shared by all tests of the class through the fixture.
            api = TestApp.Client(fixture.App.Url, TestApp.Password);
        }

        /// <summary>
        /// xUnit calls this synchronous Dispose after each test, so the async settings calls are
        /// waited on with GetResult.
        /// </summary>
        public void Dispose()
        {
            // blank list with the keys still set, so the country rules go, then blank keys
            CloudApiSettings.SetAsync(api, CloudApiStandIn.PublicKey, CloudApiStandIn.PrivateKey, string.Empty).GetAwaiter().GetResult();
            CloudApiSettings.WaitCountryRangesAsync(api, 0).GetAwaiter().GetResult();
            CloudApiSettings.SetAsync(api, string.Empty, string.Empty, string.Empty).GetAwaiter().GetResult();
            api.Dispose();
        }

        [Fact]
        public async Task CountryBlockListBlocksRangesAndBroadcastsBlockedAddresses()
        {
            using CloudApiPage page = await CloudApiPage.OpenAsync(fixture.App.Url);
            // The country is given as the picker writes it, with the code in parentheses.
            await CloudApiSettings.SetAsync(api, CloudApiStandIn.PublicKey, CloudApiStandIn.PrivateKey, "France (FR)");
            await CloudApiSettings.WaitCountryRangesAsync(api, 2);
            List<string> messages = await page.SendAndAckAsync("push_ipaddress_event", new IPAddressEvent { IPAddress = "192.0.2.9", Type = IPAddressEventType.Blocked });
            Assert.Contains(messages, m => m.Contains("ip: 192.0.2.9, rule: CB_FR"));

            // France leaves the list: its rule goes, and its addresses are no country block any more
            await CloudApiSettings.SetAsync(api, CloudApiStandIn.PublicKey, CloudApiStandIn.PrivateKey, string.Empty);
            await CloudApiSettings.WaitCountryRangesAsync(api, 0);
            messages = await page.SendAndAckAsync("push_ipaddress_event", new IPAddressEvent { IPAddress = "192.0.2.10", Type = IPAddressEventType.Blocked });
            Assert.DoesNotContain(messages, m => m.Contains("rule: CB_"));
        }

        [Fact]
        public async Task NaughtyAndRecentListsGoToSubscribers()
        {
            using CloudApiPage page = await CloudApiPage.OpenAsync(fixture.App.Url);
            // Valid keys with no country list are enough for subscribe to return both lists.
            await CloudApiSettings.SetAsync(api, CloudApiStandIn.PublicKey, CloudApiStandIn.PrivateKey, string.Empty);
            // The ack comes after the subscribe handlers, so both list pushes are already among
            // the returned messages.
            List<string> messages = await page.SendAndAckAsync("subscribe", "{}");
            string naughty = messages.First(m => CloudApiPage.Is(m, "push_naughty_blacklist"));
            Assert.Contains("198.51.100.7", naughty);
            Assert.DoesNotContain("192.0.2.70", naughty);
            Assert.Contains("192.0.2.70", messages.First(m => CloudApiPage.Is(m, "push_recent_blacklist")));
        }

        [Fact]
        public async Task ApiAnswersCountryRangesAddressesAndCountryNames()
        {
            await CloudApiSettings.SetAsync(api, CloudApiStandIn.PublicKey, CloudApiStandIn.PrivateKey, string.Empty);
            JsonElement ranges = JsonDocument.Parse(await api.GetStringAsync("/api/IPCountryRanges/FR")).RootElement;
            // The first French range comes from the script's data file.
            Assert.Equal("192.0.2.0/26", ranges.GetProperty("countryRanges").GetProperty("ranges")[0].GetString());

            // Two addresses go comma-separated in one path; the answers are read back by position
            // in the order asked.
            JsonElement addresses = JsonDocument.Parse(await api.GetStringAsync("/api/ResolveIPAddresses/192.0.2.5,198.51.100.7")).RootElement.GetProperty("ipAddresses");
            Assert.Equal("Paris", addresses[0].GetProperty("geography").GetProperty("city").GetString());
            Assert.Equal("US", addresses[1].GetProperty("geography").GetProperty("country").GetString());

            // the country picker takes the names from the API in the background after the start, without keys: ask until they are there
            HttpResponseMessage names = null;
            // The lambda assigns names, so the last, successful response can be read after the
            // wait.
            await TestApp.WaitAsync(async () => (names = await api.GetAsync("/api/CountryNamesList?languageCode=de&query=frank")).IsSuccessStatusCode);
            Assert.Contains("\"FR\"", await names.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The notifiers as the program joins them (one service provider, one websocket server), in this process: a list
        /// fetched again after a change sends only the change.
        /// </summary>
        [Fact]
        public async Task ChangedListsSendTheirDeltas()
        {
            // The static base address of IPBanProAPI is set to the script, so the notifiers fetch
            // from it.
            IPBanProAPI.BaseUrl = fixture.StandIn.Url;
            ServiceProviderSingleton provider = new();
            ServiceCollection services = new();
            services.AddMemoryCache();
            services.AddSingleton<WebSocketServer>();
            services.AddSingleton<IServiceProviderSingleton>(provider);
            services.AddSingleton<NaughtyListNotifier>();
            services.AddSingleton<RecentBannedListNotifier>();
            // The provider is built from a collection that already holds this
            // ServiceProviderSingleton, then assigned to it through reflection, so services that
            // resolve through IServiceProviderSingleton get these same singletons.
            typeof(ServiceProviderSingleton).GetProperty(nameof(provider.ServiceProvider)).SetValue(provider, services.BuildServiceProvider());
            // This WebSocketServer is the singleton the notifiers resolve, so clients added to it
            // receive their pushes.
            WebSocketServer server = provider.GetRequiredService<WebSocketServer>();

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            // Port 0 binds a free loopback port; host.Urls gives the real address once StartAsync
            // has run.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using WebApplication host = builder.Build();
            // Every websocket request at "/" is handed to the shared server as a new client.
            host.UseWebSocketsMiddleware(null, new Dictionary<string, WebSocketEntry> { ["/"] = new WebSocketEntry { PathHandler = (context, request) => server.AddClient(context, request, null, false) } });
            await host.StartAsync();
            using CloudApiPage page = await CloudApiPage.OpenAsync(host.Urls.First());

            // The script's keys with list counts of 100; the settings reach each notifier through
            // ISettingsChangedListener.
            Settings settings = new() { PublicAPIKey = CloudApiStandIn.PublicKey, PrivateAPIKey = CloudApiStandIn.PrivateKey, NaughtyListCount = 100, RecentListCount = 100 };
            BackgroundWorkerService[] notifiers = { provider.GetRequiredService<NaughtyListNotifier>(), provider.GetRequiredService<RecentBannedListNotifier>() };
            foreach (BackgroundWorkerService notifier in notifiers)
            {
                // With manual updates a notifier runs only when Update is called, so the test
                // decides when lists are fetched; start, settings, then one Update take the first
                // full lists.
                notifier.RequireManualUpdate = true;
                await notifier.StartAsync();
                ((ISettingsChangedListener)notifier).SettingsChanged(settings);
                await notifier.Update();
            }

            // The address enters the data file only after the first fetch, so the next fetch is
            // the first to see it.
            fixture.StandIn.Report("203.0.113.77");
            IMemoryCache cache = provider.GetRequiredService<IMemoryCache>();
            // Both notifiers share this memory cache through the provider; these two entries are
            // removed before the second round of Update.
            cache.Remove("SendNaughtyList");
            cache.Remove("SendRecentBannedList");
            foreach (BackgroundWorkerService notifier in notifiers)
            {
                await notifier.Update();
                await notifier.StopAsync();
            }
            // Reads until the naughty delta naming the new address; it must list only that address
            // as added and nothing as removed.
            List<string> received = await page.ReceiveAsync("push_naughty_blacklist_delta", "203.0.113.77");
            Assert.EndsWith("\"Data\":{\"bansAdded\":[{\"IPAddress\":\"203.0.113.77\"}],\"bansRemoved\":[]},\"Parameters\":null}", received[^1]);
            // each delta is sent once: the recent list's, sent by the refresh its settings started, may come first
            string recent = received.LastOrDefault(m => CloudApiPage.Is(m, "push_recent_blacklist_delta") && m.Contains("203.0.113.77")) ??
                (await page.ReceiveAsync("push_recent_blacklist_delta", "203.0.113.77"))[^1];
            // The recent delta uses Add and Remove, where the naughty delta uses bansAdded and
            // bansRemoved.
            Assert.EndsWith("\"Data\":{\"Add\":[{\"IPAddress\":\"203.0.113.77\"}],\"Remove\":[]},\"Parameters\":null}", recent);
        }
    }

    /// <summary>
    /// A program whose first key pair is wrong
    /// </summary>
    [Collection("App")]
    public class CloudApiWrongKeyTests : IClassFixture<CloudApiAppFixture>
    {
        /// <summary>
        /// IClassFixture gives this class its own script and program, so the wrong pair is tried on
        /// a program no other test class has changed.
        /// </summary>
        private readonly CloudApiAppFixture fixture;

        public CloudApiWrongKeyTests(CloudApiAppFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task WrongKeyPairLeavesFeaturesOffUntilTheRightPair()
        {
            using HttpClient api = TestApp.Client(fixture.App.Url, TestApp.Password);
            using CloudApiPage page = await CloudApiPage.OpenAsync(fixture.App.Url);
            // "FR" is the bare code, unlike the "France (FR)" form of the other tests.
            await CloudApiSettings.SetAsync(api, CloudApiStandIn.PublicKey, "wrong-private-key", "FR");
            // With the wrong private key, subscribe gets neither list, the country ranges call
            // fails with 500, and no country range is blocked.
            Assert.DoesNotContain(await page.SendAndAckAsync("subscribe", "{}"), m => CloudApiPage.Is(m, "push_naughty_blacklist") || CloudApiPage.Is(m, "push_recent_blacklist"));
            Assert.Equal(HttpStatusCode.InternalServerError, (await api.GetAsync("/api/IPCountryRanges/FR")).StatusCode);
            Assert.Equal(0, (await CloudApiSettings.GetAsync(api))["countryBlockRangeEntryCount"].GetValue<int>());

            // The same settings with the right pair: the FR ranges get blocked and subscribers get
            // the recent list again, without restarting the program.
            await CloudApiSettings.SetAsync(api, CloudApiStandIn.PublicKey, CloudApiStandIn.PrivateKey, "FR");
            await CloudApiSettings.WaitCountryRangesAsync(api, 2);
            Assert.Contains(await page.SendAndAckAsync("subscribe", "{}"), m => CloudApiPage.Is(m, "push_recent_blacklist"));
        }
    }
}
