using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Client of the cloud data API (country ranges and names, naughty and recent ban lists, address geography).
    /// Each request carries the public key (X-IPBAN-API-KEY), the unix time in milliseconds (X-IPBAN-TIMESTAMP) and
    /// X-IPBAN-SIGNATURE, the hex HMAC-SHA256 of that timestamp keyed with the private key (the form that
    /// TryValidateAPIKeySignature reads, with the key only the server and the key holder share).
    /// Without keys a request goes unsigned, which the server answers only for public data (country names).
    /// </summary>
    public class IPBanProAPI : IDisposable
    {
        /// <summary>
        /// Server address of the cloud data API, set by the host from its configuration (appsettings.json, CloudApiUrl)
        /// </summary>
        public static string BaseUrl { get; set; }

        /// <summary>
        /// Shared by all instances, so a request already sent goes on when its instance is disposed
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30.0) };
        private string publicKey;
        private string privateKey;

        /// <summary>
        /// Forget the key pair; requests already sent go on
        /// </summary>
        public void Dispose()
        {
            publicKey = privateKey = null;
        }

        /// <summary>
        /// Set the key pair that signs each request
        /// </summary>
        /// <param name="publicKey">Public key</param>
        /// <param name="privateKey">Private key</param>
        public void SetKeys(string publicKey, string privateKey)
        {
            this.publicKey = publicKey;
            this.privateKey = privateKey;
        }

        /// <summary>
        /// Set the key pair that signs each request
        /// </summary>
        /// <param name="publicKey">Public key</param>
        /// <param name="privateKey">Private key</param>
        public void SetKeys(SecureString publicKey, SecureString privateKey)
        {
            SetKeys(publicKey is null ? null : new NetworkCredential(string.Empty, publicKey).Password,
                privateKey is null ? null : new NetworkCredential(string.Empty, privateKey).Password);
        }

        /// <summary>
        /// Get the country names, keyed by country id: the country code then "language=name" entries
        /// </summary>
        /// <returns>Country names</returns>
        public Task<IPAddressCountryNamesModel> GetCountryNamesAsync()
        {
            return GetAsync<IPAddressCountryNamesModel>("CountryNames");
        }

        /// <summary>
        /// Get the address ranges of a country
        /// </summary>
        /// <param name="country">Country code or name</param>
        /// <returns>Country ranges</returns>
        public Task<IPAddressCountryRangesModel> GetIPAddressCountryRangesAsync(string country)
        {
            return GetAsync<IPAddressCountryRangesModel>("IPCountryRanges/" + Uri.EscapeDataString(country ?? string.Empty));
        }

        /// <summary>
        /// Get the naughty list, the addresses reported most often
        /// </summary>
        /// <returns>Naughty list</returns>
        public Task<BannedIPAddressesModel> GetNaughtyListAsync()
        {
            return GetAsync<BannedIPAddressesModel>("NaughtyList");
        }

        /// <summary>
        /// Get the recent ban list, the addresses reported last
        /// </summary>
        /// <returns>Recent ban list</returns>
        public Task<RecentBannedIPAddressesModel> GetRecentBanListAsync()
        {
            return GetAsync<RecentBannedIPAddressesModel>("RecentBanList");
        }

        /// <summary>
        /// Look up the geography of addresses
        /// </summary>
        /// <param name="ipAddresses">IP addresses</param>
        /// <returns>One result per address, in the same order</returns>
        public Task<LookupIPAddressesModel> LookupIPAddressesAsync(IEnumerable<string> ipAddresses)
        {
            return GetAsync<LookupIPAddressesModel>("LookupIPAddresses/" + string.Join(',', ipAddresses.Select(Uri.EscapeDataString)));
        }

        private async Task<T> GetAsync<T>(string action)
        {
            if (string.IsNullOrWhiteSpace(BaseUrl))
            {
                throw new InvalidOperationException("CloudApiUrl is not set");
            }
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUrl.TrimEnd('/') + "/api/" + action));
            if (!string.IsNullOrWhiteSpace(publicKey) && !string.IsNullOrWhiteSpace(privateKey))
            {
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                request.Headers.Add("X-IPBAN-API-KEY", publicKey);
                request.Headers.Add("X-IPBAN-TIMESTAMP", timestamp);
                request.Headers.Add("X-IPBAN-SIGNATURE", Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(privateKey), Encoding.UTF8.GetBytes(timestamp))));
            }
            using HttpResponseMessage response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
