using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, so tests that use the shared
    /// creds.txt do not overlap.
    /// </summary>
    [Collection("App")]
    public class BasicAuthenticationTests
    {
        /// <summary>
        /// creds.txt holds the password's SHA-256 hex: the service's header (built from that line) and a person's
        /// plain password are accepted, a wrong password is refused.
        /// </summary>
        [Fact]
        public async Task AcceptsServiceAndPersonRefusesWrongPassword()
        {
            string credsFile = Path.Combine(AppContext.BaseDirectory, "creds.txt");
            // The second line is the password's SHA-256 hash, not the password itself.
            string[] lines = { "admin", "secret".ToSHA256String() };
            File.WriteAllLines(credsFile, lines);
            try
            {
                ServiceCollection services = new ServiceCollection();
                services.AddLogging();
                services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("Basic", null);
                using ServiceProvider provider = services.BuildServiceProvider();
                async Task<AuthenticateResult> Authenticate(string header)
                {
                    // one scope per request, as the host makes it
                    using IServiceScope scope = provider.CreateScope();
                    DefaultHttpContext context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
                    context.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback;
                    context.Request.Headers.Authorization = header;
                    return await context.AuthenticateAsync("Basic");
                }
                string Person(string password) => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password));

                // The service's header is built from the hash line as stored, while a person sends
                // the plain password.
                AuthenticateResult service = await Authenticate(IPBanProBaseAPI.CreateBasicAuthorization(lines[0], lines[1]));
                Assert.True(service.Succeeded);
                Assert.True(service.Principal.IsInRole("Administrator"));
                Assert.True((await Authenticate(Person("secret"))).Succeeded);
                Assert.False((await Authenticate(Person("wrong"))).Succeeded);
            }
            finally
            {
                // Deleted even when an assertion fails, so later tests do not see these
                // credentials.
                File.Delete(credsFile);
            }
        }
    }
}
