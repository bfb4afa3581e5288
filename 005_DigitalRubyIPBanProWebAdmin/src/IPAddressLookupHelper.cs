using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// Fills in location and host name on stored address records from a geography lookup, falling
    /// back to DNS when no ISP is known.
    /// </summary>
    public class IPAddressLookupHelper
    {
        private readonly IServiceProviderSingleton provider;

        private async Task<IPAddress> UpdateModelObject(IPAddress address, IPAddressGeographyModel result)
        {
            if (result is null || result.Geography is null)
            {
                // "?" marks an address never looked up, while "??" marks one that was looked up
                // with no result or an empty field; the database service uses that split to decide
                // which rows to try first.
                address.City = address.Region = address.Country = address.HostName = "??";
            }
            else
            {
                address.City = result.Geography.City ?? "??";
                address.Region = result.Geography.Region ?? "??";
                address.Country = result.Geography.Country ?? "??";
                address.HostName = result.Geography.ISP ?? "??";
                // An empty or unknown ISP falls back to a reverse DNS lookup; a failed lookup
                // leaves "??".
                if (string.IsNullOrWhiteSpace(address.HostName) || address.HostName == "?" || address.HostName == "??")
                {
                    if (provider.TryGetService(out IDnsLookup dns))
                    {
                        try
                        {
                            // lookup host name, no need to check is valid IP address as the IPAddress class prevents invalid addresses
                            var hostEntry = await dns.GetHostEntryAsync(address.IPString);
                            address.HostName = hostEntry.HostName;
                        }
                        catch
                        {
                            address.HostName = "??";
                        }
                    }
                }
            }
            return address;
        }

        public IPAddressLookupHelper(IServiceProviderSingleton provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Resolve a list of ip addresses
        /// </summary>
        /// <param name="ipAddresses">Ip addresses</param>
        /// <returns>Task</returns>
        public async Task ResolveIPAddressesAsync(IReadOnlyList<IPAddress> ipAddresses)
        {
            if (provider.TryGetService(out IIPAddressLookup lookupService))
            {
                var results = await lookupService.LookupIPAddressesAsync(ipAddresses.Select(i => i.IPString));
                // Results are matched to addresses by index, so the lookup must return them in the
                // same order as the input.
                for (int i = 0; i < results.Count; i++)
                {
                    IPAddressGeographyModel geo = results[i];
                    await UpdateModelObject(ipAddresses[i], geo);
                }
            }
        }
    }
}
