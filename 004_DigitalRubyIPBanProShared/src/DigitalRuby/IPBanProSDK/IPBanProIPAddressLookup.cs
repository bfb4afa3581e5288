using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Looks up address geography through the cloud data API, signed with the key pair of the current settings
    /// </summary>
    public class IPBanProIPAddressLookup : IIPAddressLookup
    {
        private readonly Func<Settings> getSettings;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="getSettings">Gets the current settings, which hold the key pair</param>
        public IPBanProIPAddressLookup(Func<Settings> getSettings)
        {
            this.getSettings = getSettings;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<IPAddressGeographyModel>> LookupIPAddressesAsync(IEnumerable<string> ipAddresses)
        {
            Settings settings = getSettings();
            if (settings is null || string.IsNullOrWhiteSpace(settings.PublicAPIKey) || string.IsNullOrWhiteSpace(settings.PrivateAPIKey))
            {
                // without both keys the lookup is off: no result for any address
                return ipAddresses.Select(i => new IPAddressGeographyModel()).ToList();
            }
            using IPBanProAPI api = new IPBanProAPI();
            api.SetKeys(settings.PublicAPIKey, settings.PrivateAPIKey);
            return (await api.LookupIPAddressesAsync(ipAddresses)).IPAddresses;
        }
    }
}
