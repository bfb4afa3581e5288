/*
 * Exercises the installer two ways. In the test process it calls IPBanProServiceInstaller.Run and
 * the static config rewrite directly. As a user would, it starts a separate dotnet process on the
 * program's own build output. RunProgram gives that process a temp home and temp folder and puts
 * the repository's stubs folder first on PATH, so the commands the installer runs are found there
 * first. The install test checks the files, unit and shortcut written, polls the url with Answers,
 * updates and uninstalls, and cleans up even when an assert fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProServiceShared;
using DigitalRuby.IPBanProShared;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The installer: its argument rules, the config rewrite, and install, update and uninstall run from the program
    /// as a user runs it, with the systemctl stand-in first on PATH.
    /// </summary>
    [Collection("App")]
    public class InstallerTests
    {
        /// <summary>
        /// The parents of this folder run configuration, bin, project, tests and the repository
        /// root, five steps up.
        /// </summary>
        private static readonly DirectoryInfo testFolder = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        private static readonly string repoFolder = testFolder.Parent.Parent.Parent.Parent.Parent.FullName;

        // the program's own build output, next to this build's (same configuration and framework)
        private static readonly string programFolder = Path.Combine(repoFolder, "001_DigitalRubyIPBanProService", "bin", testFolder.Parent.Name, testFolder.Name);

        [Fact]
        public async Task ParseArgsRefusesBadArgumentsAndPassesTheServerUrlToTheService()
        {
            // Run is expected to wrap each refusal in an ApplicationException; the inner exception
            // tells which rule refused.
            static async Task<Exception> Refused(params string[] args) =>
                (await Assert.ThrowsAsync<ApplicationException>(() => new IPBanProServiceInstaller().Run(args))).InnerException;

            // Install with both uninstall and update conflicts. A -v value without a scheme is
            // refused as bad data, and a service name containing a space is refused as an
            // argument.
            Assert.IsType<InvalidOperationException>(await Refused("-install", "-u", "-update"));
            Assert.IsType<InvalidDataException>(await Refused("-install", "-v=127.0.0.1:52664"));
            Assert.IsType<ArgumentException>(await Refused("-install", "-v=http://127.0.0.1:52664", "-s=My Service"));

            // UpdatePreserveFiles is the last step of parsing: stop there, before any service command
            var installer = new IPBanProServiceInstaller { UpdatePreserveFiles = _ => throw new OperationCanceledException() };
            // The run is expected to fail only because of the throw from UpdatePreserveFiles.
            await Assert.ThrowsAsync<ApplicationException>(() => installer.Run(new[] { "-install", "-v=http://127.0.0.1:52664" }));
            // The -v url is handed to the service as a --server.urls pair.
            Assert.Equal(new[] { "--server.urls", "http://127.0.0.1:52664" }, installer.ServiceArguments);
        }

        [Fact]
        public void ReplaceConfigUrlsRewritesOnlyTheServiceConfig()
        {
            // A minimal config with one empty url setting.
            const string config = "<?xml version=\"1.0\"?>\n<configuration>\n  <appSettings>\n    <add key=\"GetUrlStart\" value=\"\" />\n  </appSettings>\n</configuration>\n";
            string folder = Directory.CreateTempSubdirectory("installer").FullName;
            try
            {
                string serviceConfig = Path.Combine(folder, "DigitalRuby.IPBan.dll.config");
                string otherConfig = Path.Combine(folder, "DigitalRuby.IPBanProService.dll.config");
                File.WriteAllText(serviceConfig, config);
                File.WriteAllText(otherConfig, config);

                // Only the file named like the service's config is rewritten, and true reports
                // that. The other name returns false and its file stays byte for byte as written.
                Assert.True(IPBanProInstallerBase.ReplaceConfigUrls(serviceConfig, "http://127.0.0.1:52664"));
                Assert.False(IPBanProInstallerBase.ReplaceConfigUrls(otherConfig, "http://127.0.0.1:52664"));
                Assert.Contains("http://127.0.0.1:52664/api/ClientStart?", File.ReadAllText(serviceConfig));
                Assert.Equal(config, File.ReadAllText(otherConfig));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void InstallUpdateAndUninstallFromTheProgram()
        {
            string folder = Directory.CreateTempSubdirectory("installer").FullName;
            string destination = Path.Combine(folder, "app");
            string home = Path.Combine(folder, "home");
            // A random eight-hex-digit suffix keeps the unit name from clashing with an existing
            // service.
            string name = "IPBanTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string unit = "/lib/systemd/system/" + name + ".service";
            // A loopback port that is free at this moment, for the installed service to listen on.
            string url = "http://127.0.0.1:" + FreePort();
            try
            {
                Assert.Null(RunProgram(folder, "-install", "-d=" + destination, "-s=" + name, "-v=" + url, "-user=admin", "-password=secret"));
                // creds.txt holds the user name and the SHA-256 string of the password, one per
                // line.
                Assert.Equal(new[] { "admin", "secret".ToSHA256String() }, File.ReadAllLines(Path.Combine(destination, "creds.txt")));
                Assert.Contains(url + "/api/ClientStart?", File.ReadAllText(Path.Combine(destination, "DigitalRuby.IPBan.dll.config")));
                // The unit starts the installed program with the -v url as its --server.urls
                // argument.
                Assert.Contains("ExecStart=\"" + destination + "/DigitalRuby.IPBanProService\" \"--server.urls\" \"" + url + "\"", File.ReadAllText(unit));
                // The desktop shortcut lands under the HOME that RunProgram set.
                Assert.Contains("URL=" + url, File.ReadAllText(Path.Combine(home, "Desktop", "IPBanPersonal.desktop")));
                // Allows up to 60 s for the service to start listening.
                Assert.True(Answers(url, 60), "the installed service does not answer at " + url);

                // the program's appsettings.json is copied over the installed one unless it is kept
                string settings = Path.Combine(destination, "appsettings.json");
                // The build has its own appsettings.json, so keeping the installed one below is a
                // real choice, not a missing file.
                Assert.True(File.Exists(Path.Combine(programFolder, "appsettings.json")));
                File.WriteAllText(settings, "{ \"Kept\": true }");
                // An update run with no -v; the answer at the same url below shows the installed
                // url was kept.
                Assert.Null(RunProgram(folder, "-install", "-update", "-d=" + destination, "-s=" + name));
                Assert.Equal("{ \"Kept\": true }", File.ReadAllText(settings));
                Assert.True(Answers(url, 60), "the updated service does not answer at " + url);

                Assert.Null(RunProgram(folder, "-u", "-d=" + destination, "-s=" + name));
                Assert.False(Directory.Exists(destination));
                Assert.False(File.Exists(unit));
                // RunProgram sets TMPDIR to folder, so this is where a preserve folder would be
                // left.
                Assert.False(Directory.Exists(Path.Combine(folder, "ipban_preserve")));
                // No unit file of this name may be left anywhere below the systemd folder in /etc.
                Assert.Empty(Directory.GetFiles("/etc/systemd/system", name + ".service", SearchOption.AllDirectories));
                // Zero seconds means a single try: a failed request returns false at once.
                Assert.False(Answers(url, 0), "the service still answers after the uninstall");
            }
            finally
            {
                // Runs only when the test stopped before the uninstall removed the unit. It
                // uninstalls again and ignores the result, so no installed service is left behind.
                if (File.Exists(unit))
                {
                    RunProgram(folder, "-u", "-d=" + destination, "-s=" + name);
                }
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Run the program with these arguments, its home and temp folder in this folder; null if it ended well, else what
        /// it printed.
        /// </summary>
        private static string RunProgram(string folder, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.ArgumentList.Add(Path.Combine(programFolder, "DigitalRuby.IPBanProService.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // HOME and TMPDIR point into the test's folder, so the files written there are deleted
            // with it. XDG_CONFIG_HOME is dropped so it is not inherited from the test run.
            info.Environment["HOME"] = Path.Combine(folder, "home");
            info.Environment["TMPDIR"] = folder;
            info.Environment.Remove("XDG_CONFIG_HOME");
            // The stubs folder goes first, so its commands are found before the system's.
            info.Environment["PATH"] = Path.Combine(repoFolder, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using Process process = Process.Start(info);
            // Both streams are read while the process runs, so a full pipe cannot stall it before
            // it exits.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            // Waits up to three minutes. On timeout the whole process tree is killed and waited
            // for, and the run counts as failed.
            if (!process.WaitForExit(180000))
            {
                process.Kill(true);
                process.WaitForExit();
            }
            // Null only for an exit code of 0; otherwise the arguments, then the output and error
            // text.
            return (process.HasExited && process.ExitCode == 0 ? null : string.Join(' ', args) + " failed:\n" + output.Result + error.Result);
        }

        private static bool Answers(string url, int seconds)
        {
            // Redirects are not followed, so a redirect response counts as an answer; each try
            // stops after 5 s.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
            for (var timer = Stopwatch.StartNew(); ; Thread.Sleep(500))
            {
                try
                {
                    // Any response counts as an answer, whatever its status.
                    client.GetAsync(url).Result.Dispose();
                    return true;
                }
                catch (AggregateException) when (timer.Elapsed.TotalSeconds < seconds)
                {
                }
                catch (AggregateException)
                {
                    // Once the time is up, a failure is final. With 60 s, the loop retries about
                    // every half second plus request time until then.
                    return false;
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
