/*
 * Hosts the library's filters, results and middleware in a throwaway in-process web app on a
 * loopback port, then checks them over HTTP. The controllers expose one small action per
 * behaviour. StartAsync builds each app with a test's own services and middleware, maps these
 * controllers, starts it, and returns a client bound to the address actually chosen. That client
 * does not follow redirects, so tests can inspect 302 responses. The tests cover per-caller rate
 * limits, signed API keys, token redirects, JSON error responses, streamed results and a mocked
 * named HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Actions of a program that uses part 004's filters and results
    /// </summary>
    [Route("library")]
    public class LibraryController : Controller
    {
        /// <summary>
        /// The test below expects a limit of 2 for anonymous callers and 3 for signed-in callers.
        /// </summary>
        [HttpGet("limited"), RateLimit(60, 2, 60, 3)]
        public IActionResult Limited() => Content("ok");

        /// <summary>
        /// With zeros here, the test expects the request to pass even from an address that is over
        /// its limit elsewhere.
        /// </summary>
        [HttpGet("unlimited"), RateLimit(0, 0, 60, 0)]
        public IActionResult Unlimited() => Content("ok");

        /// <summary>
        /// Guarded by the API key filter that ApiKeyRefusesBadKeysPerAddress exercises.
        /// </summary>
        [HttpGet("key"), APIKey(true)]
        public IActionResult Key() => Content("ok");

        /// <summary>
        /// Guarded by the token filter, which takes its tokens from the registered ITokenService.
        /// </summary>
        [HttpGet("token"), Token(3600)]
        public IActionResult Tokened() => Content("ok");

        [HttpGet("status")]
        public IActionResult Status() => Content("ok");

        /// <summary>
        /// 404 is in the middleware's ignored list, so this response passes untouched with an empty
        /// body.
        /// </summary>
        [HttpGet("missing")]
        public IActionResult Missing() => NotFound();

        /// <summary>
        /// A 403 status code with no exception: the middleware still answers with JSON whose
        /// message is "Status: 403".
        /// </summary>
        [HttpGet("forbidden")]
        public IActionResult Forbidden() => StatusCode(403);

        /// <summary>
        /// The exception supplies both the 409 status and the JSON message.
        /// </summary>
        [HttpGet("conflict")]
        public IActionResult Taken() => throw new HttpStatusCodeException(409, "already there");

        /// <summary>
        /// Any other exception becomes a 500 carrying its message.
        /// </summary>
        [HttpGet("fail")]
        public IActionResult Fail() => throw new InvalidOperationException("broken");

        /// <summary>
        /// No ContentLength is set, and the test sees a Content-Length of 8, the byte count of
        /// "buffered".
        /// </summary>
        [HttpGet("stream")]
        public IActionResult Stream() => new DynamicStreamResult("text/plain", s => s.WriteAsync(Encoding.UTF8.GetBytes("buffered")).AsTask());

        /// <summary>
        /// ContentLength is given as 6, which is exactly the number of bytes written.
        /// </summary>
        [HttpGet("direct")]
        public IActionResult Direct() => new DynamicStreamResult("text/plain", s => s.WriteAsync(Encoding.UTF8.GetBytes("direct")).AsTask()) { ContentLength = 6 };
    }

    /// <summary>
    /// Api actions of such a program
    /// </summary>
    [Route("library/api"), APIControllerExceptionAttribute]
    public class LibraryApiController : Controller
    {
        /// <summary>
        /// The API's JSON message joins this message and the inner exception's message with a
        /// newline.
        /// </summary>
        [HttpGet("fail")]
        public IActionResult Fail() => throw new InvalidOperationException("api broken", new TimeoutException("db timeout"));
    }

    /// <summary>
    /// View actions of such a program
    /// </summary>
    [Route("library/view")]
    public class LibraryViewController : ViewController
    {
        /// <summary>
        /// Unlike the API controller, the test expects a plain 500 with an empty body here, not
        /// JSON.
        /// </summary>
        [HttpGet("fail")]
        public IActionResult Fail() => throw new InvalidOperationException("view broken");
    }

    public class WebFiltersTests
    {
        /// <summary>
        /// The token is an HMAC of the key and the current period number, so one key gets the same
        /// token throughout a period. A zero duration would throw a DivideByZeroException.
        /// </summary>
        private sealed class HourTokenService : ITokenService
        {
            /// <summary>
            /// The secret is random per instance, so a token only matches in the app whose service
            /// issued it.
            /// </summary>
            private readonly byte[] secret = RandomNumberGenerator.GetBytes(32);

            /// <summary>
            /// Integer division of UTC ticks gives the period number. With a one-hour duration,
            /// 10:15 and 10:59 share a token, and 11:00 starts a new one.
            /// </summary>
            public string GetToken(string key, TimeSpan duration) => Convert.ToBase64String(HMACSHA256.HashData(secret,
                Encoding.UTF8.GetBytes(key + "|" + DateTime.UtcNow.Ticks / duration.Ticks)));
        }

        private static async Task<(WebApplication, HttpClient)> StartAsync(Action<IServiceCollection> services, Action<WebApplication> pipeline = null)
        {
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the operating system pick a free port; the bound address is read back
            // once the app has started.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Clears the logging providers, so the host writes no logs during tests.
            builder.Logging.ClearProviders();
            builder.Services.AddMemoryCache();
            // Adds the controllers of this test assembly to the app's controllers.
            builder.Services.AddControllers().AddApplicationPart(typeof(LibraryController).Assembly);
            services(builder.Services);
            WebApplication app = builder.Build();
            // Test middleware is added before MapControllers, so it handles requests before any
            // action runs.
            pipeline?.Invoke(app);
            app.MapControllers();
            await app.StartAsync();
            // With port 0, the real URL only exists after StartAsync, so it is taken from the
            // server's address feature.
            string url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            // Redirects are not followed, so 302 responses can be checked. The 20-second timeout
            // stops a hung request from stalling the run.
            return (app, new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) });
        }

        /// <summary>
        /// Headers are set on each request rather than the client, so one client can act as
        /// different callers.
        /// </summary>
        private static Task<HttpResponseMessage> GetAsync(HttpClient client, string path, params (string, string)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            foreach (var (name, value) in headers)
            {
                request.Headers.Add(name, value);
            }
            return client.SendAsync(request);
        }

        /// <summary>
        /// Returns the first value of a response header, or null when the header is absent.
        /// </summary>
        private static string Header(HttpResponseMessage response, string name) =>
            response.Headers.TryGetValues(name, out var values) ? values.First() : null;

        /// <summary>
        /// Past the public count a caller gets 429 with the X-RateLimit headers, a signed-in caller has the private
        /// budget, a white listed one is never counted and a black listed one never reaches the action; a window of 0
        /// counts nothing.
        /// </summary>
        [Fact]
        public async Task RateLimitCountsPerCaller()
        {
            // The first callback marks a caller as black listed and the second as white listed,
            // both by test headers; the third argument is null.
            var (app, client) = await StartAsync(s => s.AddSingleton(new RateLimitParameters(
                c => Task.FromResult(c.Request.Headers.ContainsKey("X-Test-Black")),
                c => Task.FromResult(c.Request.Headers.ContainsKey("X-Test-White")), null)), a => a.Use((context, next) =>
                {
                    // Simulates sign-in: a request carrying X-Test-User gets an authenticated
                    // principal, which the filter gives the signed-in budget.
                    if (context.Request.Headers.ContainsKey("X-Test-User"))
                    {
                        context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "user") }, "test"));
                    }
                    return next(context);
                }));
            await using (app)
            {
                using (client)
                {
                    // Anonymous calls from the default address: Remaining goes 1, 0, -1 while
                    // Limit stays 2, and the third call gets 429.
                    for (int i = 1; i <= 3; i++)
                    {
                        var response = await GetAsync(client, "library/limited");
                        Assert.Equal(i <= 2 ? HttpStatusCode.OK : HttpStatusCode.TooManyRequests, response.StatusCode);
                        Assert.Equal((2 - i).ToString(CultureInfo.InvariantCulture), Header(response, "X-RateLimit-Remaining"));
                        Assert.Equal("2", Header(response, "X-RateLimit-Limit"));
                    }
                    for (int i = 1; i <= 4; i++)
                    {
                        // A separate forwarded address keeps these counts apart from the loop
                        // above; calls 1 to 3 pass and the fourth gets 429.
                        var response = await GetAsync(client, "library/limited", ("X-Test-User", "1"), ("X-Forwarded-For", "127.0.0.2"));
                        Assert.Equal(i <= 3 ? HttpStatusCode.OK : HttpStatusCode.TooManyRequests, response.StatusCode);
                        Assert.Equal("3", Header(response, "X-RateLimit-Limit"));
                    }
                    // No forwarded address is sent, so this comes from the address already over
                    // its limit, yet the white listed caller still passes with no rate headers.
                    var white = await GetAsync(client, "library/limited", ("X-Test-White", "1"));
                    Assert.Equal("ok", await white.Content.ReadAsStringAsync());
                    Assert.Null(Header(white, "X-RateLimit-Limit"));
                    // The black listed caller gets an empty body instead of "ok".
                    var black = await GetAsync(client, "library/limited", ("X-Test-Black", "1"), ("X-Forwarded-For", "127.0.0.3"));
                    Assert.Equal(string.Empty, await black.Content.ReadAsStringAsync());
                    // The default address is over its limit here, yet the zero-configured action
                    // still answers 200.
                    Assert.Equal(HttpStatusCode.OK, (await GetAsync(client, "library/unlimited")).StatusCode);
                }
            }
        }

        /// <summary>
        /// A request signed as IPBanProAPI signs passes; a missing or bad key and a stale timestamp get 400, and once an
        /// address has sent the most bad keys even its good requests are refused while other addresses still pass.
        /// </summary>
        [Fact]
        public async Task ApiKeyRefusesBadKeysPerAddress()
        {
            // Only "test-public" is accepted; NetworkCredential reads the key back as plain text
            // for the comparison.
            var (app, client) = await StartAsync(s => s.AddSingleton(new APIKeysParameters
            {
                ValidatePublicApiKey = key => Task.FromResult(new NetworkCredential(string.Empty, key).Password == "test-public")
            }));
            await using (app)
            {
                using (client)
                {
                    // Signs the millisecond Unix timestamp with HMAC-SHA256 under "test-private"
                    // as upper-case hex. It then sends the key, timestamp, signature and a chosen
                    // forwarded address.
                    Task<HttpResponseMessage> Send(string key, DateTimeOffset time, string address = "127.0.0.2")
                    {
                        string timestamp = time.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                        string signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("test-private"), Encoding.UTF8.GetBytes(timestamp)));
                        return GetAsync(client, "library/key", ("X-IPBAN-API-KEY", key), ("X-IPBAN-TIMESTAMP", timestamp),
                            ("X-IPBAN-SIGNATURE", signature), ("X-Forwarded-For", address));
                    }
                    var good = await Send("test-public", DateTimeOffset.UtcNow);
                    Assert.Equal("ok", await good.Content.ReadAsStringAsync());
                    // A request with no key headers at all is a bad request.
                    Assert.Equal(HttpStatusCode.BadRequest, (await GetAsync(client, "library/key")).StatusCode);
                    Assert.Equal(HttpStatusCode.BadRequest, (await Send("wrong", DateTimeOffset.UtcNow)).StatusCode);
                    // A timestamp six minutes old is refused as stale, even though the key is
                    // right.
                    Assert.Equal(HttpStatusCode.BadRequest, (await Send("test-public", DateTimeOffset.UtcNow.AddMinutes(-6))).StatusCode);
                    // The good key still passes after the two bad requests above.
                    Assert.Equal(HttpStatusCode.OK, (await Send("test-public", DateTimeOffset.UtcNow)).StatusCode);
                    Assert.Equal(HttpStatusCode.BadRequest, (await Send("wrong", DateTimeOffset.UtcNow)).StatusCode);
                    Assert.Equal(HttpStatusCode.BadRequest, (await Send("test-public", DateTimeOffset.UtcNow)).StatusCode);
                    Assert.Equal(HttpStatusCode.OK, (await Send("test-public", DateTimeOffset.UtcNow, "127.0.0.3")).StatusCode);
                }
            }
        }

        /// <summary>
        /// A request without the token is redirected, uncached, to the same url with a fresh token, which then passes;
        /// under a path base the url keeps it.
        /// </summary>
        [Fact]
        public async Task TokenRedirectsToFreshToken()
        {
            // UsePathBase comes before UseRouting, so /base is stripped before the route is
            // matched and is kept for building URLs.
            var (app, client) = await StartAsync(s => s.AddSingleton<ITokenService>(new HourTokenService()), a =>
            {
                a.UsePathBase("/base");
                a.UseRouting();
            });
            await using (app)
            {
                using (client)
                {
                    // The stale token=old is replaced, and page=2 is kept in front of the fresh
                    // token.
                    var redirect = await GetAsync(client, "library/token?page=2&token=old");
                    Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
                    // The redirect must carry no-store, so a cache cannot replay a token-bearing
                    // location.
                    Assert.Contains("no-store", redirect.Headers.CacheControl.ToString());
                    string location = redirect.Headers.Location.OriginalString;
                    Assert.StartsWith("/library/token?page=2&token=", location);
                    Assert.DoesNotContain("old", location);
                    // Following the Location with its fresh token reaches the action.
                    Assert.Equal("ok", await (await GetAsync(client, location)).Content.ReadAsStringAsync());
                    // Under the path base, the location keeps /base, and the token becomes the
                    // only query parameter.
                    Assert.StartsWith("/base/library/token?token=", (await GetAsync(client, "base/library/token")).Headers.Location.OriginalString);
                }
            }
        }

        /// <summary>
        /// Behind GlobalExceptionMiddleware errors come back as JSON with their status codes, ignored codes are left
        /// alone; api actions get their JSON from the exception attribute; a view's error is not turned into JSON.
        /// </summary>
        [Fact]
        public async Task ExceptionsBecomeJsonErrors()
        {
            // The cast makes UseMiddleware pass the list of ignored status codes to the
            // middleware's constructor; here only 404 is ignored.
            var (app, client) = await StartAsync(s => { }, a => a.UseMiddleware<GlobalExceptionMiddleware>((IEnumerable<int>)new[] { 404 }));
            await using (app)
            {
                using (client)
                {
                    // Checks the status and the exact body, and JSON bodies must also be labelled
                    // application/json.
                    async Task Expect(string path, HttpStatusCode status, string body)
                    {
                        var response = await GetAsync(client, path);
                        Assert.Equal(status, response.StatusCode);
                        Assert.Equal(body, await response.Content.ReadAsStringAsync());
                        if (body.StartsWith('{'))
                        {
                            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
                        }
                    }
                    await Expect("library/status", HttpStatusCode.OK, "ok");
                    await Expect("library/conflict", HttpStatusCode.Conflict, "{\"message\":\"already there\",\"error\":true}");
                    await Expect("library/fail", HttpStatusCode.InternalServerError, "{\"message\":\"broken\",\"error\":true}");
                    await Expect("library/forbidden", HttpStatusCode.Forbidden, "{\"message\":\"Status: 403\",\"error\":true}");
                    await Expect("library/missing", HttpStatusCode.NotFound, string.Empty);
                    // JsonConvert.ToString quotes and escapes the joined text, so the newline is
                    // expected in its JSON-escaped form.
                    await Expect("library/api/fail", HttpStatusCode.InternalServerError,
                        "{\"message\":" + Newtonsoft.Json.JsonConvert.ToString("api broken" + Environment.NewLine + "db timeout") + ",\"error\":true}");
                    await Expect("library/view/fail", HttpStatusCode.InternalServerError, string.Empty);
                }
            }
        }

        /// <summary>
        /// DynamicStreamResult sends what its executor writes, buffered with its length or straight with the given one.
        /// </summary>
        [Fact]
        public async Task DynamicStreamResultSendsWrittenBytes()
        {
            var (app, client) = await StartAsync(s => { });
            await using (app)
            {
                using (client)
                {
                    var buffered = await GetAsync(client, "library/stream");
                    // The buffered result sends a Content-Length equal to the 8 bytes its executor
                    // wrote.
                    Assert.Equal(8, buffered.Content.Headers.ContentLength);
                    Assert.Equal("buffered", await buffered.Content.ReadAsStringAsync());
                    var direct = await GetAsync(client, "library/direct");
                    Assert.Equal("text/plain", direct.Content.Headers.ContentType.MediaType);
                    Assert.Equal("direct", await direct.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>
        /// A named client given the default mock answers every request with an empty 200 without any server.
        /// </summary>
        [Fact]
        public async Task DefaultMockAnswersWithoutServer()
        {
            var services = new ServiceCollection();
            // Registers a named client "mocked" whose handler answers by itself, with no server
            // involved.
            MockDelegatingHandler.AddDefaultMock(services, "mocked");
            using ServiceProvider provider = services.BuildServiceProvider();
            // The client is resolved by the same name that was passed to AddDefaultMock.
            HttpClient client = provider.GetRequiredService<IHttpClientFactory>().CreateClient("mocked");
            var response = await client.GetAsync("anything/at/all");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(string.Empty, await response.Content.ReadAsStringAsync());
        }
    }
}
