using DigitalRuby.IPBanCore;

using Microsoft.Extensions.Hosting;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// IP address ranges set for Cloudflare
    /// </summary>
    public class CloudFlareIPAddressSet : ICloudFlareIPAddressRangesSet
    {
        private readonly IHttpRequestMaker requestMaker;
        private readonly bool isProduction;
        private readonly SemaphoreSlim cloudFlareLocker = new SemaphoreSlim(1, 1);

        private DateTime lastRequestDateTime;
        private HashSet<IPAddressRange> currentRanges = new HashSet<IPAddressRange>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hostEnvironment">Host environment</param>
        /// <param name="requestMaker">Request maker</param>
        public CloudFlareIPAddressSet(IHostEnvironment hostEnvironment, IHttpRequestMaker requestMaker)
        {
            this.requestMaker = requestMaker;
            this.isProduction = hostEnvironment != null && hostEnvironment.IsProduction();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            cloudFlareLocker.Dispose();
        }

        /// <inheritdoc />
        public async Task<IReadOnlyCollection<IPAddressRange>> GetIPAddressRanges()
        {
            // Outside production no fetch happens and the initial empty set is returned, not the
            // fallback.
            if (!isProduction)
            {
                return currentRanges;
            }
            await cloudFlareLocker.WaitAsync();
            try
            {
                // Ranges are fetched at most once an hour; a failed fetch leaves the timestamp
                // unchanged, so the next call retries.
                if (IPBanService.UtcNow - lastRequestDateTime > TimeSpan.FromHours(1.0))
                {
                    currentRanges = await GetCloudflareIP();
                    lastRequestDateTime = IPBanService.UtcNow;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // An empty set after a fetch or a failure is replaced by the built-in list, so
                // production callers never get an empty result.
                if (currentRanges.Count == 0)
                {
                    currentRanges = CloudFlareIPStringsFallback();
                }
                cloudFlareLocker.Release();
            }
            return currentRanges;
        }

        private async Task<HashSet<IPAddressRange>> GetCloudflareIP()
        {
            // https://www.cloudflare.com/ips-v4

            string[] ipv4 = await GetStrings("https://www.cloudflare.com/ips-v4");
            string[] ipv6 = await GetStrings("https://www.cloudflare.com/ips-v6");
            // Union removes duplicate lines; one unparsable line makes the whole fetch fail and
            // keeps the previous ranges.
            var lst = ipv4.Union(ipv6).Select(i => IPAddressRange.Parse(i)).ToHashSet();
            Logger.Warn("Loaded {0} cloudflare ranges", lst.Count);
            return lst;
        }

        private async Task<string[]> GetStrings(string url)
        {
#pragma warning disable CA2234 // Pass system uri objects instead of strings
            var bytes = await requestMaker.MakeRequestAsync(new Uri(url));
            // Fewer than 16 bytes is treated as a bad response and is thrown, not parsed.
            if (bytes == null || bytes.Length < 16)
            {
                throw new InvalidDataException("Bad data from cloudflare");
            }
            // Lines are split on newline and trimmed, so CRLF endings and blank lines are
            // tolerated.
            return Encoding.UTF8.GetString(bytes).Split('\n').Select(s => s.Trim()).Where(s => s.Length != 0).ToArray();
#pragma warning restore CA2234 // Pass system uri objects instead of strings
        }

        /// <summary>
        /// Built-in range list used when no fetched ranges are available; it is parsed again on
        /// each use.
        /// </summary>
        private HashSet<IPAddressRange> CloudFlareIPStringsFallback()
        {
            return @"173.245.48.0/20
103.21.244.0/22
103.22.200.0/22
103.31.4.0/22
141.101.64.0/18
108.162.192.0/18
190.93.240.0/20
188.114.96.0/20
197.234.240.0/22
198.41.128.0/17
162.158.0.0/15
104.16.0.0/12
172.64.0.0/13
131.0.72.0/22
2400:cb00::/32
2606:4700::/32
2803:f800::/32
2405:b500::/32
2405:8100::/32
2a06:98c0::/29
2c0f:f248::/32
".Split('\n').Select(s => s.Trim()).Where(s => s.Length != 0).Select(i => IPAddressRange.Parse(i)).ToHashSet();
        }
    }
}
