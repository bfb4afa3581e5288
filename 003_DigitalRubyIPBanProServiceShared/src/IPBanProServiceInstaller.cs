using System;
using System.IO;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared;

namespace DigitalRuby.IPBanProServiceShared
{
    /// <summary>
    /// Installer of the service with its web admin: besides what the base does, it writes the web admin's
    /// credentials (creds.txt) from -user and -password.
    /// </summary>
    public class IPBanProServiceInstaller : IPBanProInstallerBase
    {
        // the user name on the first line, the SHA-256 hex of the password on the second
        private const string CredsFileName = "creds.txt";

        /// <inheritdoc />
        protected override void OnShowArgsHelpCrossPlatform()
        {
            Console.WriteLine("-user=[UserName] : web admin user name, written with the password to {0} when both are given.", CredsFileName);
            Console.WriteLine("-password=[Password] : web admin password, its SHA-256 hex is written to {0}.", CredsFileName);
        }

        /// <inheritdoc />
        protected override void OnCustomInstallWindows()
        {
            WriteCreds();
        }

        /// <inheritdoc />
        protected override void OnCustomInstallLinux()
        {
            WriteCreds();
        }

        /// <summary>
        /// Runs after the files and the preserved files are copied and before the service starts, so the
        /// given credentials replace any kept ones and the service reads them on its first start.
        /// </summary>
        private void WriteCreds()
        {
            if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(Password))
            {
                return;
            }
            string credsFile = Path.Combine(DestinationPath, CredsFileName);
            Console.WriteLine("Writing credentials for user {0} to {1}...", UserName, credsFile);
            WriteFileText(credsFile, UserName + "\n" + Password.ToSHA256String() + "\n");
        }
    }
}
