/*
 * Runs the web admin through AppFixture with its whois server set to a local process, and checks
 * the mail it sends to a local SMTP server that keeps each mail as a file. Tests set up mail
 * through the api or a signed-in browser client, then cause logins, machine reports or silences.
 * They poll the mail folder with MailsAsync, which parses every file with ReadMail and filters by
 * recipient, subject and body. Addresses and names carry random parts, so each test matches only
 * its own mails in the shared folder. The fixture starts the whois process before the app and
 * stops the app before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using Microsoft.Data.Sqlite;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The program started by AppFixture with its whois server (WhoisServer) set to the whois stand-in on a free port
    /// </summary>
    public sealed class MailAppFixture : IAsyncLifetime
    {
        /// <summary>
        /// Created here but started only in InitializeAsync, once the whois address is known.
        /// </summary>
        private readonly AppFixture app = new();
        private Process whois;

        /// <summary>
        /// The program's url
        /// </summary>
        public string Url => app.Url;

        /// <inheritdoc />
        public async Task InitializeAsync()
        {
            // Port 0 lets the process pick a port; the address it reports becomes the app's
            // WhoisServer setting.
            whois = TestApp.StartStandIn("whois.py", out string address, "--port=0");
            await app.InitializeAsync("WhoisServer", address);
        }

        /// <inheritdoc />
        public async Task DisposeAsync()
        {
            await app.DisposeAsync();
            // Killed only after the app is stopped; the wait for it to exit is bounded at 10 s.
            whois.Kill();
            whois.WaitForExit(10000);
            whois.Dispose();
        }
    }

    [Collection("App")]
    public class MailTests : IClassFixture<MailAppFixture>
    {
        /// <summary>
        /// Where the SMTP server that .ci/run starts (aiosmtpd on 127.0.0.1:2525) keeps each mail it receives
        /// </summary>
        private const string mailDir = "/tmp/aiosmtpd-maildir/new";

        private readonly string url;
        /// <summary>
        /// Unique per test instance, so matching on it finds only this test's mails.
        /// </summary>
        private readonly string globalTo = "admin-" + Guid.NewGuid().ToString("N") + "@site.example";

        public MailTests(MailAppFixture app)
        {
            url = app.Url;
        }

        private record Mail(string To, string Subject, string Body);

        /// <summary>
        /// The mails received that match, waiting until there are at least count of them
        /// </summary>
        private static async Task<List<Mail>> MailsAsync(Func<Mail, bool> match, int count = 1)
        {
            List<Mail> mails = null;
            await TestApp.WaitAsync(() =>
            {
                // Each poll rereads every mail file, and a folder not yet created counts as no
                // mail.
                mails = (Directory.Exists(mailDir) ? Directory.GetFiles(mailDir) : Array.Empty<string>()).Select(ReadMail).Where(match).ToList();
                // With count 0 the condition holds on its first check, so the mails present at
                // that moment are returned.
                return Task.FromResult(mails.Count >= count);
            });
            return mails;
        }

        private static Mail ReadMail(string file)
        {
            // Line endings become \n, then headers and body are split at the first blank line.
            string[] parts = File.ReadAllText(file).Replace("\r\n", "\n").Split("\n\n", 2);
            // Folded header lines (a newline followed by spaces or tabs) are joined into one line.
            string headers = Regex.Replace(parts[0], @"\n[ \t]+", " ");
            // The first matching header, case-insensitive and trimmed; empty when the header is
            // missing.
            string Header(string name) => Regex.Match(headers, "^" + name + @":\s*(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            string body = parts.Length > 1 ? parts[1] : string.Empty;
            // For quoted-printable, soft breaks (= at a line end) are removed and each =XX becomes
            // the char of that byte; other characters are kept. The bytes are then decoded as
            // UTF-8, so =C3=A9 gives é.
            body = Header("Content-Transfer-Encoding").ToLowerInvariant() switch
            {
                "base64" => Encoding.UTF8.GetString(Convert.FromBase64String(body)),
                "quoted-printable" => Encoding.UTF8.GetString(Regex.Replace(body.Replace("=\n", string.Empty), "=([0-9A-F]{2})|.", m =>
                    m.Groups[1].Success ? ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString() : m.Value, RegexOptions.Singleline).Select(c => (byte)c).ToArray()),
                _ => body
            };
            // Recipients come from the X-RcptTo header, so a mail sent to several addresses
            // matches each one through Contains.
            return new Mail(Header("X-RcptTo"), Header("Subject"), body.Replace("\r\n", "\n"));
        }

        /// <summary>
        /// Save Settings through the api as the settings page does: SMTP server, global address and every event's mail on,
        /// and bans that end after five seconds; a user name given is whitelisted, banned after three failed logins
        /// </summary>
        private async Task EnableMailAsync(HttpClient api, string userNameWhitelist = null)
        {
            // The whole settings model is read, changed and posted back, so settings not named
            // here keep their values.
            JsonNode model = JsonNode.Parse(await api.GetStringAsync("/api/Settings"));
            JsonNode settings = model["settings"];
            settings["smtpServer"] = "127.0.0.1";
            settings["smtpPort"] = 2525;
            settings["smtpEnableSsl"] = false;
            settings["smtpFrom"] = "ipban@site.example";
            settings["smtpTo"] = globalTo;
            settings["notificationFlags"] = 15;
            model["banTime"] = "00:00:00:05";
            if (userNameWhitelist != null)
            {
                // Upper-cased and listed after another name, so the later test only passes if the
                // list is split and matched regardless of case.
                model["userNameWhitelist"] = "someone, " + userNameWhitelist.ToUpperInvariant();
                model["failedLoginAttemptsBeforeBanUserNameWhitelist"] = "3";
            }
            HttpResponseMessage response = await api.PostAsync("/api/Settings", new StringContent(model.ToJsonString(), Encoding.UTF8, "application/json"));
            // A saved form redirects with Message=Success.
            Assert.Equal("/api/Settings?Message=Success", response.Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task TestEmailSendsOnlyWithEveryParameter()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            string to = "test-" + Guid.NewGuid().ToString("N") + "@site.example";
            // Every parameter is present except the password, which is appended below.
            string query = "/api/TestEmail?from=ipban@site.example&to=" + to + "&host=127.0.0.1&port=2525&enableSsl=false&user=mailer&password=";
            HttpResponseMessage response = await api.GetAsync(query + "secret");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Test Email sent from", (await MailsAsync(m => m.To == to && m.Subject == "Test email from IPBan Pro")).Single().Body);

            // A password of one space (%20) is refused with a server error naming missing
            // parameters.
            response = await api.GetAsync(query + "%20");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Missing email parameters", JsonNode.Parse(await response.Content.ReadAsStringAsync())["message"].GetValue<string>());
        }

        [Fact]
        public async Task FailedLoginBanAndUnbanMailTheMachineAndGlobalAddressesAndWhoisAbuseContact()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            await EnableMailAsync(api);
            string guid = await TestApp.WaitForServiceAsync(api);
            // The machine the running service reports under, found by its guid.
            JsonNode machine = JsonNode.Parse(await api.GetStringAsync("/api/Machines"))["machines"].AsArray().First(m => m["machineGuid"].GetValue<string>() == guid);
            string id = machine["id"].ToString();
            machine = JsonNode.Parse(await api.GetStringAsync("/api/Machine/" + id))["machine"];
            string machineTo = "ops-" + Guid.NewGuid().ToString("N") + "@site.example";
            using HttpClient browser = await TestApp.SignInAsync(url);
            // The form posts the machine's current whitelist and config back with the new mail
            // address, so only the address changes.
            HttpResponseMessage response = await browser.PostAsync("/Machine/" + id, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Machine.Id"] = id,
                ["Machine.MachineWhitelist"] = machine["machineWhitelist"].GetValue<string>(),
                ["Machine.EmailAddresses"] = machineTo,
                ["Machine.ConfigXml"] = machine["configXml"].GetValue<string>(),
                ["Machine.Notes"] = "notified by mail"
            }));
            Assert.Contains(TestApp.Html(IPBanResources.Success), await response.Content.ReadAsStringAsync());

            const string ip = "203.0.113.77";
            string userName = "intruder" + Guid.NewGuid().ToString("N")[..8];
            using HttpClient attacker = TestApp.Client(url);
            // Five failed logins from the same forwarded address, each over a second apart.
            for (int i = 0; i < 5; i++)
            {
                await TestApp.LoginAsync(attacker, userName, "guess" + i, forwardedFor: ip);
                await Task.Delay(1100);
            }
            // The failures and the ban come from the logins. The unblock follows after the
            // five-second ban time set above, and each mail goes to both the machine's and the
            // global address.
            foreach (string type in new[] { "FailedLogin", "Blocked", "Unblocked" })
            {
                Mail mail = (await MailsAsync(m => m.Subject.StartsWith("[IPBAN] IP Address " + ip + " Was " + type + " on Machine ") &&
                    m.To.Contains(machineTo) && m.To.Contains(globalTo))).First();
                Assert.Contains("Remote IP Address: " + ip, mail.Body);
            }
            // The whois mail goes to the abuse contact for the address and names the user name
            // that was tried.
            Mail whois = (await MailsAsync(m => m.To == "abuse@hosting.example" && m.Body.Contains("Attempted user name: " + userName))).First();
            Assert.Equal("Your IP Address " + ip + " is Hacking, Please Investigate", whois.Subject);
            Assert.Contains("- Hack attempt failed at ", whois.Body);
        }

        [Fact]
        public async Task WhitelistedUserNameMailsItsSignInAndIsBannedAtItsOwnCount()
        {
            const string ip = "203.0.113.78";
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            // The test user name is whitelisted with its own count of three.
            await EnableMailAsync(api, TestApp.UserName);
            Func<Mail, bool> Sent(string type) => m => m.Subject.StartsWith("[IPBAN] IP Address " + ip + " Was " + type + " on Machine ") && m.To.Contains(globalTo);

            // the service reads new log lines only once it has the new config
            await TestApp.WaitAsync(async () =>
            {
                // Uses a fresh client for each try; logins repeat until a successful login has
                // been mailed.
                await TestApp.LoginAsync(TestApp.Client(url), TestApp.UserName, TestApp.Password, forwardedFor: ip);
                return (await MailsAsync(Sent("SuccessfulLogin"), 0)).Count != 0;
            });
            using HttpClient attacker = TestApp.Client(url);
            // Three failures reach the whitelisted name's count, so a Blocked mail follows.
            for (int i = 0; i < 3; i++)
            {
                await TestApp.LoginAsync(attacker, TestApp.UserName, "guess" + i, forwardedFor: ip);
                await Task.Delay(1100);
            }
            await MailsAsync(Sent("Blocked"));
        }

        [Fact]
        public async Task SilentMachineGetsOneOutageMailUntilItReportsBack()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            await EnableMailAsync(api);
            Dictionary<string, string> fqdns = new();

            // a machine reports, then is silent for six minutes
            async Task ReportAsync(string name, bool silent)
            {
                // TryAdd keeps the first value for each name, so later reports for the same name
                // reuse its fqdn and guid.
                fqdns.TryAdd(name, name + "-" + Guid.NewGuid().ToString("N")[..8] + ".site.example");
                string guid = "guid-" + fqdns[name];
                // Reports the machine as updated now.
                Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/ClientUpdate?ip=127.0.0.5&remoteIp=127.0.0.6&fqdn=" + fqdns[name] + "&guid=" + guid +
                    "&version=1.0&osname=Linux&osversion=6")).StatusCode);
                if (silent)
                {
                    using SqliteConnection connection = new("Data Source=" + Path.Combine(AppContext.BaseDirectory, "IPBanProWebAdmin.sqlite"));
                    // Opens the app's database file in the output folder; UpdatedAt is set six
                    // minutes back, as if the machine had been silent.
                    connection.Open();
                    using SqliteCommand command = connection.CreateCommand();
                    command.CommandText = "UPDATE Machines SET UpdatedAt = $updatedAt WHERE MachineGuid = $guid";
                    command.Parameters.AddWithValue("$updatedAt", DateTime.UtcNow.AddMinutes(-6));
                    command.Parameters.AddWithValue("$guid", guid);
                    // Exactly one machine row has this guid.
                    Assert.Equal(1, command.ExecuteNonQuery());
                }
            }
            Task<List<Mail>> OutageMailsAsync(string name, int count = 1) => MailsAsync(m => m.To == globalTo &&
                m.Subject == "Machine Communication Error with IPBan Pro Web Admin" && m.Body.Contains("Machine " + fqdns[name] + " has not communicated"), count);

            await ReportAsync("a", true);
            await ReportAsync("b", true);
            // Each silent machine gets its own outage mail.
            await OutageMailsAsync("a");
            await OutageMailsAsync("b");

            // b reports back; a later pass (marked by c's mail) sends a nothing more and rearms b
            await ReportAsync("b", false);
            // b has reported back, which resets its UpdatedAt. c's silence and its mail mark a
            // later pass, by which a must still have just one mail.
            await ReportAsync("c", true);
            await OutageMailsAsync("c");
            Assert.Single(await OutageMailsAsync("a"));
            await ReportAsync("b", true);
            // b, silent again after reporting back, gets a second mail.
            Assert.Equal(2, (await OutageMailsAsync("b", 2)).Count);
        }
    }
}
