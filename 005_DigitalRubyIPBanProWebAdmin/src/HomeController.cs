using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using System.IO;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// Every action requires an authenticated user unless marked AllowAnonymous; the rate limit
    /// applies per the attribute's own rules, 100 requests per 1000 ms.
    /// </summary>
    [RateLimit(publicWindowSeconds: 1, publicCount: 100, privateWindowSeconds: 1, privateCount: 100)]
    [Authorize]
    public class HomeController : ViewController
    {
        private readonly IServiceProviderSingleton provider;

        /// <summary>
        /// Address of the update server the clients ask for a version's download url, set by the host from its
        /// configuration (appsettings.json, UpdateServerUrl)
        /// </summary>
        public static string UpdateServerUrl { get; set; } = "https://updates.example";

        /// <summary>
        /// Issues the auth cookie. Remember-me makes it persistent for one month; otherwise it
        /// expires after one day and is not persistent.
        /// </summary>
        private async Task SignInInternal(string userName, string role, bool rememberMe)
        {
            ClaimsIdentity identity = new ClaimsIdentity(new Claim[]
            {
                new Claim(ClaimTypes.Name, userName),
                new Claim(ClaimTypes.Role, role)
            }, CookieAuthenticationDefaults.AuthenticationScheme);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
                new ClaimsPrincipal(identity),
                new AuthenticationProperties()
                {
                    ExpiresUtc = (rememberMe ? DateTime.UtcNow.AddMonths(1) : DateTime.UtcNow.AddDays(1)),
                    IsPersistent = rememberMe,
                    IssuedUtc = DateTime.UtcNow
                });
        }

        /// <summary>
        /// The API controller shares this request's ControllerContext and ViewData so its model state, user,
        /// HttpContext and view bag match this call.
        /// </summary>
        private APIController GetAPIController(IServiceProviderSingleton provider)
        {
            return new APIController(provider) { ControllerContext = ControllerContext, ViewData = ViewData };
        }

        /// <summary>
        /// Views read IsPersonalEdition unconditionally, so it is always set, falling back to false
        /// when the app service is not registered.
        /// </summary>
        private void SetPersonalEditionOnViewBag()
        {
            if (HttpContext.RequestServices.TryGetService(out IPBanProWebAdminBaseApp app))
            {
                ViewBag.IsPersonalEdition = app.IsPersonalEdition;
            }
            else
            {
                ViewBag.IsPersonalEdition = false;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">Service provider</param>
        public HomeController(IServiceProviderSingleton provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// OnActionExecuting event
        /// </summary>
        /// <param name="context">Action executing context</param>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Runs before every action so the view bag flag exists for all views, including Login.
            SetPersonalEditionOnViewBag();
            base.OnActionExecuting(context);
        }

        /// <summary>
        /// Index
        /// </summary>
        /// <param name="maxCount">Max events to return in recent activity</param>
        /// <param name="machine">Machine to filter events by or null for all machines</param>
        /// <returns>Result</returns>
        [HttpGet]
        public async Task<IActionResult> Index(int maxCount = 1000, string machine = null)
        {
            // Index renders the recent activity view directly rather than redirecting.
            return await RecentActivity(maxCount, machine);
        }

        /// <summary>
        /// Login
        /// </summary>
        /// <param name="returnUrl">Return url</param>
        /// <returns>Result</returns>
        [HttpGet, AllowAnonymous]
        public IActionResult Login(string returnUrl)
        {
            if (User.Identity.IsAuthenticated)
            {
                // Only local return urls are followed, so a crafted returnUrl cannot send a
                // signed-in user to another site.
                return Redirect(string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl) ? "/" : returnUrl);
            }

            return View("Login", new LoginModel { ReturnUrl = returnUrl });
        }

        /// <summary>
        /// Login
        /// </summary>
        /// <param name="login">Login attempt</param>
        /// <returns>Result</returns>
        [HttpPost, AllowAnonymous]
        public async Task<IActionResult> Login(LoginModel login)
        {
            // An already signed-in user posting the form is sent home without touching the
            // credential file.
            if (User.Identity.IsAuthenticated)
            {
                return Redirect("/");
            }

            if (string.IsNullOrWhiteSpace(login.UserName) || string.IsNullOrWhiteSpace(login.Password))
            {
                login.Error = true;
                login.Message = IPBanResources.UsernameOrPasswordIsBlank;
                return View("Login", login);
            }

            // The credential file sits next to the app binaries: first line is the user name,
            // second the SHA-256 hex of the password.
            string path = Path.Combine(AppContext.BaseDirectory, "creds.txt");
            // A missing file reports the same generic failure as a bad password, so the response
            // does not reveal the setup state.
            if (!System.IO.File.Exists(path))
            {
                login.Error = true;
                login.Message = IPBanResources.LoginFailed;
                return View("Login", login);
            }
            string[] lines = System.IO.File.ReadAllLines(path);
            // Fewer than two lines means no usable credential; extra lines are ignored.
            if (lines.Length < 2)
            {
                login.Error = true;
                login.Message = IPBanResources.LoginFailed;
                return View("Login", login);
            }

            // User name comparison is exact and case-sensitive; only the hash comparison ignores
            // case, so upper or lower hex in the file both match.
            if (login.UserName != lines[0] ||
                !login.Password.ToSHA256String().Equals(lines[1], StringComparison.OrdinalIgnoreCase))
            {
                login.Error = true;
                login.Message = IPBanResources.LoginFailed;
            }
            else
            {
                await SignInInternal(login.UserName, "Administrator", login.RememberMe);
                // The success is reported with the client address taken from the forwarded header
                // mode, which relies on the proxy setting that header.
                IPBanPlugin.IPBanLoginSucceeded(nameof(IPBanProWebAdmin), login.UserName, HttpContext.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.ForwardedHeader).ToString());
                // Same local-url rule as the GET Login; anything else goes to the root.
                if (string.IsNullOrWhiteSpace(login.ReturnUrl) || !Url.IsLocalUrl(login.ReturnUrl))
                {
                    return Redirect("/");
                }
                return Redirect(login.ReturnUrl);
            }

            // Reached only on a bad user name or password; blank input and file problems return
            // earlier without this failure report.
            IPBanPlugin.IPBanLoginFailed(nameof(IPBanProWebAdmin), login.UserName, HttpContext.GetRemoteIPAddress(IPBanProExtensionMethods.RemoteAddressMode.ForwardedHeader).ToString());
            return View("Login", login);
        }

        /// <summary>
        /// Logout admin
        /// </summary>
        /// <returns>Result</returns>
        [HttpGet]
        public async Task<IActionResult> Logout()
        {
            // Logout sets a static flag on the basic auth handler and clears the cookie issued at sign-in.
            BasicAuthenticationHandler.ForceLogout = true;
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Redirect("/");
        }

        /// <summary>
        /// Recent activity
        /// </summary>
        /// <param name="maxCount">Max events to return or 0 for all</param>
        /// <param name="machine">Machine to filter by or null for all</param>
        /// <returns>Result</returns>
        [HttpGet]
        public async Task<IActionResult> RecentActivity(int maxCount = 1000, string machine = null)
        {
            // The machine filter arrives as text and is converted to a long id; maxCount of 0
            // means all events.
            RecentActivityModel model = await GetAPIController(provider).RecentActivity(maxCount, machine.ToLongInvariant());
            return await this.ViewHackAsync(nameof(RecentActivity), model);
        }

        /// <summary>
        /// Machines
        /// </summary>
        /// <returns>Result</returns>
        [HttpGet]
        public async Task<IActionResult> Machines()
        {
            // This is the only action that disposes its API controller; the list is capped at 1000
            // machines.
            using var api = GetAPIController(provider);
            var model = await api.Machines(1000);
            return View(model);
        }

        /// <summary>
        /// Configuration
        /// </summary>
        /// <param name="message">Message or null for none</param>
        /// <returns>Result</returns>
        [HttpGet]
        public async Task<IActionResult> Settings(string message = null)
        {
            var model = await GetAPIController(provider).Settings(message);
            return View(model);
        }

        /// <summary>
        /// Configuration
        /// </summary>
        /// <param name="model">Settings</param>
        /// <returns>Result</returns>
        [HttpPost]
        public async Task<IActionResult> Settings(SettingsUpdateModel model)
        {
            // Flag enum check boxes are read from the raw form because model binding alone does
            // not combine them into NotificationFlags.
            model.SetEnumFlagsPropertyValue(m => m.Settings.NotificationFlags, Request.Form);
            return await GetAPIController(provider).Settings(model);
        }

        /// <summary>
        /// Machine info
        /// </summary>
        /// <param name="id">Machine id</param>
        /// <param name="delete">True to delete, false for get</param>
        /// <returns>Result</returns>
        [HttpGet]
        public async Task<IActionResult> Machine(long id, bool delete)
        {
            // A GET with delete=true removes the machine, so following such a link deletes without
            // a form post.
            if (delete)
            {
                await GetAPIController(provider).DeleteMachine(id);
                return RedirectToAction(nameof(Machines));
            }

            var model = await GetAPIController(provider).Machine(id);
            return View(model);
        }

        /// <summary>
        /// Update machine
        /// </summary>
        /// <param name="model">Machine model</param>
        /// <returns>Result</returns>
        [HttpPost]
        public async Task<IActionResult> Machine(MachineModel model)
        {
            return await GetAPIController(provider).Machine(model);
        }

        /// <summary>
        /// Delete machine
        /// </summary>
        /// <param name="machineGuid">Machine guid</param>
        /// <returns>Result</returns>
        [HttpPost]
        public async Task<IActionResult> DeleteMachine(string machineGuid)
        {
            // Deletes the machine by guid with its logins, then returns to the list.
            await GetAPIController(provider).Machine(machineGuid);
            return RedirectToAction(nameof(Machines));
        }

        /// <summary>
        /// About
        /// </summary>
        /// <returns>Result</returns>
        [HttpGet]
        public IActionResult About()
        {
            return View();
        }

        /// <summary>
        /// Tools
        /// </summary>
        /// <returns>Result</returns>
        [HttpGet]
        public IActionResult Tools()
        {
            return View();
        }

        /// <summary>
        /// IP address events
        /// </summary>
        /// <param name="id">Ip address</param>
        /// <param name="ipAddressLookup">Ip address from lookup control</param>
        /// <returns>Result</returns>
        [HttpGet]
        public async Task<IActionResult> IPAddressEvents(string id, string ipAddressLookup)
        {
            // The id from the route wins; the lookup box value is used only when the route id is
            // blank.
            if (string.IsNullOrWhiteSpace(id))
            {
                id = ipAddressLookup;
            }

            var model = await GetAPIController(provider).IPAddressEvents(id);
            return View(model);
        }

        /// <summary>
        /// Handle error pages 404, 500, etc.
        /// </summary>
        /// <param name="statusCode">The status code</param>
        [HttpGet]
        public IActionResult Error(int? statusCode)
        {
            // Present only when the exception handler re-executed the request; the full exception
            // text is shown.
            var feature = HttpContext.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerPathFeature>();
            if (feature != null) ViewBag.ErrorMessage = feature.Error.ToString();
            if (statusCode != null) ViewBag.StatusCode = statusCode.Value;
            var status = HttpContext.Features.Get<Microsoft.AspNetCore.Diagnostics.IStatusCodeReExecuteFeature>();
            // Status-code re-execution overwrites any exception message with a not-found message
            // built from the original path and query.
            if (status != null) ViewBag.ErrorMessage = $"Url '{status.OriginalPath + status.OriginalQueryString}' not found";
            return View("Error");
        }

        /// <summary>
        /// Update clients
        /// </summary>
        /// <param name="formValues">Dictionary with a version key, url-encoded, with version to upgrade to</param>
        [HttpPost]
        public IActionResult UpdateClients(Dictionary<string, string> formValues)
        {
            // Without a version value the post returns to the Tools page and nothing is queued.
            if (!formValues.TryGetValue("version", out string version))
            {
                return Redirect("/Tools");
            }
            var server = provider.GetRequiredService<WebSocketServer>();
            // The version is appended unencoded; {0} and {1} stay literal placeholders for each
            // client to fill with its operating system and CPU architecture.
            string url = UpdateServerUrl + "/Products/GetDownloadUrl?version=" + version +
                "&productName=ipbanprodatacenterclient&operatingSystem={0}&cpuArchitecture={1}";
            // The update message is queued on the websocket server for connected clients; the view
            // only confirms it was queued.
            server.QueueMessage(new Message
            {
                Name = "push_software_update",
                Data = new ValueModel<string>(url),
            }, 0);
            return View("SoftwareUpdateStarted");
        }
    }
}
