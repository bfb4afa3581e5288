using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared.Interfaces
{
    /// <summary>
    /// Service to cache certificate to support auto-reloading of cert when file changes
    /// </summary>
    public interface ICertificateCache
    {
        /// <summary>
        /// Load a certificate from directory, will auto load again if source file changes
        /// </summary>
        /// <param name="publicKeyFile">Public key file</param>
        /// <param name="privateKeyFile">Private key file</param>
        /// <param name="password">Password or null for no password</param>
        /// <returns>Task that resolves to X509Certificate2</returns>
        public Task<X509Certificate2> LoadSslCertificateAsync(string publicKeyFile, string privateKeyFile, SecureString password);
    }
}
