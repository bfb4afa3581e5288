/*
 * Fetches, checks and installs a software update in two stages that share a status file inside the
 * update directory. DownloadAndInstallSoftwareUpdate asks a url for a download link, then
 * downloads the archive and extracts it into the update directory. It keeps the update only if the
 * update's PackageId.txt matches the running one, and then writes READY. The background worker
 * polls that file: on READY it writes INSTALLING and starts the extracted executable as a detached
 * installer, and on COMPLETED it deletes the directory. All paths and the package id are computed
 * once, in the static constructor, from the assembly location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Newtonsoft.Json.Linq;

using SharpCompress.Archives;
using SharpCompress.Common;

namespace DigitalRuby.IPBanProShared.Services
{
    public class SoftwareUpdateService : BackgroundWorkerService
    {
        /// <summary>
        /// These statuses are written to the status file, and OnUpdate compares them after trimming
        /// and ignoring case.
        /// </summary>
        public const string StatusDownloading = "DOWNLOADING";
        public const string StatusReady = "READY";
        public const string StatusInstalling = "INSTALLING";
        public const string StatusCompleted = "COMPLETED";

        public static string UpdateDirectory { get; }
        public static string UpdateStatusFileRootDir { get; }
        public static string UpdateStatusFileUpdateDir { get; }
        public static string PackageIdFile { get; }
        /// <summary>
        /// This is null when PackageId.txt is absent or the static constructor failed; in that case
        /// downloads throw and OnUpdate does nothing.
        /// </summary>
        public static string PackageId { get; }

        public SoftwareUpdateService(IServiceProviderSingleton provider) : base(provider)
        {
            // Sets how often OnUpdate polls the status file.
            Interval = TimeSpan.FromSeconds(5.0);
        }

        static SoftwareUpdateService()
        {
            // Logs errors rather than throwing, so a failure leaves these properties null instead
            // of making the type unusable.
            try
            {
                string rootDir = Path.GetDirectoryName(typeof(SoftwareUpdateService).Assembly.Location);
                UpdateDirectory = Path.Combine(rootDir, "software_update");
                UpdateStatusFileRootDir = Path.Combine(rootDir, "software_update_status.txt");
                UpdateStatusFileUpdateDir = Path.Combine(UpdateDirectory, "software_update_status.txt");
                PackageIdFile = Path.Combine(rootDir, "PackageId.txt");
                if (File.Exists(PackageIdFile))
                {
                    // Trimming stops a trailing newline from breaking the later comparison of
                    // package ids.
                    PackageId = File.ReadAllText(PackageIdFile).Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in SoftwareUpdateService static constructor", ex);
            }
        }

        public static async Task DownloadAndInstallSoftwareUpdate(string url, string authorization = null)
        {
            // must have a package id to proceed
            string currentPackageId = PackageId;
            // currentPackageId is captured above so the check at the end compares against the same
            // value tested here.
            if (string.IsNullOrWhiteSpace(PackageId))
            {
                throw new InvalidOperationException("Cannot update software, missing PackageId.txt file");
            }

            // The archive sits beside the update directory, not inside it, so it is not among the
            // extracted files.
            string updateFile = UpdateDirectory + ".zip";
            UpdateDirectory.DirectoryDeleteWithRetry(200, 10);
            Directory.CreateDirectory(UpdateDirectory);
            // DOWNLOADING is a status that OnUpdate ignores, so a partial download is never
            // installed.
            File.WriteAllText(UpdateStatusFileUpdateDir, StatusDownloading);

            // download the software update, each retry acquires the download url again
            string downloadUrl = null;
            try
            {
                // Each retry reruns the whole lambda, so the download url is requested again
                // before every download attempt.
                await ExtensionMethods.RetryAsync(async () =>
                {
                    using HttpClient client = new HttpClient();
                    if (!string.IsNullOrWhiteSpace(authorization))
                    {
                        client.DefaultRequestHeaders.Add("Authorization", authorization);
                    }
                    string osName = OSUtility.Instance.Name;
                    string cpuArch = OSUtility.Instance.CpuArchitecture;
                    // The url is a format string: {0} receives the OS name and {1} receives the
                    // CPU architecture.
                    string newUrl = string.Format(url, osName, cpuArch);
                    Logger.Warn("Acquiring software update url from " + newUrl);
                    using HttpResponseMessage response = await client.GetAsync(newUrl);
                    // Only a BadRequest response counts as "no update"; any other status code goes
                    // on to JSON parsing.
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // no update available
                        throw new OperationCanceledException("No software update available, request error");
                    }
                    string responseText = await response.Content.ReadAsStringAsync();
                    var responseJson = Newtonsoft.Json.Linq.JToken.Parse(responseText);
                    // The response must be JSON with a "url" field; if the field is missing, the
                    // result is null and the attempt throws.
                    downloadUrl = responseJson["url"]?.ToString();
                    if (string.IsNullOrWhiteSpace(downloadUrl))
                    {
                        // no update available
                        throw new OperationCanceledException("No software update available, no download url");
                    }
                    Logger.Warn("Downloading software update from " + downloadUrl);
                    // File.Create truncates any partial file left by an earlier failed attempt.
                    using (Stream updateStream = await client.GetStreamAsync(downloadUrl))
                    using (Stream fileStream = File.Create(updateFile))
                    {
                        await updateStream.CopyToAsync(fileStream);
                    }
                }, 5000, 12);
            }
            catch (Exception ex)
            {
                // Any exception escaping the retry loop is wrapped, and the status file is left at
                // DOWNLOADING.
                throw new IOException("Failed to perform software update", ex);
            }

            // extract the software update
            Logger.Warn("Extracting software update from " + downloadUrl);
            using (var archive = ArchiveFactory.Open(updateFile))
            {
                foreach (var entry in archive.Entries)
                {
                    // ExtractFullPath keeps the archive's subfolders, and Overwrite replaces files
                    // of the same name.
                    entry.WriteToDirectory(UpdateDirectory, new ExtractionOptions() { ExtractFullPath = true, Overwrite = true, PreserveFileTime = false });
                }
            }

            Logger.Warn("Removing software update zip file");
            File.Delete(updateFile);

            // verify package id
            string newPackageIdFile = Path.Combine(UpdateDirectory, "PackageId.txt");
            if (!File.Exists(newPackageIdFile))
            {
                // Deleting the directory also removes the status file inside it, so OnUpdate will
                // never act on a rejected package.
                UpdateDirectory.DirectoryDeleteWithRetry(200, 10);
                throw new InvalidOperationException("Cannot perform software update, new package is missing PackageId.txt file");
            }
            string newPackageId = File.ReadAllText(newPackageIdFile).Trim();
            // An update is accepted only for the same package id, which keeps packages for one
            // variant from installing over another.
            if (currentPackageId != newPackageId)
            {
                UpdateDirectory.DirectoryDeleteWithRetry(200, 10);
                throw new InvalidOperationException("Cannot perform software update, current package id '" + currentPackageId + "' != new package id '" + newPackageId + "'");
            }

            // successfully acquired update, set update status to ready
            Logger.Warn("Marking software update as ready");
            // READY is written last, so OnUpdate acts only after extraction and verification have
            // both succeeded.
            File.WriteAllText(UpdateStatusFileUpdateDir, StatusReady);
        }

        /// <summary>
        /// While the status is DOWNLOADING or INSTALLING, nothing happens, so each READY starts the
        /// installer once.
        /// </summary>
        protected override Task OnUpdate()
        {
            // if file exists, it contains update status
            if (File.Exists(UpdateStatusFileUpdateDir) && !string.IsNullOrWhiteSpace(PackageId))
            {
                string status = File.ReadAllText(UpdateStatusFileUpdateDir).Trim();
                if (status.Equals(StatusReady, StringComparison.OrdinalIgnoreCase))
                {
                    PerformSoftwareUpdate();
                }
                else if (status.Equals(StatusCompleted, StringComparison.OrdinalIgnoreCase))
                {
                    // cleanup
                    Logger.Warn("Software update complete, removing software update directory {0}", UpdateDirectory);
                    // This deletes the status file along with the directory, so later polls find
                    // nothing to do.
                    UpdateDirectory.DirectoryDeleteWithRetry(200, 10);
                }
            }
            return Task.CompletedTask;
        }

        private void PerformSoftwareUpdate()
        {
            Logger.Warn("Installing software update");
            // INSTALLING is written before the launch, so the next poll does not start a second
            // installer.
            File.WriteAllText(UpdateStatusFileUpdateDir, StatusInstalling);
            string executable = Process.GetCurrentProcess().MainModule.FileName;
            string executableFile = Path.GetFileName(executable);
            // The file run is the extracted copy of the current executable's file name, taken from
            // the update directory.
            string tempExecutableFile = Path.Combine(UpdateDirectory, executableFile);
            if (!OSUtility.Instance.IsWindows)
            {
                // extraction drops the execute bit; the installer's copy keeps the one set here
                File.SetUnixFileMode(tempExecutableFile, File.GetUnixFileMode(tempExecutableFile) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
            // A trailing separator would sit just before the closing quote in the argument, where
            // a backslash would escape that quote.
            string destinationDirectory = AppContext.BaseDirectory.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            // The installer gets the install directory and the running executable's path as its
            // lock file.
            string args = "-install -update \"-d=" + destinationDirectory + "\" \"-lockfile=" + executable + "\"";
            Logger.Warn("Running process {0} {1}", tempExecutableFile, args);
            // The process is detached, so the installer can outlive this process while it replaces
            // the installed files.
            ProcessUtility.CreateDetachedProcess(tempExecutableFile, args);
        }
    }
}
