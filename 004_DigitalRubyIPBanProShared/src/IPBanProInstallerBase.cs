/*
 * Installs, updates or removes the service from the command line on Windows and Linux. Run shows
 * help and returns early when asked; otherwise ParseArgs fills and checks the properties,
 * DeleteService stops the existing install and either removes it or prepares it, and, unless this
 * is an uninstall, InstallService copies the running app's files and creates or restarts the
 * service. Files named by PreserveFiles survive an update or reinstall: they are copied from
 * DestinationPath to a temp folder before the folder changes, then copied back after the new files
 * land. Subclasses extend the flow through the virtual On* hooks and the UpdatePreserveFiles and
 * Success callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared.Services;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Common installer for IPBan all platforms
    /// </summary>
    public class IPBanProInstallerBase
    {
        /// <summary>
        /// Preserved files are staged in this fixed temp folder between PrepareForUpdate and
        /// CopyFilesToDestination. CopyFilesToDestination deletes the folder when it finishes, an uninstall too.
        /// </summary>
        private readonly string preserveTempPath = Path.Combine(OSUtility.Instance.TempFolder, "ipban_preserve");

        /// <summary>
        /// Probable no service needed if no url.
        /// </summary>
        public bool NoServiceIfNoServerUrl { get; set; }

        /// <summary>
        /// Service name
        /// </summary>
        public string ServiceName { get; set; } = "IPBanProService";

        /// <summary>
        /// Service description
        /// </summary>
        public string ServiceDescription { get; set; } = "IPBan Pro (c) 2018 Digital Ruby, LLC";

        /// <summary>
        /// Service arguments
        /// </summary>
        public string[] ServiceArguments { get; set; } = new string[0];

        /// <summary>
        /// Destination path for the service
        /// </summary>
        public string DestinationPath { get; set; } = (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "C:/Program Files/IPBanPro" : "/opt/IPBanPro");

        /// <summary>
        /// Server url service should connect to or none
        /// </summary>
        public string ServerUrl { get; set; } = ServerUrlNone;

        /// <summary>
        /// Update files in place from existing installation
        /// </summary>
        public bool UpdateOnly { get; private set; }

        /// <summary>
        /// Files to preserve during an upgrade
        /// </summary>
        public string[] PreserveFiles { get; set; } = new string[0];

        /// <summary>
        /// Auth user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Auth password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Action to update preserve files
        /// </summary>
        public Action<IPBanProInstallerBase> UpdatePreserveFiles { get; set; }

        /// <summary>
        /// Action on success of install, prior to starting the service. Can use this to write config files if needed.
        /// </summary>
        public Action<IPBanProInstallerBase> Success { get; set; }

        /// <summary>
        /// Whether to uninstall
        /// </summary>
        public bool Uninstall { get; private set; }

        /// <summary>
        /// Whether to set the program to interactive
        /// </summary>
        public bool Interactive { get; private set; }

        /// <summary>
        /// Whether to use a lock file for updates that are already running in place
        /// </summary>
        public string LockFile { get; private set; }

        /// <summary>
        /// Previous (prior to upgrade) command line arguments passed to the program
        /// </summary>
        public string[] Args { get; private set; }

        /// <summary>
        /// Well-known server url of none
        /// </summary>
        public const string ServerUrlNone = "none";

        /// <summary>
        /// SC.exe
        /// </summary>
        public const string SCProgramLocation = @"c:\windows\system32\sc.exe";

        /// <summary>
        /// Secedit.exe
        /// </summary>
        public const string SecEditProgramLocation = @"c:\windows\system32\secedit";

        /// <summary>
        /// Shared retry settings passed to the retry helpers: the wait in milliseconds between
        /// tries and the number of tries. Some calls use a 200 ms wait instead.
        /// </summary>
        private const int retryMilliseconds = 1000;
        private const int retryCount = 10;

        /// <summary>
        /// Writes text for subclasses and retries with no upper bound. Each pass already gets
        /// retryCount tries from FileWriteAllTextWithRetry. If that still throws, the loop sleeps
        /// retryMilliseconds and starts another pass, so the method returns only once the write
        /// succeeds.
        /// </summary>
        protected void WriteFileText(string file, string text)
        {
            while (true)
            {
                try
                {
                    IPBanCore.ExtensionMethods.FileWriteAllTextWithRetry(file, text, retryMilliseconds, retryCount);
                    break;
                }
                catch
                {
                    // file locked, wait and retry later
                    Thread.Sleep(retryMilliseconds);
                }
            }
        }

        /// <summary>
        /// Uses the same unbounded retry as WriteFileText, but each pass makes a single attempt.
        /// The parent folder is created first, so a new subfolder in the path does not make every
        /// attempt fail.
        /// </summary>
        protected void WriteFileBytes(string file, byte[] bytes)
        {
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, bytes);
                    break;
                }
                catch
                {
                    // file locked, wait and retry later
                    Thread.Sleep(retryMilliseconds);
                }
            }
        }

        private IEnumerable<string> GetPreserveFiles(string rootDir)
        {
            foreach (string file in PreserveFiles)
            {
                if (file.Contains('*'))
                {
                    string dir = Path.Combine(rootDir, Path.GetDirectoryName(file));
                    if (Directory.Exists(dir))
                    {
                        string searchPattern = Path.GetFileName(file);
                        foreach (string part in Directory.EnumerateFiles(dir, searchPattern, SearchOption.TopDirectoryOnly))
                        {
                            yield return part;
                        }
                    }                    
                }
                else if (File.Exists(Path.Combine(rootDir, file)))
                {
                    yield return Path.Combine(rootDir, file);
                }
            }
        }

        /// <summary>
        /// Copies each preserved file under sourceDir to the same relative path under destDir. It
        /// is used in both directions: from DestinationPath to the temp folder in PrepareForUpdate,
        /// and back again in CopyFilesToDestination. Both folders are created up front, so they
        /// exist even when nothing matches.
        /// </summary>
        private void CopyPreserveFiles(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(sourceDir);
            Directory.CreateDirectory(destDir);
            foreach (string fullPath in GetPreserveFiles(sourceDir))
            {
                // The relative part is the full path with the sourceDir prefix removed and
                // separators trimmed. With sourceDir /opt/IPBanPro and file
                // /opt/IPBanPro/logs/a.txt, it is logs/a.txt, which is copied to
                // destDir/logs/a.txt.
                string destPath = Path.Combine(destDir, fullPath.Substring(sourceDir.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Console.WriteLine("Copying preserved file from {0} to {1}...", fullPath, destPath);
                IPBanCore.ExtensionMethods.FileCopyWithRetry(fullPath, destPath, retryMilliseconds, retryCount);
            }
        }

        /// <summary>
        /// Performs a full removal. PrepareForUpdate runs first, so the write-access check passes
        /// and preserved files are saved to the temp folder before the whole destination folder is
        /// deleted. A reinstall later restores those files; an uninstall discards them.
        /// </summary>
        private void RemoveDestinationPath()
        {
            PrepareForUpdate();
            Console.WriteLine("Removing folder {0}", DestinationPath);
            IPBanCore.ExtensionMethods.DirectoryDeleteWithRetry(DestinationPath, retryMilliseconds, retryCount);
        }

        /// <summary>
        /// Readies DestinationPath for changes and saves the preserved files. On Windows, if the
        /// folder already exists, an app_offline.htm page is written before the access check. If
        /// the check still fails after all retries, it becomes an ApplicationException telling the
        /// user to stop the service, and the preserved files are not copied.
        /// </summary>
        private void PrepareForUpdate()
        {
            if (OSUtility.Instance.IsWindows && Directory.Exists(DestinationPath))
            {
                Console.WriteLine("Writing app_offline.htm file...");

                // put up app_offline.htm
                File.WriteAllText(Path.Combine(DestinationPath, "app_offline.htm"), "<html><body>... Under maintenance ...</body></html>");

                // 2.5 sec should be plenty of time to take down the app
                Thread.Sleep(2500);
            }

            try
            {
                // The check runs under Retry: retryCount tries, retryMilliseconds apart. Creating
                // the folder first lets a fresh install pass. Without LockFile, the folder is
                // renamed away and back, which throws if the folder cannot be moved (for example
                // on Windows while files in it are held open). With LockFile, only that file is
                // renamed away and back, and the folder stays in place.
                IPBanCore.ExtensionMethods.Retry(() =>
                {
                    // write access check
                    Directory.CreateDirectory(DestinationPath);
                    if (string.IsNullOrWhiteSpace(LockFile))
                    {
                        // easy - rename a folder
                        string tmp = DestinationPath + "__TMP__";
                        Directory.Move(DestinationPath, tmp);
                        Directory.Move(tmp, DestinationPath);
                    }
                    else
                    {
                        // rename the lock file
                        string lockFileTmp = LockFile + "__TMP__";
                        File.Move(LockFile, lockFileTmp);
                        File.Move(lockFileTmp, LockFile);
                    }
                }, retryMilliseconds, retryCount);
            }
            catch (Exception ex)
            {
                if (OSUtility.Instance.IsWindows)
                {
                    throw new ApplicationException("Failed to acquire write access to folder " + DestinationPath + ", please ensure your service or IIS website is stopped", ex);
                }
                else
                {
                    throw new ApplicationException("Failed to acquire write access to folder " + DestinationPath + ", please ensure your service is stopped", ex);
                }
            }

            // copy preserve files to temp
            CopyPreserveFiles(DestinationPath, preserveTempPath);
        }

        /// <summary>
        /// Brings the install back online at the end of InstallService. It deletes app_offline.htm
        /// with a 200 ms wait between tries. Only if the software update status file exists does it
        /// overwrite that file with the completed status.
        /// </summary>
        private void RemoveAppOfflineFile()
        {
            IPBanCore.ExtensionMethods.FileDeleteWithRetry(Path.Combine(DestinationPath, "app_offline.htm"), 200, retryCount);
            if (File.Exists(SoftwareUpdateService.UpdateStatusFileRootDir))
            {
                Logger.Warn("Software update complete, marking status as completed");
                File.WriteAllText(SoftwareUpdateService.UpdateStatusFileRootDir, SoftwareUpdateService.StatusCompleted);
            }
        }

        /// <summary>
        /// Applies each key=value argument to the properties, then validates them. Keys are matched
        /// after ParseArg strips dashes and lowercases them, so -D=x and --destination=x both set
        /// DestinationPath. Unknown keys fall through the switch untouched and are left to
        /// OnParseArgs. A later duplicate overwrites an earlier one.
        /// </summary>
        private void ParseArgs(string[] args)
        {
            foreach (string arg in args)
            {
                ParseArg(arg, out string key, out string value);

                switch (key)
                {
                    case "update":
                        // Boolean flags treat an empty value as true, so -update alone turns
                        // updating on. Any other value goes through bool.Parse, which throws on
                        // anything but true or false (any case), and Run then fails with an
                        // ApplicationException.
                        UpdateOnly = (value.Length == 0 || bool.Parse(value));
                        break;

                    case "d":
                    case "destination":
                        DestinationPath = value;
                        break;

                    case "e":
                    case "description":
                        ServiceDescription = value;
                        break;

                    // The help and install keys are accepted here with no effect. Help is handled
                    // in Run before parsing, and install only matters to ShouldInstall.
                    case "h":
                    case "help":
                        break;

                    case "i":
                    case "interactive":
                        Interactive = (value.Length == 0 || bool.Parse(value));
                        break;

                    case "install":
                        break;

                    case "s":
                    case "name":
                        ServiceName = value;
                        break;

                    case "u":
                    case "uninstall":
                    case "deleteonly":
                        Uninstall = (value.Length == 0 || bool.Parse(value));
                        break;

                    case "v":
                    case "serverurl":
                        ServerUrl = value;
                        break;

                    case "user":
                        // The user, password and lockfile values are trimmed of surrounding
                        // whitespace; all other values are kept exactly as given.
                        UserName = value.Trim();
                        break;

                    case "password":
                        Password = value.Trim();
                        break;

                    case "lockfile":
                        LockFile = value.Trim();
                        break;
                }
            }

            // The subclass hook runs after the built-in keys are applied and before validation, so
            // it can still change ServerUrl, ServiceName or the flags checked next.
            OnParseArgs(args);

            if (Uninstall && UpdateOnly)
            {
                throw new InvalidOperationException("Cannot specify Uninstall and UpdateOnly together");
            }
            else if (!Uninstall && !UpdateOnly && ServerUrl != ServerUrlNone)
            {
                if (!(Uri.TryCreate(ServerUrl, UriKind.Absolute, out Uri _)))
                {
                    throw new InvalidDataException("You must specify the server url to connect to using -v=http://serverurl:port");
                }

                // the client service has a crash bug if you try to use urls since the urls config doesn't work
                // so just use the service arguments to avoid issue, the crash issue does not occur on the server
                ServiceArguments = ServiceArguments.Concat(new string[] { "--server.urls", ServerUrl }).ToArray();
            }
            // ServiceName must be one or more word characters. This rejects any whitespace, so the
            // name needs no quoting in the sc and systemctl command lines built later.
            if (!Regex.IsMatch(ServiceName, @"^\w+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                throw new ArgumentException("Service name must contain only letters and underscores");
            }

            // remove whitespaces from the service name
            ServiceName = Regex.Replace(ServiceName, @"\s+", string.Empty);

            // Runs last so the callback sees the final parsed values, such as DestinationPath,
            // when it sets PreserveFiles.
            UpdatePreserveFiles?.Invoke(this);
        }

        /// <summary>
        /// Prints usage. Run calls this before ParseArgs, so the defaults shown are the property
        /// values set by the caller, not values from the command line. Platform help comes from the
        /// virtual hooks, with the cross-platform hook first.
        /// </summary>
        private void ShowArgsHelp()
        {
            Console.WriteLine("{0} Installer, (c) 2019-Present Digital Ruby, LLC - https://ipban.example", ServiceName);
            Console.WriteLine("To install, use -install argument.");
            Console.WriteLine("Separate args by key=value pairs. Put quotes around any pair with a space in it.");
            Console.WriteLine("-s=[ServiceName] : override the service name when installing. Default: '{0}'.", ServiceName);
            Console.WriteLine("-e=[ServiceDescription] : override the service description when installing. Default: '{0}'.", ServiceDescription);
            Console.WriteLine("-d=[DestinationPath] : the path to install to. Default: '{0}'.", DestinationPath);
            Console.WriteLine("-i=[Interactive] : true or false, whether to require key press to exit installer process. Default: '{0}'.", Interactive);
            Console.WriteLine("-u=[UninstallOnly] : true or false, whether to uninstall only and not reinstall. Default: '{0}'", Uninstall);
            Console.WriteLine("-v=[ServerUrl] : url to communicate with a server. Can be '{0}' if not using a server. Default: '{1}'", ServerUrlNone, ServerUrl);
            Console.WriteLine("-update=true : whether to update files in place only (true) or to do a full re-install (false). Default: '{0}'", UpdateOnly);
            OnShowArgsHelpCrossPlatform();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Console.WriteLine("Windows specific parameters...");
                OnShowArgsHelpWindows();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                OnShowArgsHelpLinux();
            }
            Console.WriteLine("-help : show this help screen.");
            Console.WriteLine("Note: For true/false parameters, a blank value will be considered true, for example -i for interactive true.");
            Console.WriteLine();
        }

        /// <summary>
        /// Builds the executable path under DestinationPath from the entry assembly's file name. On
        /// Windows every ".dll" in the name becomes ".exe" (Foo.dll becomes Foo.exe); elsewhere it
        /// is removed (Foo.dll becomes Foo).
        /// </summary>
        private string GetServiceFullPath()
        {
            string fileName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                fileName = fileName.Replace(".dll", ".exe", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                fileName = fileName.Replace(".dll", string.Empty, StringComparison.OrdinalIgnoreCase);
            }
            return Path.Combine(DestinationPath, fileName);
        }

        /// <summary>
        /// Copies every file under the running app's base folder, subfolders included, to the same
        /// relative path under DestinationPath, and passes each copied file to OnProcessFile. The
        /// finally block runs even if a copy throws: it copies the preserved files from the temp
        /// folder back over the new copies, then deletes the temp folder, even when PreserveFiles
        /// is empty.
        /// </summary>
        private void CopyFilesToDestination()
        {
            Console.WriteLine("------------------------------------------------------------");
            Console.WriteLine("Installing to directory {0}...", DestinationPath);
            Console.WriteLine("------------------------------------------------------------");
            int count = 0;

            try
            {
                Console.WriteLine("Copying files to {0}...", DestinationPath);
                foreach (string sourceFile in Directory.GetFiles(AppContext.BaseDirectory, "*.*", SearchOption.AllDirectories))
                {
                    // For base folder /tmp/setup/ and file /tmp/setup/x/y.json, the relative path
                    // is x/y.json.
                    string relativeFile = sourceFile.Substring(AppContext.BaseDirectory.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string destFile = Path.Combine(DestinationPath, relativeFile);
                    IPBanCore.ExtensionMethods.FileCopyWithRetry(sourceFile, destFile, 200, retryCount);
                    OnProcessFile(destFile);
                    count++;
                }
            }
            finally
            {
                // in case something wrong happens, make sure we always copy preserve files over
                if (PreserveFiles.Length > 0)
                {
                    CopyPreserveFiles(preserveTempPath, DestinationPath);
                }
                IPBanCore.ExtensionMethods.DirectoryDeleteWithRetry(preserveTempPath, 200, retryCount);
            }

            Console.WriteLine("Copied {0} files to {1}", count, DestinationPath);
        }

        /// <summary>
        /// Registers the Windows service through sc.exe. sc create sets up its own process with
        /// delayed automatic start and the executable as binPath. sc failure then restarts it 60000
        /// ms after each of the first three failures, resetting the failure count after 9999
        /// seconds. Any service arguments go one per line into args.txt beside the executable
        /// rather than into binPath.
        /// </summary>
        private void CreateServiceWindows()
        {
            const int serviceExists = 1073;

            string serviceFullPath = GetServiceFullPath();

            // create the service
            string argsPath = Path.Combine(Path.GetDirectoryName(serviceFullPath), "args.txt");
            Console.WriteLine("Creating Windows service {0} at {1}...", ServiceName, serviceFullPath);
            if (ServiceArguments != null && ServiceArguments.Length > 0)
            {
                File.WriteAllLines(argsPath, ServiceArguments);
            }
            // binPath is wrapped in escaped quotes, so a path containing spaces, such as the
            // default under Program Files, stays one quoted path. The create call passes the
            // serviceExists code along with 0 to StartProcessAndWait.
            OSUtility.Instance.StartProcessAndWait(SCProgramLocation,
                "create \"" + ServiceName + "\" type= own start= delayed-auto binPath= \"\\\"" + serviceFullPath + "\\\"\" DisplayName= \"" + ServiceName + "\"",
                0, serviceExists);

            OSUtility.Instance.StartProcessAndWait(SCProgramLocation,
                "failure \"" + ServiceName + "\" reset= 9999 actions= \"restart/60000/restart/60000/restart/60000\"");
        }

        /// <summary>
        /// Starts the service once with sc start; unlike the static StartService, this path does
        /// not retry.
        /// </summary>
        private void StartWindowsService()
        {
            Console.WriteLine("Starting service {0}...", ServiceName);
            OSUtility.Instance.StartProcessAndWait(SCProgramLocation, "start " + ServiceName, 0);
        }

        private void SetWindowsServiceDescription()
        {
            Console.WriteLine("Setting description for service {0}...", ServiceName);
            // ServiceDescription is quoted because it can contain spaces; the name needs no quotes
            // after ParseArgs has checked it.
            OSUtility.Instance.StartProcessAndWait(SCProgramLocation, "description " + ServiceName + " \"" + ServiceDescription + "\"", 0);
        }

        /// <summary>
        /// Windows teardown, run before every install. The service is always stopped. For an
        /// update, only PrepareForUpdate runs, so files can be overwritten in place. Otherwise the
        /// service is deleted, leftover processes with the service's name are killed, and the
        /// destination folder is removed.
        /// </summary>
        private void DeleteServiceWindows()
        {
            StopService(ServiceName);
            if (UpdateOnly)
            {
                PrepareForUpdate();
            }
            else
            {
                DeleteService(ServiceName);

                // kill any remaining service processes
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(ServiceName))
                {
                    try
                    {
                        // The current process is skipped so the installer never kills itself.
                        // Errors from processes that already exited or cannot be killed are
                        // ignored.
                        if (process.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                        {
                            process.Kill();
                        }
                    }
                    catch
                    {
                    }
                }

                // delete the directory, we are doing a full uninstall
                RemoveDestinationPath();
            }
        }

        /// <summary>
        /// Windows install order: files first, then the subclass hook and the Success callback, so
        /// config written there is in place before the service starts. If NoServiceIfNoServerUrl is
        /// set and ServerUrl is none, the service is not touched. Otherwise an update restarts the
        /// existing service, and a full install creates, describes and starts it.
        /// </summary>
        private void InstallWindows()
        {
            CopyFilesToDestination();

            OnCustomInstallWindows();

            Success?.Invoke(this);

            if (UpdateOnly)
            {
                if (!NoServiceIfNoServerUrl || ServerUrl != ServerUrlNone)
                {
                    StartService(ServiceName);
                }
            }
            else
            {
                if (!NoServiceIfNoServerUrl || ServerUrl != ServerUrlNone)
                {
                    CreateServiceWindows();
                    SetWindowsServiceDescription();
                    StartWindowsService();
                }
            }
        }

        /// <summary>
        /// Linux teardown, like the Windows one but without killing processes: stop, then either
        /// prepare for an in-place update or delete the systemd unit and the destination folder.
        /// </summary>
        private void DeleteServiceLinux()
        {
            StopService(ServiceName);

            if (UpdateOnly)
            {
                PrepareForUpdate();
            }
            else
            {
                DeleteService(ServiceName);
                RemoveDestinationPath();
            }
        }

        private void CreateAndStartServiceLinux()
        {
            string serviceFullPath = GetServiceFullPath();
            // The unit is written with the quoted executable path, quoted arguments and
            // Restart=on-failure; KillMode=process, so a stop ends only the main process and not the
            // software update installer it started. daemon-reload must run before enable/start so systemd reads the
            // new or changed unit. The status call only prints the result.
            string serviceFile = @"/lib/systemd/system/" + ServiceName + ".service";
            string serviceArgs = FormatServiceArguments(false);
            Console.WriteLine("Creating Linux service {0} at {1}...", ServiceName, serviceFullPath);
            string serviceDetail = "[Unit]\r\nDescription=" + ServiceName + " - " + ServiceDescription + "\r\nAfter=network.target\r\n\r\n" +
                "[Service]\r\nExecStart=\"" + serviceFullPath + "\"" + serviceArgs + "\r\nRestart=on-failure\r\nKillMode=process\r\n\r\n" +
                "[Install]\r\nWantedBy=multi-user.target";
            // The unit file goes under /lib/systemd/system, which needs root; the systemctl calls
            // also run through bash with sudo.
            IPBanCore.ExtensionMethods.FileWriteAllTextWithRetry(serviceFile, serviceDetail, retryMilliseconds, retryCount);
            OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl daemon-reload\"");
            OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl enable " + ServiceName + "\"");
            OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl start " + ServiceName + "\"");
            OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl status " + ServiceName + "\"");
        }

        /// <summary>
        /// Mirrors InstallWindows, except that an update always starts the service, even when
        /// NoServiceIfNoServerUrl is set and ServerUrl is none.
        /// </summary>
        private void InstallLinux()
        {
            CopyFilesToDestination();

            OnCustomInstallLinux();

            Success?.Invoke(this);

            if (UpdateOnly)
            {
                StartService(ServiceName);
            }
            else
            {
                if (!NoServiceIfNoServerUrl || ServerUrl != ServerUrlNone)
                {
                    CreateAndStartServiceLinux(); 
                }
            }
        }

        /// <summary>
        /// Joins ServiceArguments into one string: a leading space, then each argument wrapped in
        /// quotes and followed by a space, with the trailing space trimmed. So {a, b} gives ' "a"
        /// "b"'. With escapeQuotes, each quote is written as backslash-quote for use inside another
        /// quoted string. Null or empty arguments give an empty string.
        /// </summary>
        private string FormatServiceArguments(bool escapeQuotes)
        {
            StringBuilder args = new StringBuilder();
            if (ServiceArguments != null && ServiceArguments.Length > 0)
            {
                args.Append(' ');
                foreach (string param in ServiceArguments)
                {
                    if (escapeQuotes)
                    {
                        args.AppendFormat("\\\"{0}\\\" ", param);
                    }
                    else
                    {
                        args.AppendFormat("\"{0}\" ", param);
                    }
                }
            }

            return args.ToString().TrimEnd();
        }

        /// <summary>
        /// Runs the platform teardown in every mode, install included, so a reinstall replaces any
        /// earlier service. It returns true only for an uninstall, which tells Run to stop. In that
        /// case the temp preserve folder is deleted, because no install will copy it back.
        /// </summary>
        private bool DeleteService()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                DeleteServiceWindows();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                DeleteServiceLinux();
            }
            else // mac not yet supported
            {
                throw new PlatformNotSupportedException();
            }

            if (Uninstall)
            {
                Console.WriteLine("Service uninstalled");
                IPBanCore.ExtensionMethods.DirectoryDeleteWithRetry(preserveTempPath, 200, retryCount);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Install phase after teardown. The destination folder is created before the
        /// cross-platform hook so the hook can write into it. Platform install, post-install work
        /// and removal of the offline page follow in that order.
        /// </summary>
        private void InstallService()
        {
            Directory.CreateDirectory(DestinationPath);

            OnCustomInstallCrossPlatform();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                InstallWindows();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                InstallLinux();
            }
            else // mac not yet supported
            {
                throw new PlatformNotSupportedException();
            }

            // do any post install work
            OnPostInstall();

            // we are done updating, we need to delete the app_offline.htm to bring the site back online
            RemoveAppOfflineFile();
        }

        /// <summary>
        /// Universal run
        /// </summary>
        /// <param name="args">Args</param>
        /// <returns>Task</returns>
        public Task Run(string[] args)
        {
            // Help is detected only when an argument is exactly help, -help or -h (any case), and
            // it returns before parsing; -h=x does not match. Everything else is logged, parsed,
            // torn down and, unless uninstalling, installed, all synchronously, so the method
            // either throws or returns a completed task. Any exception is wrapped in an
            // ApplicationException. The finally block waits for Enter when Interactive was set,
            // even after a failure.
            try
            {
                Args = args;

                if (args.Contains("help", StringComparer.OrdinalIgnoreCase) ||
                    args.Contains("-help", StringComparer.OrdinalIgnoreCase) ||
                    args.Contains("-h", StringComparer.OrdinalIgnoreCase))
                {
                    ShowArgsHelp();
                    return Task.CompletedTask;
                }

                Logger.Warn("Running installer with command line: " + string.Join(' ', args));

                ParseArgs(args);
                if (DeleteService())
                {
                    return Task.CompletedTask;
                }
                InstallService();

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Installer failed", ex);
            }
            finally
            {
                if (Interactive)
                {
                    Console.WriteLine();
                    Console.WriteLine("Press ENTER to quit.");
                    Console.ReadLine();
                }
            }
        }

        protected virtual void OnShowArgsHelpWindows()
        {
        }

        protected virtual void OnShowArgsHelpLinux()
        {
        }

        protected virtual void OnShowArgsHelpCrossPlatform()
        {
        }

        protected virtual void OnParseArgs(string[] args)
        {
        }

        /// <summary>
        /// Default per-file hook: rewrites the server urls in the matching config file among the
        /// copied files, using ServerUrl. An override that still wants this behavior must call the
        /// base method.
        /// </summary>
        protected virtual void OnProcessFile(string file)
        {
            ReplaceConfigUrls(file, ServerUrl);
        }

        protected virtual void OnCustomInstallCrossPlatform()
        {
        }

        protected virtual void OnCustomInstallWindows()
        {
        }

        protected virtual void OnCustomInstallLinux()
        {
        }

        protected virtual void OnPostInstall()
        {
        }

        /// <summary>
        /// Holds exactly the keys ParseArgs handles itself, all lowercase. The set is
        /// case-sensitive, so test keys in the form ParseArg returns them.
        /// </summary>
        private static readonly HashSet<string> reservedArgs = new HashSet<string>
        {
            "d", "e", "i", "s", "u", "v",
            "h", "help", "install", "uninstall", "name",
            "description", "destination", "interactive", "update", "deleteonly", "serverurl", "user",
            "password", "lockfile"    };

        /// <summary>
        /// Test for a reserved arg
        /// </summary>
        /// <param name="arg">Arg to test</param>
        /// <returns>True if reserved, false if not</returns>
        public bool IsReservedArg(string arg)
        {
            return reservedArgs.Contains(arg);
        }

        /// <summary>
        /// Parse an arg into a key and a value
        /// </summary>
        /// <param name="arg">Full arg, ex: key=value</param>
        /// <param name="key">Key parsed from arg</param>
        /// <param name="value">Value parsed from arg</param>
        public static void ParseArg(string arg, out string key, out string value)
        {
            int pos = arg.IndexOf('=');
            if (pos < 0)
            {
                key = arg;
                value = string.Empty;
            }
            else
            {
                key = arg.Substring(0, pos);
                value = arg.Substring(++pos);
            }
            key = key.Trim('-').ToLowerInvariant();
        }

        /// <summary>
        /// Check if should install
        /// </summary>
        /// <param name="args">Arguments for exe</param>
        /// <returns>True if should install, false if not</returns>
        public static bool ShouldInstall(string[] args)
        {
            // True when any argument is exactly install, -install, -u, -uninstall, help, -help or
            // -h, ignoring case. Only whole arguments match, so -u=true or -install=1 do not
            // count. Null or empty args give false.
            return args != null && args.Length > 0 &&
                (args.Contains("install", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("-install", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("-u", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("-uninstall", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("help", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("-help", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("-h", StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replace urls in config file
        /// </summary>
        /// <param name="fileName">Config file</param>
        /// <param name="serverUrl">Server url</param>
        /// <returns>True if replaced, false otherwise</returns>
        public static bool ReplaceConfigUrls(string fileName, string serverUrl)
        {
            // Acts only on the one config file whose name is checked here (ignoring case), and
            // only when the url is not blank. The file is rewritten only if ChangeConfig changed
            // the text, which is also the only case that returns true.
            if (!string.IsNullOrWhiteSpace(serverUrl) && Path.GetFileName(fileName).Equals("DigitalRuby.IPBan.dll.config", StringComparison.OrdinalIgnoreCase))
            {
                string config = File.ReadAllText(fileName);
                string newConfig = IPBanProServiceConfigHelper.ChangeConfig(config, serverUrl);
                if (config != newConfig)
                {
                    IPBanCore.ExtensionMethods.FileWriteAllTextWithRetry(fileName, newConfig, retryMilliseconds, retryCount);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Create a shortcut
        /// </summary>
        /// <param name="fileName">File name (it will be put on the desktop with .url extension)</param>
        /// <param name="url">Url to link to</param>
        public static void CreateUrlShortcutOnDesktop(string fileName, string url)
        {
            // Writes nothing for a blank url or the none value in any case. The desktop folder is
            // created if missing, and an existing shortcut with the same name is overwritten: a
            // .url InternetShortcut file on Windows, a .desktop Link entry elsewhere.
            if (string.IsNullOrWhiteSpace(url) || url.Equals(ServerUrlNone, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
            string shortcutExt = (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".url" : ".desktop");
            string shortcutPath = Path.Combine(desktopPath, fileName + shortcutExt);

            using (StreamWriter writer = new StreamWriter(shortcutPath))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    writer.WriteLine("[InternetShortcut]");
                    writer.WriteLine("URL=" + url);
                }
                else
                {
                    writer.WriteLine("[Desktop Entry]");
                    writer.WriteLine("Encoding=UTF-8");
                    writer.WriteLine("Name={0}", url);
                    writer.WriteLine("Type=Link");
                    writer.WriteLine("URL={0}", url);
                }
            }
        }

        /// <summary>
        /// Start a paused service
        /// </summary>
        /// <param name="serviceName">Service name</param>
        public static void StartService(string serviceName)
        { 
            Console.WriteLine("Starting service {0}...", serviceName);
            // On Windows, sc start is wrapped in Retry: up to retryCount tries, retryMilliseconds
            // apart. On Linux, systemctl start runs once with no retry.
            if (OSUtility.Instance.IsWindows)
            {
                IPBanCore.ExtensionMethods.Retry(() =>
                {
                    OSUtility.Instance.StartProcessAndWait(SCProgramLocation, "start " + serviceName, 0);
                }, retryMilliseconds, retryCount);
            }
            else if (OSUtility.Instance.IsLinux)
            {
                OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl start " + serviceName + "\"");
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Stop a running service
        /// </summary>
        /// <param name="serviceName">Service name</param>
        public static void StopService(string serviceName)
        {
            // Runs on every teardown, fresh installs included. On Windows, the serviceDoesNotExist
            // and serviceNotActive codes are passed with 0 to StartProcessAndWait alongside sc
            // stop.
            if (OSUtility.Instance.IsWindows)
            {
                Console.WriteLine("Stopping service {0}...", serviceName);
                const int serviceDoesNotExist = 1060;
                const int serviceNotActive = 1062;

                OSUtility.Instance.StartProcessAndWait(SCProgramLocation, 
                    "stop " + serviceName, 0, serviceDoesNotExist, serviceNotActive);
            }
            else if (OSUtility.Instance.IsLinux)
            {
                Console.WriteLine("Stopping service {0}...", serviceName);
                OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl stop " + serviceName + "\"");
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// Delete a service
        /// </summary>
        /// <param name="serviceName">Service name</param>
        public static void DeleteService(string serviceName)
        {
            // On Windows, runs sc delete and passes serviceDoesNotExist along with 0. The Linux
            // unit file is deleted with retries.
            if (OSUtility.Instance.IsWindows)
            {
                Console.WriteLine("Deleting service {0}...", serviceName);
                const int serviceDoesNotExist = 1060;

                OSUtility.Instance.StartProcessAndWait(SCProgramLocation, "delete " + serviceName, 0, serviceDoesNotExist);
            }
            else if (OSUtility.Instance.IsLinux)
            {
                Console.WriteLine("Deleting service {0}...", serviceName);
                string path = "/lib/systemd/system/" + serviceName + ".service";
                // The unit is disabled and its file removed before daemon-reload so systemd drops the unit.
                OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl disable " + serviceName + "\"");
                IPBanCore.ExtensionMethods.FileDeleteWithRetry(path, retryMilliseconds, retryCount);
                OSUtility.Instance.StartProcessAndWait("/bin/bash", "-c \"sudo systemctl daemon-reload\"");
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }
    }
}
