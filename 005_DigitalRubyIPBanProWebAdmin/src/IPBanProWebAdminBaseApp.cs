/*
 * Configures and runs the web admin host on top of IPBanProBaseApp. During service registration it
 * points the web admin database factory at the configured connection, registers the app itself and
 * its singleton handlers, notifiers, lookups and hosted background services, turns on Windows
 * authentication with a role-assigning claims transformer, and then creates the initial database.
 * Pipeline setup adds error pages for non-API requests, then the base pipeline, then websocket
 * middleware. That middleware uses the handler singleton from the container, which is disposed
 * when the app stops. Endpoints send /api paths to the API controller and everything else to Home.
 * Razor extension methods pick the main menu highlight and the message CSS class.
 */
using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

using System;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class IPBanProWebAdminBaseApp : IPBanProBaseApp
    {
        private IPBanProWebAdminWebSocketHandler webSocketHandler;

        public IPBanProWebAdminBaseApp()
        {
            // Set in the constructor, so the option is already in place when the base app later
            // calls the overridden configuration methods.
            Options.RequireServerUrl = true;
        }

        public void TruncateDatabase(bool confirm)
        {
            // When confirm is false this does nothing; when true, the database context is disposed
            // as the if block ends.
            if (confirm)
            {
                using IPBanProWebAdminDB db = Services.GetIPBanProWebAdminDB(false, false);
                db.Truncate(true);
            }
        }

        public bool IsPersonalEdition { get; set; }

        /// <summary>
        /// Gives every principal one role claim. An empty or whitespace name, or "anonymous" in any
        /// letter case (for example "ANONYMOUS"), becomes Guest. Any other name becomes
        /// Administrator.
        /// </summary>
        private class ClaimsTransformer : IClaimsTransformation
        {
            public async Task<System.Security.Claims.ClaimsPrincipal> TransformAsync(System.Security.Claims.ClaimsPrincipal principal)
            {
                var identity = (System.Security.Claims.ClaimsIdentity)principal.Identity;
                bool guest = string.IsNullOrWhiteSpace(identity.Name) || identity.Name.Equals("anonymous", StringComparison.OrdinalIgnoreCase);
                System.Security.Claims.Claim claim = new System.Security.Claims.Claim(identity.RoleClaimType, guest ? "Guest" : "Administrator");
                identity.AddClaim(claim);
                return await Task.FromResult(principal);
            }
        }

        protected override void OnConfigureServices(IServiceCollection services)
        {
            base.OnConfigureServices(services);
            // Assigned here, ahead of the database setup at the end of this method.
            IPBanProWebAdminDBExtensions.DatabaseFactory = DbContextFactory<IPBanProWebAdminDB>.CreateFromConfiguration(State.Configuration, "Data Source=IPBanProWebAdmin.sqlite");

            // add the main app
            services.AddSingleton((provider) => this);
            services.AddSingletonHostedServiceTypes<UserSettingsService>();

            // add services
            services.AddSingleton((provider) => new IPBanProWebAdminWebSocketHandler(Services));
            // Server and the ISettingsChangedListener registration below both resolve the one
            // handler singleton, so they share a single instance rather than creating new ones.
            services.AddSingleton((provider) => provider.GetRequiredService<IPBanProWebAdminWebSocketHandler>().Server);
            services.AddSingleton<ISettingsChangedListener>((provider) => provider.GetRequiredService<IPBanProWebAdminWebSocketHandler>());

            // add ip event handlers
            services.AddSingleton((provider) => new LocalDatabaseIPAddressHandler(Services));
            // LocalDatabaseIPAddressHandler and NotifyIPAddressHandler are each registered as
            // IIPAddressEventHandler, so resolving all handlers of that interface yields both.
            services.AddSingleton<IIPAddressEventHandler>((provider) => provider.GetRequiredService<LocalDatabaseIPAddressHandler>());
            services.AddSingleton((provider) => new NotifyIPAddressHandler(Services));
            services.AddSingleton<IIPAddressEventHandler>((provider) => provider.GetRequiredService<NotifyIPAddressHandler>());
            services.AddSingleton<SmtpSettingsNotifier>();
            // SmtpSettingsNotifier is registered once and exposed both as INotifier and as
            // ISettingsChangedListener.
            services.AddSingleton<INotifier>((provider) => provider.GetRequiredService<SmtpSettingsNotifier>());
            services.AddSingleton<ISettingsChangedListener>((provider) => provider.GetRequiredService<SmtpSettingsNotifier>());
            services.AddSingleton<IWhoisQuery>(new DefaultWhoisQuery(State.Configuration["WhoisServer"]));
            services.AddSingleton<ICountryPicker>(new CountryPickerService());
            // CloudApiUrl is copied even when the key is missing. UpdateServerUrl keeps its
            // current value when its key is absent.
            IPBanProAPI.BaseUrl = State.Configuration["CloudApiUrl"];
            HomeController.UpdateServerUrl = State.Configuration["UpdateServerUrl"] ?? HomeController.UpdateServerUrl;
            // The lambda reads CurrentSettings on each call, so lookups see the settings in force
            // at that moment, not those at registration.
            services.AddSingleton<IIPAddressLookup>(new IPBanProIPAddressLookup(() => IPBanProWebAdminDB.CurrentSettings));
            services.AddSingleton<IDnsLookup, DefaultDnsLookup>();

            services.AddSingletonHostedServiceTypes<IPBanProDBService>();
            services.AddSingletonHostedServiceTypes<CountryPickerServiceAutoUpdate>();
            services.AddSingletonHostedServiceTypes<BlacklistedCountryNotifier>(typeof(ISettingsChangedListener), typeof(IIPAddressEventHandler));
            services.AddSingletonHostedServiceTypes<NaughtyListNotifier>(typeof(ISettingsChangedListener));
            services.AddSingletonHostedServiceTypes<RecentBannedListNotifier>(typeof(ISettingsChangedListener));
            services.AddSingletonHostedServiceTypes<MachineMonitorService>();

            services.AddAuthentication("Windows");
            services.AddSingleton<IClaimsTransformation, ClaimsTransformer>();

            Logger.Warn("Initializing web admin database");
            using IPBanProWebAdminDB db = Services.GetIPBanProWebAdminDB(false, true);
            // Runs synchronously inside service configuration, so the database is prepared before
            // the host starts serving.
            db.SetupInitialDatabase(State.ServerUrl);
        }

        protected override void OnConfigure(IApplicationBuilder app)
        {
            // pages show errors and missing urls on the Error page; the api keeps its own status codes
            app.UseWhen(context => !context.Request.Path.StartsWithSegments("/api"), pages => pages.UseExceptionHandler("/Error")
                .UseStatusCodePagesWithReExecute("/Error", "?statusCode={0}"));
            base.OnConfigure(app);
            AddWebSocketMiddleware(app);
        }

        protected override void OnMapEndPoints(IEndpointRouteBuilder builder)
        {
            base.OnMapEndPoints(builder);
                // web admin
            builder.MapControllerRoute("api",
                "/api/{action}/{id?}", new { controller = "API" });
            builder.MapControllerRoute("home",
                "/{action=Index}/{id?}", new { controller = "Home" });
        }

        protected override void OnStopped()
        {
            base.OnStopped();
            // The handler is only resolved during OnConfigure, so it may still be null here.
            webSocketHandler?.Dispose();
        }

        private void AddWebSocketMiddleware(IApplicationBuilder app)
        {
            // Each websocket receive reads into a 256-byte buffer.
            WebSocketOptions webSocketOptions = new WebSocketOptions { ReceiveBufferSize = 256 };
            // Resolved from the container, so this is the same instance that Server and the
            // settings listener registrations hand out.
            webSocketHandler ??= app.ApplicationServices.GetRequiredService<IPBanProWebAdminWebSocketHandler>();
            app.UseWebSocketsMiddleware(webSocketOptions, webSocketHandler.GetWebSocketHandlers());
        }
    }

    public static class IPBanProWebAdminExtensionMethods
    {
        public static string[] GetHighlightsForMainMenu(this RazorPage page)
        {
            // Eight slots, with at most one set by the switch. Each value is appended to a menu
            // item's class list, hence the leading space. Slots 6 and 7 are never set here.
            string[] highlight = { "", "", "", "", "", "", "", "" };
            // A missing or non-string action leaves every slot empty.
            if (page.ViewContext.RouteData.Values["action"] is not string action)
            {
                return highlight;
            }
            switch (action)
            {
                case "RecentActivity":
                // RecentActivity and Index share the first menu item.
                case "Index":
                    highlight[0] = " highlighted";
                    break;
                case "Machines":
                    highlight[1] = " highlighted";
                    break;
                case "Settings":
                    highlight[2] = " highlighted";
                    break;
                case "Documentation":
                    highlight[3] = " highlighted";
                    break;
                case "Tools":
                    highlight[4] = " highlighted";
                    break;
                case "About":
                    highlight[5] = " highlighted";
                    break;
            }
            return highlight;
        }

        public static string ErrorMessageClass<T>(this RazorPage<T> page) where T : BaseModel
        {
            // A model with Error set gets "error-message"; every other model gets "message".
            return (page.Model.Error ? "error-message" : "message");
        }
    }
}
