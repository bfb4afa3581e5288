using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Primitives;

using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Certificate cache based on public and private key files
    /// </summary>
    public class CertificateCache
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        public static CertificateCache Instance { get; }

        static CertificateCache()
        {
            Instance = new CertificateCache();
        }

        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, X509Certificate2> certCache = new Dictionary<string, X509Certificate2>();

        private CertificateCache()
        {

        }

        /// <summary>
        /// Load a certificate from public and private key files. The certificate is cached based on the file names.
        /// </summary>
        /// <param name="publicKeyFile">Public key file name</param>
        /// <param name="privateKeyFile">Private key file name</param>
        /// <param name="password">Password for private key file or null</param>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns>Task</returns>
        public async Task<X509Certificate2> LoadSslCertificateAsync(string publicKeyFile, string privateKeyFile, SecureString password = null, CancellationToken cancelToken = default)
        {
            // Cache key joins both file names; null names count as empty.
            string cacheKey = (publicKeyFile ?? string.Empty) + "_" + (privateKeyFile ?? string.Empty);
            X509Certificate2 cert = null;
            await locker.WaitAsync();
            try
            {
                // A cached certificate is reloaded when it expires within a day; a cached null is
                // returned as is without reloading.
                if (!certCache.TryGetValue(cacheKey, out cert) ||
                    (cert != null && cert.NotAfter <= DateTime.Now.Add(TimeSpan.FromDays(1))))
                {
                    certCache[cacheKey] = cert = await LoadSslCertificateInternalAsync(publicKeyFile, privateKeyFile, password);
                }
            }
            catch (Exception ex)
            {
                // Load failures are logged and the previous cached value, or null, is returned;
                // the cache entry is left unchanged.
                Logger.Error(ex);
            }
            finally
            {
                locker.Release();
            }
            return cert;
        }

        private static async Task<X509Certificate2> LoadSslCertificateInternalAsync(string publicKeyFile, string privateKeyFile, SecureString password)
        {
            if (!string.IsNullOrWhiteSpace(publicKeyFile))
            {
                Exception error = null;
                // Up to ten attempts 200 ms apart ride out files that are briefly locked or half
                // written during renewal.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        byte[] cert = await File.ReadAllBytesAsync(publicKeyFile);
                        X509Certificate2 newSslCertificate = (password == null ? new X509Certificate2(cert) : new X509Certificate2(cert, password));

                        // A separate PEM private key is attached only when the certificate file
                        // itself holds none.
                        if (!newSslCertificate.HasPrivateKey && !string.IsNullOrWhiteSpace(privateKeyFile))
                        {
                            string privateKey = await File.ReadAllTextAsync(privateKeyFile);
                            // CopyWithPrivateKey returns a new certificate, so the key-less one is
                            // disposed and replaced.
                            var newCert = newSslCertificate.CopyWithPrivateKey(GetRSAProviderForPrivateKey(privateKey));
                            newSslCertificate.Dispose();
                            newSslCertificate = newCert;
                        }

                        Logger.Warn("Loaded ssl certificate {0}", newSslCertificate);
                        return newSslCertificate;
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        await Task.Delay(200);
                    }
                }
                if (error != null)
                {
                    throw error;
                }
            }
            // Returns null when no public key file is given, which the caller caches.
            return null;
        }

        private static RSACryptoServiceProvider GetRSAProviderForPrivateKey(string pemPrivateKey)
        {
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
            // Expects an RSA private key in PEM form: PKCS#8 (PRIVATE KEY) reads as the key, PKCS#1
            // (RSA PRIVATE KEY) as a key pair; other key types give a null cast and fail on import.
            object pem = new PemReader(new StringReader(pemPrivateKey)).ReadObject();
            var rsaParams = DotNetUtilities.ToRSAParameters(((pem as Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)?.Private ?? pem) as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters);
            csp.ImportParameters(rsaParams);
            return csp;
        }
    }
}
