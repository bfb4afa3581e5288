using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProServiceShared;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProWebAdmin;

namespace DigitalRuby.IPBanProService
{
    /// <summary>
    /// Single entry point for both modes: install arguments run the installer, otherwise the web
    /// admin site and the blocking service run in one process.
    /// </summary>
    public class IPBanProServicePersonalApp : IPBanProWebAdminBaseApp
    {
        public static async Task Main(string[] args)
        {
            if (IPBanProInstallerBase.ShouldInstall(args))
            {
                // installer
                IPBanProServiceInstaller installer = new()
                {
                    ServiceName = "IPBanProPersonalEdition",
                    ServiceDescription = "IPBan Pro Personal Edition (c) 2019-Present Digital Ruby, LLC",
                    ServerUrl = "http://localhost:52664",
                    DestinationPath = (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "C:/Program Files/IPBanProPersonal" : "/opt/IPBanProPersonal"),
                    PreserveFiles = new string[] { "appsettings.json", "creds.txt", "*.sqlite", "custom.css", "custom.js" }
                };
                // The shortcut is created only after the installer run completes, and uses the
                // same server URL the installer was given; not after help, an update (which is given
                // no URL) or an uninstall.
                await installer.Run(args);
                if (!installer.Uninstall && !installer.UpdateOnly && !args.Intersect(new[] { "help", "-help", "-h" }, StringComparer.OrdinalIgnoreCase).Any())
                {
                    IPBanProInstallerBase.CreateUrlShortcutOnDesktop("IPBanPersonal", installer.ServerUrl);
                }
            }
            else
            {
                // service plus web page
                IPBanProServiceShared.IPBanProService service = new();
                IPBanProWebAdminBaseApp app = new() { IsPersonalEdition = true };

                // when the app loads, start the service
                app.Options.Running += (_app) =>
                {
                    // Config URLs are rewritten only once the site is running, because the actual
                    // server URL is known only then.
                    string ipBanConfigPath = Path.Combine(AppContext.BaseDirectory, "DigitalRuby.IPBan.dll.config");
                    IPBanProInstallerBase.ReplaceConfigUrls(ipBanConfigPath, _app.State.ServerUrl);
                    // Blocks the Running handler until the service has started.
                    service.StartAsync(CancellationToken.None).Sync();
                };

                // when the app stops, stop the service
                app.Options.Stopped = (_app) => { service.Stop(); };

                // start the service and wait for it to end
                await AppMain(args, app);
            }
        }
    }
}
