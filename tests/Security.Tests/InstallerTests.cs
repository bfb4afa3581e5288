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
        private static readonly DirectoryInfo testFolder = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        private static readonly string repoFolder = testFolder.Parent.Parent.Parent.Parent.Parent.FullName;

        // the program's own build output, next to this build's (same configuration and framework)
        private static readonly string programFolder = Path.Combine(repoFolder, "001_DigitalRubyIPBanProService", "bin", testFolder.Parent.Name, testFolder.Name);

        [Fact]
        public async Task ParseArgsRefusesBadArgumentsAndPassesTheServerUrlToTheService()
        {
            static async Task<Exception> Refused(params string[] args) =>
                (await Assert.ThrowsAsync<ApplicationException>(() => new IPBanProServiceInstaller().Run(args))).InnerException;

            Assert.IsType<InvalidOperationException>(await Refused("-install", "-u", "-update"));
            Assert.IsType<InvalidDataException>(await Refused("-install", "-v=127.0.0.1:52664"));
            Assert.IsType<ArgumentException>(await Refused("-install", "-v=http://127.0.0.1:52664", "-s=My Service"));

            // UpdatePreserveFiles is the last step of parsing: stop there, before any service command
            var installer = new IPBanProServiceInstaller { UpdatePreserveFiles = _ => throw new OperationCanceledException() };
            await Assert.ThrowsAsync<ApplicationException>(() => installer.Run(new[] { "-install", "-v=http://127.0.0.1:52664" }));
            Assert.Equal(new[] { "--server.urls", "http://127.0.0.1:52664" }, installer.ServiceArguments);
        }
    }
}
