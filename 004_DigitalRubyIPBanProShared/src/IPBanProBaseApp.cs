using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared.Services;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// An ASP.NET Core app: AppMain builds and runs the host, a subclass adds its services, middleware and routes
    /// </summary>
    public class IPBanProBaseApp
    {
        /// <summary>
        /// The scheme the apps make their default: it takes the Basic header or the sign-in cookie, whichever the caller brings
        /// </summary>
        private const string defaultScheme = "Windows";

        /// <summary>
        /// The scheme of BasicAuthenticationHandler (creds.txt)
        /// </summary>
        private const string basicScheme = "Basic";

        private readonly ServiceProviderSingleton services = new ServiceProviderSingleton();

        /// <summary>
        /// Options, set before AppMain runs the app
        /// </summary>
        public IPBanProBaseAppOptions Options { get; } = new IPBanProBaseAppOptions();

        /// <summary>
        /// The app's services; they resolve nothing until the host is built
        /// </summary>
        public IServiceProviderSingleton Services => services;

        /// <summary>
        /// Configuration and server url, known once AppMain has read the configuration
        /// </summary>
        public IPBanProBaseAppState State { get; } = new IPBanProBaseAppState();

        /// <summary>
        /// Register services: MVC with the views, authentication, the memory and response caches and the service provider singleton
        /// </summary>
        /// <param name="services">Services</param>
        protected virtual void OnConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IServiceProviderSingleton>(this.services);
            services.AddMemoryCache();
            services.AddResponseCaching();
            // installs a software update the app has downloaded once its status is READY
            services.AddSingletonHostedServiceTypes<SoftwareUpdateService>();
            services.AddControllersWithViews(options => options.ModelMetadataDetailsProviders.Add(new EmptyStringMetadataProvider())).AddApplicationParts();
            services.AddAuthorization();
            services.AddAuthentication()
                .AddCookie(options =>
                {
                    options.LoginPath = "/Login";
                    options.Events.OnRedirectToLogin = context =>
                    {
                        // api callers are told to authenticate, only a browser is sent to the login page
                        if (context.Request.Path.StartsWithSegments("/api"))
                        {
                            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                            context.Response.Headers.WWWAuthenticate = "Basic";
                        }
                        else
                        {
                            context.Response.Redirect(context.RedirectUri);
                        }
                        return Task.CompletedTask;
                    };
                })
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(basicScheme, null)
                .AddPolicyScheme(defaultScheme, defaultScheme, options =>
                {
                    options.ForwardDefaultSelector = SelectAuthenticationScheme;
                    options.ForwardChallenge = CookieAuthenticationDefaults.AuthenticationScheme;
                });
        }

        /// <summary>
        /// Set up the request pipeline up to authorization; a subclass adds its middleware after calling this
        /// </summary>
        /// <param name="app">App builder</param>
        protected virtual void OnConfigure(IApplicationBuilder app)
        {
            app.UseCloudflareForwardHeaderOptions(app.ApplicationServices.GetService<ICloudFlareIPAddressRangesSet>(),
                app.ApplicationServices.GetRequiredService<IWebHostEnvironment>());
            app.UseStaticFiles();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            // after authorization, so that only a caller let in gets a cached response
            app.UseResponseCaching();
        }

        /// <summary>
        /// Map the endpoints; a subclass maps its routes
        /// </summary>
        /// <param name="builder">Endpoint route builder</param>
        protected virtual void OnMapEndPoints(IEndpointRouteBuilder builder)
        {
        }

        /// <summary>
        /// Called when the host shuts down
        /// </summary>
        protected virtual void OnStopped()
        {
        }

        /// <summary>
        /// Build and run the host of an app until it shuts down. The configuration is appsettings.json beside the program,
        /// environment variables and the command line; the server url comes from --urls, or --server.urls as the installer writes it.
        /// </summary>
        /// <param name="args">Command line arguments</param>
        /// <param name="app">App to run</param>
        /// <returns>Task that ends when the app has stopped</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AppMain(string[] args, IPBanProBaseApp app)
        {
            // the program that calls in names the application: its assembly lists the parts (controllers, compiled views)
            // that MVC uses, also when a test host is the entry assembly
            return app.RunAsync(args, Assembly.GetCallingAssembly().GetName().Name);
        }

        private async Task RunAsync(string[] args, string applicationName)
        {
            // files beside the program (creds.txt, the database) are found whatever folder the program starts in
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ApplicationName = applicationName,
                ContentRootPath = AppContext.BaseDirectory
            });
            State.Configuration = builder.Configuration;
            string urls = builder.Configuration[WebHostDefaults.ServerUrlsKey];
            if (string.IsNullOrWhiteSpace(urls))
            {
                urls = builder.Configuration["server.urls"];
                if (!string.IsNullOrWhiteSpace(urls))
                {
                    builder.WebHost.UseUrls(urls);
                }
            }
            State.ServerUrl = urls?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
            if (Options.RequireServerUrl && string.IsNullOrWhiteSpace(State.ServerUrl))
            {
                throw new InvalidOperationException("A server url is required, pass --urls http://host:port");
            }
            Logger.Warn("Starting {0} on {1}", applicationName, State.ServerUrl);
            builder.Logging.ClearProviders();
            builder.Logging.AddProvider(new IPBanProLogProvider());
            OnConfigureServices(builder.Services);

            WebApplication host = builder.Build();
            services.ServiceProvider = host.Services;
            if (UnitTestDetector.Running)
            {
                // ViewHackAsync renders through this under tests
                RazorViewRenderer.Instance ??= new RazorViewRenderer(environment: host.Environment);
            }
            OnConfigure(host);
            OnMapEndPoints(host);
            host.Lifetime.ApplicationStarted.Register(() => OnRunning(host));
            // on the way down, before the server waits for open requests: a websocket request stays open until the app
            // closes it, and the server would wait for it until its shutdown timeout
            host.Lifetime.ApplicationStopping.Register(() =>
            {
                try
                {
                    OnStopped();
                    Options.Stopped?.Invoke(this);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error stopping app", ex);
                }
            });
            await host.RunAsync();
        }

        private void OnRunning(WebApplication host)
        {
            // with no url given or port 0, the url is the one the server got
            if (!Uri.TryCreate(State.ServerUrl, UriKind.Absolute, out Uri uri) || uri.Port == 0)
            {
                State.ServerUrl = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? State.ServerUrl;
            }
            Logger.Warn("Running on {0}", State.ServerUrl);
            try
            {
                Options.OnRunning(this);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in running handler", ex);
            }
        }

        /// <summary>
        /// A caller that sends a Basic header (the blocking service, api clients) is checked against creds.txt, a browser
        /// that signed in carries the cookie, and anyone else is left to BasicAuthenticationHandler, which lets everyone in
        /// as a guest when there is no creds.txt and refuses them otherwise
        /// </summary>
        private static string SelectAuthenticationScheme(HttpContext context)
        {
            if (context.Request.Headers.Authorization.Any(h => h.StartsWith("Basic ", StringComparison.Ordinal)))
            {
                return basicScheme;
            }
            if (context.Request.Cookies.ContainsKey(CookieAuthenticationDefaults.CookiePrefix + CookieAuthenticationDefaults.AuthenticationScheme))
            {
                return CookieAuthenticationDefaults.AuthenticationScheme;
            }
            return basicScheme;
        }
    }
}
