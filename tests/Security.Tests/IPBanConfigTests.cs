/*
 * Checks the IPBanConfig XML handling the settings page relies on: loading the sample
 * configuration, rebuilding its log file and expression sections from the loaded objects,
 * rewriting url settings with ChangeConfig, and validating regex text. Describe flattens each log
 * file and expression group into one line, so configs are compared by content rather than by XML
 * text.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared;

using Xunit;

namespace Security.Tests
{
    public class IPBanConfigTests
    {
        /// <summary>
        /// Holds a CDATA regex and an escaped one, a two-line PathAndMask, an expression with an
        /// empty Regex and one group in each expression section, so each form goes through the
        /// round trips.
        /// </summary>
        private const string config = @"<?xml version=""1.0""?>
<configuration>
  <LogFilesToParse>
    <LogFiles>
      <LogFile>
        <Source>SSH</Source>
        <PathAndMask>
          /var/log/auth*.log
          /var/log/secure
        </PathAndMask>
        <FailedLoginRegex><![CDATA[
          failed password for (?<username>\S+)
          from (?<ipaddress>\S+)
        ]]></FailedLoginRegex>
        <SuccessfulLoginRegex>accepted for (?&lt;username&gt;\S+) from (?&lt;ipaddress&gt;\S+)</SuccessfulLoginRegex>
        <PlatformRegex>Linux</PlatformRegex>
      </LogFile>
    </LogFiles>
  </LogFilesToParse>
  <ExpressionsToBlock>
    <Groups>
      <Group>
        <Source>RDP</Source>
        <Keywords>0x8010000000000000</Keywords>
        <Path>Security</Path>
        <Expressions>
          <Expression><XPath>//EventID</XPath><Regex></Regex></Expression>
          <Expression><XPath>//Data[@Name='IpAddress']</XPath><Regex>(?&lt;ipaddress&gt;.+)</Regex></Expression>
        </Expressions>
      </Group>
    </Groups>
  </ExpressionsToBlock>
  <ExpressionsToNotify>
    <Groups>
      <Group><Source>Notify</Source><Keywords>0x1</Keywords><Path>Application</Path>
        <Expressions><Expression><XPath>//Provider</XPath><Regex>^X$</Regex></Expression></Expressions>
      </Group>
    </Groups>
  </ExpressionsToNotify>
  <appSettings>
    <add key=""Whitelist"" value=""10.0.0.1"" />
  </appSettings>
</configuration>";

        private static string Describe(IPBanConfig c)
        {
            StringBuilder b = new StringBuilder();
            foreach (IPBanLogFileToParse f in c.LogFilesToParse)
            {
                // FailedLoginRegex is parsed, so its lines are compared as the single pattern they
                // join into rather than as raw text.
                b.AppendLine(string.Join("|", f.Source, f.PathAndMask, IPBanConfig.ParseRegex(f.FailedLoginRegex), f.SuccessfulLoginRegex, f.PlatformRegex));
            }
            foreach (EventViewerExpressionGroup g in c.WindowsEventViewerExpressionsToBlock.Groups.Concat(c.WindowsEventViewerExpressionsToNotify.Groups))
            {
                b.AppendLine(string.Join("|", g.Source, g.Keywords, g.Path, string.Join(";", g.Expressions.Select(e => e.XPath + "=" + e.Regex))));
            }
            return b.ToString();
        }

        /// <summary>
        /// The settings page's round trip: LoadFromXml, expressions edited as xpath/regex line pairs, then
        /// ToStringXml/SetExpressionsFromExpressionsText written back into the three sections as APIController does.
        /// </summary>
        [Fact]
        public void SettingsSectionsRoundTrip()
        {
            IPBanConfig loaded = IPBanConfig.LoadFromXml(config);
            // PathAndMask keeps a \n between its paths. The CDATA regex lines are trimmed and
            // joined with no separator, so "for (?<username>\S+)" followed by "from ..." becomes
            // "\S+)from" with no space.
            Assert.Equal("/var/log/auth*.log\n/var/log/secure", loaded.LogFilesToParse.Single().PathAndMask);
            Assert.Equal(@"failed password for (?<username>\S+)from (?<ipaddress>\S+)", IPBanConfig.ParseRegex(loaded.LogFilesToParse.Single().FailedLoginRegex).ToString());

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(config);
            XmlNode node = doc.SelectSingleNode("//LogFilesToParse/LogFiles");
            node.RemoveAll();
            foreach (IPBanLogFileToParse file in loaded.LogFilesToParse)
            {
                XmlDocumentFragment frag = doc.CreateDocumentFragment();
                // The old LogFiles contents were removed, so the document now holds only what
                // ToStringXml wrote.
                frag.InnerXml = file.ToStringXml();
                node.AppendChild(frag);
            }
            foreach ((string path, EventViewerExpressions expressions) in new[] { ("//ExpressionsToBlock/Groups", loaded.WindowsEventViewerExpressionsToBlock),
                ("//ExpressionsToNotify/Groups", loaded.WindowsEventViewerExpressionsToNotify) })
            {
                node = doc.SelectSingleNode(path);
                node.RemoveAll();
                foreach (EventViewerExpressionGroup group in expressions.Groups)
                {
                    StringBuilder text = new StringBuilder();
                    foreach (EventViewerExpression expression in group.Expressions)
                    {
                        text.AppendLine(expression.XPath);
                        text.AppendLine(expression.Regex);
                    }
                    group.ExpressionsText = IPBanConfig.CleanMultilineString(text.ToString());
                    // Clearing Expressions makes SetExpressionsFromExpressionsText rebuild them
                    // from the text alone, so the loaded object now holds what the page would
                    // save.
                    group.Expressions = null;
                    group.SetExpressionsFromExpressionsText();
                    XmlDocumentFragment frag = doc.CreateDocumentFragment();
                    frag.InnerXml = group.ToStringXml();
                    node.AppendChild(frag);
                }
            }

            // The reloaded document must describe the same config as the edited objects.
            Assert.Equal(Describe(loaded), Describe(IPBanConfig.LoadFromXml(doc.PrettyPrint())));
            Assert.Contains("//EventID=;//Data[@Name='IpAddress']=(?<ipaddress>.+)", Describe(loaded));
        }

        /// <summary>
        /// ChangeConfig writes each url key in place (escaped for XML), the settings page's GetUrlUpdate pattern
        /// still finds it, a second run replaces rather than adds, and a missing key is added to appSettings.
        /// </summary>
        [Fact]
        public void ChangeConfigRewritesUrlKeys()
        {
            // Adds a GetUrlUpdate key with an empty value before Whitelist, then runs ChangeConfig
            // twice; the second url must replace the first rather than add keys beside it.
            string changed = IPBanProServiceConfigHelper.ChangeConfig(config.Replace("<add key=\"Whitelist\"", "<add key=\"GetUrlUpdate\" value=\"\" />\n    <add key=\"Whitelist\""), "http://127.0.0.1:1/");
            changed = IPBanProServiceConfigHelper.ChangeConfig(changed, "http://127.0.0.1:52664");

            // The websocket setting is the url with http swapped for ws, and the raw XML keeps &
            // escaped as &amp; in GetUrlUpdate.
            Assert.Equal("ws://127.0.0.1:52664", IPBanConfig.GetConfigAppSetting(changed, "IPBanPro_UrlWebSocket"));
            Assert.StartsWith("http://127.0.0.1:52664/api/ClientUpdate?ip=###IPADDRESS###&amp;fqdn=", IPBanConfig.GetConfigAppSetting(changed, "GetUrlUpdate"));
            Assert.Single(Regex.Matches(changed, "key=\"GetUrlUpdate\""));
            Assert.Matches(@"\<add key=""GetUrlUpdate"" value=""(?<clientStart>.*?)"" *\/\>", changed);
            Assert.Equal("10.0.0.1", IPBanConfig.GetConfigAppSetting(changed, "Whitelist"));

            IPBanConfig loaded = IPBanConfig.LoadFromXml(changed);
            // Loading unescapes &amp; to &; the input had no start url key, so this value is one
            // that ChangeConfig added.
            Assert.Contains("&fqdn=###MACHINENAME###", loaded.GetUrl(UrlType.Start));
            // The url rewrite leaves the log file and expression sections as they were.
            Assert.Equal(Describe(IPBanConfig.LoadFromXml(config)), Describe(loaded));
        }

        /// <summary>
        /// The settings page refuses a bad blacklist/whitelist regex with the error text.
        /// </summary>
        [Fact]
        public void ValidateRegexGivesErrorOnlyForBadRegex()
        {
            // A valid pattern, even one holding a newline, gives null, and so does null; an
            // unclosed group gives non-blank error text.
            Assert.Null(IPBanConfig.ValidateRegex("^10\\.0\\.\n0\\.[0-9]+$", RegexOptions.IgnoreCase));
            Assert.Null(IPBanConfig.ValidateRegex(null, RegexOptions.IgnoreCase));
            Assert.False(string.IsNullOrWhiteSpace(IPBanConfig.ValidateRegex("(10\\.", RegexOptions.IgnoreCase)));
        }
    }
}
