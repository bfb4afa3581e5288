/*
 * Creates a self-signed RSA certificate, writes the certificate and its private key as two PEM
 * files in a temporary folder, and loads them through the shared CertificateCache instance. The
 * loaded certificate is tied to the generated one by thumbprint. Signing with it proves the
 * private key came along. A second load is compared for reference identity.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

using DigitalRuby.IPBanProShared;

using Xunit;

namespace Security.Tests
{
    public class CertificateCacheTests
    {
        /// <summary>
        /// A PEM certificate file and its PEM RSA key file load as one certificate holding the private key, cached for
        /// the next call.
        /// </summary>
        [Fact]
        public async Task LoadsCertificateWithPemKey()
        {
            // CreateTempSubdirectory makes a new, uniquely named folder, so runs never share
            // files; the finally block removes it with its contents.
            string dir = Directory.CreateTempSubdirectory("certificate").FullName;
            try
            {
                using RSA rsa = RSA.Create(2048);
                var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
                string certFile = Path.Combine(dir, "cert.pem"), keyFile = Path.Combine(dir, "key.pem");
                File.WriteAllText(certFile, made.ExportCertificatePem());
                // ExportRSAPrivateKeyPem writes the PKCS#1 RSA PRIVATE KEY form, so this checks
                // that the cache loads that kind of key block.
                File.WriteAllText(keyFile, rsa.ExportRSAPrivateKeyPem());

                X509Certificate2 cert = await CertificateCache.Instance.LoadSslCertificateAsync(certFile, keyFile);
                Assert.NotNull(cert);
                Assert.Equal(made.Thumbprint, cert.Thumbprint);
                byte[] data = Encoding.UTF8.GetBytes("signed by the loaded key");
                // GetRSAPrivateKey returns null for a certificate without its key, so this only
                // succeeds if the key was attached, and the check below shows it is the generated
                // key.
                byte[] signature = cert.GetRSAPrivateKey().SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Assert.True(rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                // Assert.Same checks reference identity, so a second load with the same two paths
                // must return the cached object, not a new parse.
                Assert.Same(cert, await CertificateCache.Instance.LoadSslCertificateAsync(certFile, keyFile));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
