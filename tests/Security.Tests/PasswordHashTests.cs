using DigitalRuby.IPBanCore;

using Xunit;

namespace Security.Tests
{
    public class PasswordHashTests
    {
        /// <summary>
        /// Login compares the typed password's ToSHA256String with creds.txt's second line, ignoring case; the line
        /// here is what `sha256sum` prints for "secret", in upper case.
        /// </summary>
        [Fact]
        public void ToSHA256StringMatchesCredsLineIgnoringCase()
        {
            const string credsLine = "2BB80D537B1DA3E38BD30361AA855686BDE0EACD7162FEF6A25FE97BF527A25B";
            Assert.Equal(credsLine, "secret".ToSHA256String(), ignoreCase: true);
        }
    }
}
