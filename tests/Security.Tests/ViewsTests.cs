/*
 * Drives the running program over HTTP, both as a signed-in browser and as an API client. The
 * tests render pages and static files, and they post the Settings form rebuilt from the page's own
 * HTML. They then read the effect back from the client config that /api/ClientConfig serves.
 * ViewsFixture snapshots the config file before the program starts and writes it back only after
 * the program has stopped, so saved settings do not leak into later tests. The form helpers parse
 * fields the way a browser would submit them, and Set edits them in place before posting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

using DigitalRuby.IPBanCore;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The views of part 002 (Settings tabs, Tools, IP address events, About, Error) and the site's files, through the
    /// running program
    /// </summary>
    /// <summary>
    /// The program of AppFixture; the client config beside it, which the blocking service rewrites from the settings
    /// these tests save, is put back once the program has stopped, for the tests that run after
    /// </summary>
    public sealed class ViewsFixture : IAsyncLifetime
    {
        /// <summary>
        /// The config is read from beside the test binaries, and the snapshot is written back to
        /// this same path.
        /// </summary>
        private readonly string configFile = Path.Combine(AppContext.BaseDirectory, "DigitalRuby.IPBan.dll.config");
        /// <summary>
        /// Holds the file's text from before startup; it stays null until InitializeAsync runs.
        /// </summary>
        private string config;

        /// <summary>
        /// The running program
        /// </summary>
        public AppFixture App { get; } = new AppFixture();

        /// <inheritdoc />
        public Task InitializeAsync()
        {
            // The text is read before the program starts, so the snapshot comes before any rewrite
            // by the blocking service.
            config = File.ReadAllText(configFile);
            return App.InitializeAsync();
        }

        /// <inheritdoc />
        public async Task DisposeAsync()
        {
            // The program is stopped first, so no late rewrite by the service can overwrite the
            // restored text.
            await App.DisposeAsync();
            File.WriteAllText(configFile, config);
        }
    }

    /// <summary>
    /// Sharing the App collection makes xUnit run these tests one at a time with the other
    /// program-driving tests, rather than in parallel.
    /// </summary>
    [Collection("App")]
    public class ViewsTests : IClassFixture<ViewsFixture>
    {
        private readonly string url;

        public ViewsTests(ViewsFixture fixture)
        {
            // Only the URL is kept; each test signs in or builds its API client anew.
            url = fixture.App.Url;
        }

        /// <summary>
        /// The fields a browser posts for the first form of a page: named inputs (check boxes only when checked) and text areas
        /// </summary>
        private static List<KeyValuePair<string, string>> Form(string page)
        {
            // Matches a quoted attribute after whitespace, in double or single quotes, and
            // HTML-decodes it. For example, name="a&amp;b" gives a&b, while an absent or unquoted
            // attribute gives null.
            static string Attribute(string tag, string name)
            {
                Match match = Regex.Match(tag, @"\s" + name + @"=(""(?<v>[^""]*)""|'(?<v>[^']*)')");
                return match.Success ? WebUtility.HtmlDecode(match.Groups["v"].Value) : null;
            }
            // The match is non-greedy and spans lines, so it takes only the first form. A page
            // with no form gives an empty string and therefore no fields.
            string form = Regex.Match(page, "<form.*?</form>", RegexOptions.Singleline).Value;
            List<KeyValuePair<string, string>> fields = new();
            // Matches either a lone input tag, or a textarea with its inner text captured in group
            // 1.
            foreach (Match tag in Regex.Matches(form, @"<input\b[^>]*>|<textarea\b[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            {
                string name = Attribute(tag.Value, "name");
                string type = Attribute(tag.Value, "type");
                // Drops unnamed fields, submit and button inputs, and check boxes without checked,
                // just as a browser leaves them out of a post.
                if (name is null || type is "submit" or "button" || (type == "checkbox" && !tag.Value.Contains("checked")))
                {
                    continue;
                }
                // Textarea text is decoded and loses one leading line break, which HTML drops
                // after the opening tag. An input with no value attribute posts an empty string.
                string value = tag.Value.StartsWith("<textarea") ? Regex.Replace(WebUtility.HtmlDecode(tag.Groups[1].Value), @"^\r?\n", string.Empty) :
                    Attribute(tag.Value, "value") ?? string.Empty;
                fields.Add(new(name, value));
            }
            return fields;
        }

        private static void Set(List<KeyValuePair<string, string>> form, string name, string value)
        {
            // Replaces the first field with that name in place, keeping the field order; a missing
            // name fails the test instead of adding a field.
            int index = form.FindIndex(f => f.Key == name);
            Assert.True(index >= 0, name + " is not in the form");
            form[index] = new(name, value);
        }

        private static async Task<XDocument> ConfigAsync(HttpClient api)
        {
            // The served config is parsed as XML so tests can query appSettings entries and
            // expression groups.
            return XDocument.Parse(await api.GetStringAsync("/api/ClientConfig"));
        }

        private static string AppSetting(XDocument config, string key)
        {
            // Returns the value of the first add element whose key matches; First throws if there
            // is none.
            return config.Descendants("add").First(e => (string)e.Attribute("key") == key).Attribute("value").Value;
        }

        [Fact]
        public async Task PagesAndSiteFilesRender()
        {
            using HttpClient browser = await TestApp.SignInAsync(url);
            // Each script and stylesheet the pages load must answer 200 to the signed-in browser.
            foreach (string file in new[] { "/js/site.js", "/css/site.css", "/lib/jquery/dist/jquery.min.js", "/lib/codemirror/lib/codemirror.js",
                "/lib/codemirror/lib/codemirror.css", "/lib/codemirror/mode/xml/xml.js", "/lib/codemirror/theme/blackboard.css" })
            {
                Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(file)).StatusCode);
            }
            string page = await browser.GetStringAsync("/Settings");
            // These are markers from each settings tab: country and SMTP fields, a notification
            // check box, the first log file row, the large text area and the whitelist script
            // call.
            foreach (string part in new[] { "id=\"Settings_CountryBlacklist\"", "id=\"Settings_SmtpServer\"", "name=\"Settings.NotificationFlags.FailedLogin\"",
                "name=\"LogFilesToParse[0].PathAndMask\"", "class=\"large-text-area\"", "IPBanPro_UpdateIPList('Whitelist')" })
            {
                Assert.Contains(part, page);
            }
            Assert.Contains("action=\"/UpdateClients\"", await browser.GetStringAsync("/Tools"));
            // The looked-up address must appear as the page heading.
            Assert.Contains("<h2>127.0.0.8</h2>", await browser.GetStringAsync("/IPAddressEvents?ipAddressLookup=127.0.0.8"));
            Assert.Contains(TestApp.Html(IPBanResources.SiteCopyright), await browser.GetStringAsync("/About"));
            // An unknown path answers 404, and its body carries the message in the same form
            // TestApp.Html gives it.
            HttpResponseMessage missing = await browser.GetAsync("/NoSuchPage");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Contains(TestApp.Html("Url '/NoSuchPage' not found"), await missing.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SettingsSaveChangesConfigXml()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            using HttpClient browser = await TestApp.SignInAsync(url);

            // an edit of the XML tab wins over the other tabs: it adds an expression group
            List<KeyValuePair<string, string>> form = Form(await browser.GetStringAsync("/Settings"));
            // The XML tab holds the whole config as text. It is parsed so that a group can be
            // added under ExpressionsToBlock/Groups and posted back.
            XDocument xml = XDocument.Parse(form.First(f => f.Key == "Settings.ConfigXml").Value);
            xml.Root.Element("ExpressionsToBlock").Element("Groups").Add(new XElement("Group", new XElement("Source", "RDP"), new XElement("Keywords", "0x8010000000000000"),
                new XElement("Path", "Security"), new XElement("Expressions", new XElement("Expression", new XElement("XPath", "//EventID"), new XElement("Regex", "^4625$")))));
            Set(form, "Settings.ConfigXml", xml.ToString());
            HttpResponseMessage response = await browser.PostAsync("/Settings", new FormUrlEncodedContent(form));
            // A successful save redirects. The single RDP group in the served config then shows
            // the XML edit took effect over the other tabs' fields.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("RDP", (await ConfigAsync(api)).Descendants("Group").Single().Element("Source").Value);

            // the fields of the other tabs: a log file, the expression group, the whitelist and a check box
            form = Form(await browser.GetStringAsync("/Settings"));
            Set(form, "LogFilesToParse[0].PathAndMask", "/var/log/views-test.log");
            // Lines alternate XPath, regex, XPath, regex, and come back below as two Expression
            // elements.
            Set(form, "EventViewerExpressionsBlock.Groups[0].ExpressionsText", "//EventID\n^4771$\n//Data[@Name='IpAddress']\n(?<ipaddress>.+)");
            Set(form, "Whitelist", "127.0.0.5?2024-01-02T03:04:05.000Z?office");
            // The box was unchecked, so Form left it out; adding it as true checks it the way a
            // browser post would.
            form.Add(new("Settings.NotificationFlags.Unblocked", "true"));
            response = await browser.PostAsync("/Settings", new FormUrlEncodedContent(form));
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);

            XDocument config = await ConfigAsync(api);
            Assert.Equal("/var/log/views-test.log", config.Descendants("LogFile").Single().Element("PathAndMask").Value);
            // The expressions are flattened to XPath, Regex pairs in document order, to compare
            // with the four posted lines.
            Assert.Equal(new[] { "//EventID", "^4771$", "//Data[@Name='IpAddress']", "(?<ipaddress>.+)" },
                config.Descendants("Group").Single().Descendants("Expression").SelectMany(e => new[] { e.Element("XPath").Value, e.Element("Regex").Value }));
            // The group's Source survives because this second form was built from the page after
            // the first save.
            Assert.Equal("RDP", config.Descendants("Group").Single().Element("Source").Value);
            Assert.Equal("127.0.0.5?2024-01-02T03:04:05.000Z?office", AppSetting(config, "Whitelist"));

            // A reload shows the saved values flow back into the form fields.
            form = Form(await browser.GetStringAsync("/Settings"));
            Assert.Equal("/var/log/views-test.log", form.Single(f => f.Key == "LogFilesToParse[0].PathAndMask").Value);
            Assert.Equal("127.0.0.5?2024-01-02T03:04:05.000Z?office", form.Single(f => f.Key == "Whitelist").Value);
            Assert.Contains(form, f => f.Key == "Settings.NotificationFlags.Unblocked" && f.Value == "true");
        }

        /// <summary>
        /// A failed save through the api (a json body with a charset, as HttpClient sends it) answers with the model's message,
        /// not with a view the api doesn't have
        /// </summary>
        [Fact]
        public async Task SettingsApiErrorAnswersWithMessage()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            // The current settings are fetched first so that blacklistRegex is the only broken
            // value; "(" is an unclosed group.
            JsonObject model = JsonNode.Parse(await api.GetStringAsync("/api/Settings")).AsObject();
            model["blacklistRegex"] = "(";
            HttpResponseMessage response = await api.PostAsJsonAsync("/api/Settings", model);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Only the message prefix is checked, so the rest of the parse error text is free to
            // vary.
            Assert.StartsWith("Blacklist regex is invalid", JsonNode.Parse(await response.Content.ReadAsStringAsync())["message"].GetValue<string>());
        }

        [Fact]
        public async Task UnbanWithWhitelistAddsToWhitelist()
        {
            using HttpClient api = TestApp.Client(url, TestApp.Password);
            // With whitelist=true, the unban also adds the address to the whitelist.
            Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/UnbanIPAddresses?ipAddresses=127.0.0.6&whitelist=true")).StatusCode);
            // The setting is comma separated, and each entry begins with the address followed by
            // '?'.
            string[] whitelist = AppSetting(await ConfigAsync(api), "Whitelist").Split(',');
            Assert.StartsWith("127.0.0.6?", whitelist.Single(e => e.StartsWith("127.0.0.6")));
            // Having no empty entry shows the new address was not joined with a stray comma.
            Assert.DoesNotContain(string.Empty, whitelist);
        }
    }
}
