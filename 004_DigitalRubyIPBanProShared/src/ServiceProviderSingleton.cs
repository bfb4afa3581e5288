using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Inject to get access to more powerful service provider methods - you must be sure to not hold on to this object
    /// </summary>
    /// <seealso cref="IHostedService" />
    public class ServiceProviderSingleton : IServiceProviderSingleton
    {
        /// <inheritdoc />
        public IServiceProvider ServiceProvider { get; internal set; }

        /// <inheritdoc />
        public object GetService(Type serviceType)
        {
            // Returns null instead of throwing when the inner provider has not been assigned yet.
            return ServiceProvider?.GetService(serviceType);
        }

        /// <summary>
        /// The hosted service hooks do nothing; the class only forwards lookups to the inner
        /// provider.
        /// </summary>
        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
