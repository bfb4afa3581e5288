using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;

using Xunit;

namespace Security.Tests
{
    public class CloudFlareIPAddressSetTests
    {
        /// <summary>
        /// The caller's request maker where the published lists can't be had
        /// </summary>
        private sealed class UnreachableRequestMaker : IHttpRequestMaker
        {
            public int Requests { get; private set; }

            public Task<byte[]> MakeRequestAsync(Uri uri)
            {
                Requests++;
                throw new HttpRequestException("no route to " + uri.Host);
            }
        }

        /// <summary>
        /// In production, when the download fails, the ranges are the built-in list, IPv4 and IPv6; outside production
        /// nothing is fetched and the set is empty. A production web app given the set answers 400 to a source outside
        /// them, and takes the client address that an edge in them forwards.
        /// </summary>
        [Fact]
        public async Task FallbackRangesWhenDownloadFails()
        {
            var requests = new UnreachableRequestMaker();
            var productionHost = new HostingEnvironment { EnvironmentName = Environments.Production };
            using var production = new CloudFlareIPAddressSet(productionHost, requests);
            var ranges = await production.GetIPAddressRanges();
            Assert.Equal(21, ranges.Count);
            Assert.Contains(ranges, r => r.Contains(IPAddress.Parse("104.16.1.1")));
            Assert.Contains(ranges, r => r.Contains(IPAddress.Parse("2606:4700::1")));
            Assert.DoesNotContain(ranges, r => r.Contains(IPAddress.Loopback));
            Assert.Equal(1, requests.Requests);

            using var development = new CloudFlareIPAddressSet(new HostingEnvironment { EnvironmentName = Environments.Development }, requests);
            Assert.Empty(await development.GetIPAddressRanges());
            Assert.Equal(1, requests.Requests);

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            await using WebApplication app = builder.Build();
            app.Use((context, next) =>
            {
                if (context.Request.Headers.ContainsKey("X-Forwarded-For"))
                {
                    // an edge of the range set connects
                    context.Connection.RemoteIpAddress = IPAddress.Parse("104.16.1.1");
                }
                return next(context);
            });
            app.UseCloudflareForwardHeaderOptions(production, productionHost);
            app.Run(context => context.Response.WriteAsync(context.Connection.RemoteIpAddress.ToString()));
            await app.StartAsync();
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/")).StatusCode);
            client.DefaultRequestHeaders.Add("X-Real-IP", "104.16.1.1");
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);
            client.DefaultRequestHeaders.Add("X-Forwarded-For", "203.0.113.9");
            Assert.Equal("203.0.113.9", await client.GetStringAsync("/"));
        }
    }
}
