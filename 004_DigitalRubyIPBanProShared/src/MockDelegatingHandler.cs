using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Mock delegation handler
    /// </summary>
    public class MockDelegatingHandler : DelegatingHandler
    {
        /// <summary>
        /// Add default mock
        /// </summary>
        /// <param name="services">Dependency injection services</param>
        /// <param name="name">Name to use for HTTP client to add mock for</param>
        public static void AddDefaultMock(IServiceCollection services, string name)
        {
            // The loopback base address only lets relative request URIs resolve. No request ever
            // leaves the process.
            services.AddHttpClient(name, (client) =>
            {
                client.BaseAddress = new Uri("http://127.0.0.1");
            }).AddHttpMessageHandler(() => new MockDelegatingHandler());
        }

		/// <summary>
		/// Hidden constructor so only this class can create instances of itself
		/// </summary>
        private MockDelegatingHandler()
        {
        }

        /// <summary>
        /// Send async mock handler
        /// </summary>
        /// <param name="request">HTTP request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>HTTP response</returns>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // base.SendAsync is never called, so every request gets 200 with an empty body and the
            // primary handler never sees it.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(string.Empty) });
        }
    }
}
