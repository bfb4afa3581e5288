/*
 * Checks IPAddressRange.Parse on CIDR blocks, dash ranges and single addresses. Contains is tested
 * at each range's first and last address and just outside them. Bad input must throw
 * FormatException, and equal ranges must compare equal however they are written.
 */
using System;
using System.Net;

using DigitalRuby.IPBanCore;

using Xunit;

namespace Security.Tests
{
    public class IPAddressRangeTests
    {
        [Theory]
        [InlineData("10.1.2.0/24", "10.1.2.0", true)]
        [InlineData("10.1.2.0/24", "10.1.2.255", true)]
        [InlineData("10.1.2.0/24", "10.1.1.255", false)]
        [InlineData("10.1.2.0/24", "10.1.3.0", false)]
        [InlineData("10.1.2.77/24", "10.1.2.0", true)]
        [InlineData("10.1.2.0/24", "::ffff:10.1.2.5", true)]
        [InlineData("0.0.0.0/0", "255.255.255.255", true)]
        [InlineData("1.2.3.4-1.2.3.9", "1.2.3.4", true)]
        [InlineData("1.2.3.4-1.2.3.9", "1.2.3.9", true)]
        [InlineData("1.2.3.4-1.2.3.9", "1.2.3.3", false)]
        [InlineData("1.2.3.4-1.2.3.9", "1.2.3.10", false)]
        [InlineData(" 1.2.3.4 ", "1.2.3.4", true)]
        [InlineData("1.2.3.4", "1.2.3.5", false)]
        [InlineData("2400:cb00::/32", "2400:cb00:ffff:ffff:ffff:ffff:ffff:ffff", true)]
        [InlineData("2400:cb00::/32", "2400:cb01::", false)]
        [InlineData("2400:cb00::/32", "36.0.203.0", false)]
        [InlineData("::/0", "ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff", true)]
        [InlineData("2a06:98c0::1-2a06:98c0::ff", "2a06:98c0::100", false)]
        public void ContainsOnTheEdges(string range, string ip, bool expected)
        {
            Assert.Equal(expected, IPAddressRange.Parse(range).Contains(IPAddress.Parse(ip)));
        }

        [Theory]
        [InlineData("1.2.3.9-1.2.3.4")]
        [InlineData("1.2.3.0/33")]
        [InlineData("1.2.3.4-::1")]
        [InlineData("cloudflare")]
        public void BadRangesDoNotParse(string range)
        {
            Assert.Throws<FormatException>(() => IPAddressRange.Parse(range));
        }

        /// <summary>
        /// The cloudflare set keeps ranges in a HashSet: the same range written two ways is one entry.
        /// </summary>
        [Fact]
        public void SameRangeWrittenTwoWaysIsEqual()
        {
            IPAddressRange cidr = IPAddressRange.Parse("173.245.48.9/20");
            Assert.Equal(IPAddressRange.Parse("173.245.48.0-173.245.63.255"), cidr);
            Assert.Equal("173.245.48.0/20", cidr.ToString());
        }
    }
}
