using System;

using Microsoft.Extensions.Hosting;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Service provider that lives for the whole app and is registered as a hosted service
    /// </summary>
    public interface IServiceProviderSingleton : IServiceProvider, IHostedService
    {
        /// <summary>
        /// The app's root service provider
        /// </summary>
        IServiceProvider ServiceProvider { get; }
    }
}
