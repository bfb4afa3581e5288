/*
 * Checks an in-memory firewall. A rule name owns its ranges, and blocking again under that name
 * replaces them rather than adding to them. Lookups report which rule matched. DeleteRule, or an
 * empty range list, unblocks the rule's addresses.
 */
using DigitalRuby.IPBanCore;

using Xunit;

namespace Security.Tests
{
    public class MemoryFirewallTests
    {
        /// <summary>
        /// As BlacklistedCountryNotifier drives it: a rule per country, rebuilt with the country's current ranges,
        /// deleted when the country leaves the list.
        /// </summary>
        [Fact]
        public void CountryRuleBlocksReplacesAndDeletes()
        {
            var firewall = new IPBanMemoryFirewall();
            // One rule holds both an IPv4 and an IPv6 range, and the IPv6 lookup below matches
            // inside the second one.
            firewall.BlockIPAddresses("CB_FR", new[] { IPAddressRange.Parse("5.1.0.0/16"), IPAddressRange.Parse("2a01::/16") }).Wait();
            firewall.BlockIPAddresses("IPBan_Block", new[] { IPAddressRange.Parse("9.9.9.9") }).Wait();

            // Only CB_FR comes back, because the prefix filters out IPBan_Block.
            Assert.Equal(new[] { "CB_FR" }, firewall.GetRuleNames("CB_"));
            Assert.True(firewall.IsIPAddressBlocked("2a01:e0a::1", out string ruleName));
            Assert.Equal("CB_FR", ruleName);
            Assert.True(firewall.IsIPAddressBlocked("9.9.9.9", out ruleName));
            Assert.Equal("IPBan_Block", ruleName);

            firewall.BlockIPAddresses("CB_FR", new[] { IPAddressRange.Parse("5.2.0.0/16") }).Wait();
            Assert.False(firewall.IsIPAddressBlocked("5.1.0.1", out _));
            Assert.True(firewall.IsIPAddressBlocked("5.2.255.255", out _));

            firewall.DeleteRule("CB_FR");
            Assert.False(firewall.IsIPAddressBlocked("5.2.255.255", out ruleName));
            Assert.Null(ruleName);
            Assert.Empty(firewall.GetRuleNames("CB_"));

            firewall.BlockIPAddresses("IPBan_Block", new IPAddressRange[0]).Wait();
            Assert.False(firewall.IsIPAddressBlocked("9.9.9.9", out _));
        }
    }
}
