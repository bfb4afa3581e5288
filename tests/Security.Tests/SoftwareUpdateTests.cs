using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProShared.Services;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Xunit;

namespace Security.Tests
{
    [Collection("App")]
    public class SoftwareUpdateTests
    {
        private static byte[] Package(string packageId)
        {
            using MemoryStream ms = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("PackageId.txt").Open()))
            {
                writer.Write(packageId);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// From an update server on loopback: a 400 means no update, a package of another PackageId is refused and
        /// removed, one of this program's PackageId is unpacked beside the program and marked READY.
        /// </summary>
        [Fact]
        public async Task DownloadsOnlyThisProgramsPackage()
        {
            string packageId = SoftwareUpdateService.PackageId;
            Assert.False(string.IsNullOrWhiteSpace(packageId), "PackageId.txt is beside the program");
            string baseUrl = null, requested = null;
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            await using WebApplication app = builder.Build();
            app.MapGet("/update/{os}/{arch}", (HttpRequest request, string package) =>
            {
                requested = request.Path;
                return package == "none" ? Results.BadRequest() : Results.Json(new { url = baseUrl + "/package/" + package });
            });
            app.MapGet("/package/{name}", (string name) => Results.File(Package(name == "same" ? packageId : "another-program"), "application/zip"));
            await app.StartAsync();
            baseUrl = app.Urls.First();
            string url = baseUrl + "/update/{0}/{1}?package=";
            try
            {
                var none = await Assert.ThrowsAsync<IOException>(() => SoftwareUpdateService.DownloadAndInstallSoftwareUpdate(url + "none"));
                Assert.IsType<OperationCanceledException>(none.InnerException);
                Assert.Equal("/update/" + OSUtility.Instance.Name + "/" + OSUtility.Instance.CpuArchitecture, requested);

                await Assert.ThrowsAsync<InvalidOperationException>(() => SoftwareUpdateService.DownloadAndInstallSoftwareUpdate(url + "other"));
                Assert.False(Directory.Exists(SoftwareUpdateService.UpdateDirectory));

                await SoftwareUpdateService.DownloadAndInstallSoftwareUpdate(url + "same");
                Assert.Equal(SoftwareUpdateService.StatusReady, File.ReadAllText(SoftwareUpdateService.UpdateStatusFileUpdateDir));
                Assert.Equal(packageId, File.ReadAllText(Path.Combine(SoftwareUpdateService.UpdateDirectory, "PackageId.txt")));
                Assert.False(File.Exists(SoftwareUpdateService.UpdateDirectory + ".zip"));
            }
            finally
            {
                // a READY update left beside the program would be installed by the next program the tests start
                SoftwareUpdateService.UpdateDirectory.DirectoryDeleteWithRetry(200, 10);
                await app.StopAsync();
            }
        }
    }
}
