using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProServiceShared;
using DigitalRuby.IPBanShared;

using NLog;
using NLog.Config;
using NLog.Targets;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The program (web admin and blocking service) started as its own process on a free loopback port, with a creds.txt
    /// and a new database beside it, for the tests of one class; they belong to the "App" collection.
    /// </summary>
    public sealed class AppFixture : IAsyncLifetime
    {
        private Process process;

        /// <summary>
        /// The program's url
        /// </summary>
        public string Url { get; private set; }

        /// <inheritdoc />
        public async Task InitializeAsync()
        {
            string dir = AppContext.BaseDirectory;
            File.WriteAllLines(Path.Combine(dir, "creds.txt"), new[] { TestApp.UserName, TestApp.Password.ToSHA256String() });
            foreach (string file in Directory.GetFiles(dir, "IPBanProWebAdmin.sqlite*"))
            {
                File.Delete(file);
            }
            using TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // the url as the installed service gets it
            process = Start("--server.urls", Url);
            using HttpClient client = new();
            for (DateTime end = DateTime.UtcNow.AddSeconds(90); ; await Task.Delay(200))
            {
                Assert.False(process.HasExited, "The program ended");
                try
                {
                    await client.GetAsync(Url + "/api/Status");
                    return;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < end)
                {
                }
            }
        }

        /// <summary>
        /// Start the program as InitializeAsync does, with one setting of appsettings.json given in its environment
        /// </summary>
        public async Task InitializeAsync(string setting, string value)
        {
            Environment.SetEnvironmentVariable(setting, value);
            try
            {
                await InitializeAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable(setting, null);
            }
        }

        /// <summary>
        /// Start the program beside the tests with these arguments
        /// </summary>
        public static Process Start(params string[] args)
        {
            ProcessStartInfo info = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DigitalRuby.IPBanProService.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Stop the program as a service manager does; it must shut down (the blocking service and its websocket with it)
        /// well within the host's shutdown timeout
        /// </summary>
        public async Task DisposeAsync()
        {
            using (Process kill = Process.Start("kill", "-TERM " + process.Id))
            {
                await kill.WaitForExitAsync();
            }
            bool exited = process.WaitForExit(15000);
            if (!exited)
            {
                process.Kill(true);
            }
            process.Dispose();
            Assert.True(exited, "The program did not stop");
        }
    }

    /// <summary>
    /// What the tests of the running program share
    /// </summary>
    public static class TestApp
    {
        /// <summary>
        /// User name in creds.txt
        /// </summary>
        public const string UserName = "admin";

        /// <summary>
        /// Password whose SHA-256 hex is in creds.txt
        /// </summary>
        public const string Password = "test-password";

        /// <summary>
        /// Before the project's Logger is first used, the tests' own process logs to testlog.txt, so that logfile.txt
        /// beside the tests is written by the started program alone
        /// </summary>
        [ModuleInitializer]
        internal static void LogToOwnFile()
        {
            LoggingConfiguration config = new();
            config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new FileTarget("file") { FileName = Path.Combine(AppContext.BaseDirectory, "testlog.txt") });
            LogManager.Configuration = config;
        }

        /// <summary>
        /// A client like a browser that follows no redirects, optionally with the Basic header of a password
        /// </summary>
        public static HttpClient Client(string url, string basicPassword = null)
        {
            HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
            if (basicPassword != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + basicPassword)));
            }
            return client;
        }

        /// <summary>
        /// Post the login form
        /// </summary>
        public static Task<HttpResponseMessage> LoginAsync(HttpClient client, string userName, string password, string returnUrl = null, string forwardedFor = null)
        {
            HttpRequestMessage request = new(HttpMethod.Post, "/Login")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = userName, ["Password"] = password, ["ReturnUrl"] = returnUrl ?? string.Empty })
            };
            if (forwardedFor != null)
            {
                request.Headers.Add("Forwarded", "for=" + forwardedFor);
            }
            return client.SendAsync(request);
        }

        /// <summary>
        /// A client signed in on the login page
        /// </summary>
        public static async Task<HttpClient> SignInAsync(string url)
        {
            HttpClient client = Client(url);
            Assert.Equal(HttpStatusCode.Redirect, (await LoginAsync(client, UserName, Password)).StatusCode);
            return client;
        }

        /// <summary>
        /// Text as a page shows it
        /// </summary>
        public static string Html(string text) => HtmlEncoder.Default.Encode(text);

        /// <summary>
        /// Start a stand-in of stubs/ (python3 SCRIPT ARGS) and read the address it prints once it listens ("listening ADDRESS")
        /// </summary>
        public static Process StartStandIn(string script, out string address, params string[] args)
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", script)))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            ProcessStartInfo info = new("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(dir, "stubs", script));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            Process process = Process.Start(info);
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            address = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult()["listening ".Length..];
            return process;
        }

        /// <summary>
        /// Wait until the blocking service beside the program has sent its heartbeat to the web admin
        /// </summary>
        /// <returns>The blocking service's machine guid</returns>
        public static async Task<string> WaitForServiceAsync(HttpClient api)
        {
            await WaitAsync(async () => File.Exists(IPBanProServiceUtility.MachineGuidFileName) &&
                (await api.GetStringAsync("/api/Machines")).Contains(File.ReadAllText(IPBanProServiceUtility.MachineGuidFileName).Trim()));
            return File.ReadAllText(IPBanProServiceUtility.MachineGuidFileName).Trim();
        }

        /// <summary>
        /// Poll until a condition holds, for at most 90 seconds
        /// </summary>
        public static async Task WaitAsync(Func<Task<bool>> condition)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(90); !await condition(); await Task.Delay(500))
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
            }
        }
    }

    [Collection("App")]
    public class AppTests : IClassFixture<AppFixture>
    {
        private readonly string url;

        public AppTests(AppFixture app)
        {
            url = app.Url;
        }

        [Fact]
        public void WebAdminRefusesToStartWithoutUrl()
        {
            using Process process = AppFixture.Start();
            bool exited = process.WaitForExit(60000);
            if (!exited)
            {
                process.Kill(true);
            }
            Assert.True(exited && process.ExitCode != 0);
        }

        [Fact]
        public async Task SignInChecksCredsFile()
        {
            using HttpClient client = TestApp.Client(url);
            HttpResponseMessage response = await client.GetAsync("/Machines");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.StartsWith("/Login", response.Headers.Location.PathAndQuery);

            string page = await (await TestApp.LoginAsync(client, TestApp.UserName, " ")).Content.ReadAsStringAsync();
            Assert.Contains(TestApp.Html(IPBanResources.UsernameOrPasswordIsBlank), page);
            page = await (await TestApp.LoginAsync(client, TestApp.UserName, "wrong")).Content.ReadAsStringAsync();
            Assert.Contains(TestApp.Html(IPBanResources.LoginFailed), page);
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Machines")).StatusCode);

            response = await TestApp.LoginAsync(client, TestApp.UserName, TestApp.Password, "/Machines");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/Machines", response.Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Machines")).StatusCode);

            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Logout")).StatusCode);
            Assert.StartsWith("/Login", (await client.GetAsync("/")).Headers.Location.PathAndQuery);
        }

        [Fact]
        public async Task ApiTakesOnlyTheBasicHeaderOfCredsFile()
        {
            using HttpClient anonymous = TestApp.Client(url);
            using HttpClient wrong = TestApp.Client(url, "wrong");
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/Machines")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/api/Machines")).StatusCode);
            HttpResponseMessage response = await api.GetAsync("/api/Machines");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("machines").ValueKind);
        }

        [Fact]
        public async Task PagesRenderAndMachineEditSaves()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            string guid = Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/ClientStart?ip=127.0.0.2&remoteIp=127.0.0.3&fqdn=pages-test&guid=" + guid +
                "&version=1.0&osname=Linux&osversion=6")).StatusCode);
            string id = JsonDocument.Parse(await api.GetStringAsync("/api/Machines")).RootElement.GetProperty("machines").EnumerateArray()
                .First(m => m.GetProperty("machineGuid").GetString() == guid).GetProperty("id").ToString();

            using HttpClient browser = await TestApp.SignInAsync(url);
            Assert.Contains(TestApp.Html(IPBanResources.RecentFailedLogins), await browser.GetStringAsync("/"));
            Assert.Contains("pages-test", await browser.GetStringAsync("/Machines"));
            Assert.Contains(guid, await browser.GetStringAsync("/Machine/" + id));

            string configXml = "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"BanTime\" value=\"00:02:00:00\" /></appSettings></configuration>";
            HttpResponseMessage response = await browser.PostAsync("/Machine/" + id, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Machine.Id"] = id,
                ["Machine.MachineWhitelist"] = "127.0.0.9",
                ["Machine.EmailAddresses"] = "ops@example.org",
                ["Machine.ConfigXml"] = configXml,
                ["Machine.Notes"] = "edited by test"
            }));
            string applied = await response.Content.ReadAsStringAsync();
            Assert.Contains(TestApp.Html(IPBanResources.Success), applied);
            // the personal edition's menu has no Machines button
            Assert.DoesNotContain("<a href=\"/Machines\" class=\"button", applied);
            JsonElement machine = JsonDocument.Parse(await api.GetStringAsync("/api/Machine/" + id)).RootElement.GetProperty("machine");
            Assert.Equal("edited by test", machine.GetProperty("notes").GetString());
            Assert.Equal(configXml, machine.GetProperty("configXml").GetString());
            // notes alone keep the config; each machine gets its own whitelist, not the one answered for another guid
            response = await browser.PostAsync("/Machine/" + id, new FormUrlEncodedContent(new Dictionary<string, string> { ["Machine.Id"] = id, ["Machine.Notes"] = "notes only" }));
            Assert.Contains(TestApp.Html(IPBanResources.Success), await response.Content.ReadAsStringAsync());
            Assert.Contains(TestApp.Html(configXml), await browser.GetStringAsync("/Machine/" + id));
            await browser.GetStringAsync("/api/WhiteList?guid=none");
            Assert.Contains("127.0.0.9", await browser.GetStringAsync("/api/WhiteList?guid=" + guid));

            // Delete on the machine's page takes its logins with it: Recent Activity's summary and totals agree
            using (CloudApiPage page = await CloudApiPage.OpenAsync(url))
            {
                await page.SendAndAckAsync("push_ipaddress_event", new IPAddressEvent { IPAddress = "192.0.2.44", MachineGuid = guid, Type = IPAddressEventType.FailedLogin, Timestamp = DateTime.UtcNow });
            }
            Assert.Contains("192.0.2.44", await api.GetStringAsync("/api/RecentActivity"));
            Assert.Equal(HttpStatusCode.Redirect, (await browser.PostAsync("/DeleteMachine", new FormUrlEncodedContent(new Dictionary<string, string> { ["machineGuid"] = guid }))).StatusCode);
            JsonElement summary = JsonDocument.Parse(await api.GetStringAsync("/api/RecentActivity")).RootElement.GetProperty("summary");
            Assert.Equal(summary.GetProperty("sumRecentFailedLogins").GetInt32(), summary.GetProperty("countrySummaries").EnumerateArray().Sum(c => c.GetProperty("failedLoginCount").GetInt32()));
        }

        [Fact]
        public async Task BlockingServiceReportsItsHeartbeat()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            await TestApp.WaitForServiceAsync(api);
        }

        [Fact]
        public async Task FailedSignInsEndAsBanInRecentActivity()
        {
            const string ip = "198.51.100.23";
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            using HttpClient browser = await TestApp.SignInAsync(url);
            using HttpClient attacker = TestApp.Client(url);
            // the blocking service reads the sign-in log from the end it finds when it loads its config, after the start
            await TestApp.WaitForServiceAsync(api);
            for (int i = 0; i < 5; i++)
            {
                await TestApp.LoginAsync(attacker, TestApp.UserName, "guess" + i, forwardedFor: ip);
                await Task.Delay(1100);
            }
            await TestApp.WaitAsync(async () => JsonDocument.Parse(await api.GetStringAsync("/api/RecentActivity")).RootElement
                .GetProperty("blacklistedIPAddresses").ToString().Contains(ip));
            Assert.Contains(ip, await browser.GetStringAsync("/"));
        }
    }
}
