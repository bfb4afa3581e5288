using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared.Services;

using Xunit;

namespace Security.Tests
{
    [Collection("App")]
    public class SoftwareUpdateTests
    {
        private static void Package(string file, string packageId)
        {
            using ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create);
            using StreamWriter writer = new(zip.CreateEntry("PackageId.txt").Open());
            writer.Write(packageId);
        }

        /// <summary>
        /// Tools → Update clients pushes a version to the blocking service, which asks the update server stand-in
        /// (UpdateServerUrl): a version it holds no package of, or a package of another PackageId, installs nothing; a
        /// package of this program's PackageId is unpacked beside the program and marked READY.
        /// </summary>
        [Fact]
        public async Task ToolsUpdateClientsEndsReadyOnlyForThisProgramsPackage()
        {
            string packageId = SoftwareUpdateService.PackageId;
            Assert.False(string.IsNullOrWhiteSpace(packageId), "PackageId.txt is beside the program");
            string packages = Directory.CreateTempSubdirectory("updates").FullName;
            Package(Path.Combine(packages, "2.0.zip"), packageId);
            Package(Path.Combine(packages, "other.zip"), "another-program");
            using Process standIn = TestApp.StartStandIn("updateserver.py", out string address, "--port=0", "--packages=" + packages);
            AppFixture app = new();
            string log = Path.Combine(AppContext.BaseDirectory, "logfile.txt"), status = SoftwareUpdateService.UpdateStatusFileUpdateDir;
            try
            {
                await app.InitializeAsync("UpdateServerUrl", address);
                using HttpClient api = TestApp.Client(app.Url, TestApp.Password);
                using HttpClient browser = await TestApp.SignInAsync(app.Url);
                // the update goes to the clients linked at the time: wait for the blocking service's heartbeat
                await TestApp.WaitForServiceAsync(api);
                long logged = new FileInfo(log).Length;
                async Task UpdateAsync(string version, Func<bool> done)
                {
                    (await browser.PostAsync("/UpdateClients", new FormUrlEncodedContent(new Dictionary<string, string> { ["version"] = version }))).EnsureSuccessStatusCode();
                    await TestApp.WaitAsync(() => Task.FromResult(done()));
                }
                bool Logged(string text)
                {
                    using FileStream file = new(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    file.Position = logged;
                    return new StreamReader(file).ReadToEnd().Contains(text);
                }

                await UpdateAsync("1.0", () => Logged("No software update available, request error"));
                Assert.Equal(SoftwareUpdateService.StatusDownloading, File.ReadAllText(status));
                await UpdateAsync("other", () => Logged("new package id 'another-program'"));
                Assert.False(Directory.Exists(SoftwareUpdateService.UpdateDirectory));
                // within 5 seconds the program runs the package's copy of its executable (here dotnet, which the package
                // lacks) to install it: the status goes on to INSTALLING and nothing is run
                await UpdateAsync("2.0", () => File.Exists(status) && File.ReadAllText(status) is SoftwareUpdateService.StatusReady or SoftwareUpdateService.StatusInstalling);
                Assert.Equal(packageId, File.ReadAllText(Path.Combine(SoftwareUpdateService.UpdateDirectory, "PackageId.txt")));
                Assert.False(File.Exists(SoftwareUpdateService.UpdateDirectory + ".zip"));
            }
            finally
            {
                await app.DisposeAsync();
                standIn.Kill();
                // a READY update left beside the program would be installed by the next program the tests start
                SoftwareUpdateService.UpdateDirectory.DirectoryDeleteWithRetry(200, 10);
                Directory.Delete(packages, true);
            }
        }
    }
}
