/*
 * Keeps an in-memory firewall of per-country block rules in step with the country blacklist in the
 * stored settings, and pushes a web socket notice when a blocked address falls in one of those
 * rules. Each update reads the settings once, pulls each listed country's address ranges from the
 * API, writes them as a rule, and deletes leftover country rules. The settings are shared by the
 * update and by settings-change callbacks, which can start an update outside the 24-hour schedule.
 */
using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class BlacklistedCountryNotifier : BackgroundWorkerService, ISettingsChangedListener, IIPAddressEventHandler
    {
        /// <summary>
        /// Every rule this class creates is named with this prefix followed by the country code,
        /// for example "CB_US".
        /// </summary>
        private const string countryBlockRulePrefix = "CB_";

        private readonly IPBanMemoryFirewall countryFirewall = new IPBanMemoryFirewall();

        private Settings settings;

        public IReadOnlyDictionary<string, IPAddressCountryRangesModel> CurrentCountries { get; private set; } = new Dictionary<string, IPAddressCountryRangesModel>();

        public BlacklistedCountryNotifier(IServiceProviderSingleton serviceProvider) : base(serviceProvider)
        {
            // Country ranges are refreshed once a day unless a settings change starts an update
            // sooner.
            Interval = TimeSpan.FromHours(24.0);
        }

        private async Task UpdateBlacklistedCountries()
        {
            if (settings is null)
            {
                using (var db = Provider.GetIPBanProWebAdminDB(true, false))
                {
                    settings = db.Settings.First();
                }
            }
            // Without both API keys, nothing is fetched and the existing country rules stay as
            // they are.
            if (string.IsNullOrWhiteSpace(settings.PublicAPIKey) || string.IsNullOrWhiteSpace(settings.PrivateAPIKey))
            {
                return;
            }
            // An empty blacklist yields no countries, so the cleanup loop below deletes every
            // existing country rule.
            string[] countriesToBlock = settings.CountryBlacklist.Split(',', StringSplitOptions.RemoveEmptyEntries);
            List<string> countries = new List<string>();
            foreach (string countryToBlock in countriesToBlock)
            {
                // Only the two uppercase letters at the end are kept, with or without parentheses,
                // so "United States (US)" and "US" both give "US", and entries without such an
                // ending are skipped.
                Match m = Regex.Match(countryToBlock, @"^.*?\(?(?<code>[A-Z][A-Z])\)?$");
                if (m.Success)
                {
                    countries.Add(m.Groups["code"].Value);
                }
            }
            Dictionary<string, IPAddressCountryRangesModel> currentCountries = new Dictionary<string, IPAddressCountryRangesModel>();

            // find existing rules and remove them if the country is no longer blocked
            List<string> existingCountryBlockRuleNames = new List<string>(countryFirewall.GetRuleNames(countryBlockRulePrefix));

            using (var api = new IPBanProAPI())
            {
                api.SetKeys(settings.PublicAPIKey, settings.PrivateAPIKey);
                Logger.Info("Blocking {0} countries", countries.Count);

                // block ip ranges as needed for each country
                foreach (string country in countries)
                {
                    try
                    {
                        string rulePrefix = countryBlockRulePrefix + country;
                        IPAddressCountryRangesModel m = await api.GetIPAddressCountryRangesAsync(country);
                        currentCountries[country] = m;
                        // Rules that end with this country's prefix are removed from the deletion
                        // list, and RemoveAt(i--) steps back so the entry that slides into slot i
                        // is still checked.
                        for (int i = 0; i < existingCountryBlockRuleNames.Count; i++)
                        {
                            if (existingCountryBlockRuleNames[i].EndsWith(rulePrefix))
                            {
                                // leave this rule alone, it does not need to be deleted
                                existingCountryBlockRuleNames.RemoveAt(i--);
                            }
                        }
                        List<IPAddressRange> ranges = m.CountryRanges.Ranges.Select(r => IPAddressRange.Parse(r)).ToList();
                        // Rebuilds this country's rule from the ranges just fetched.
                        await countryFirewall.BlockIPAddresses(rulePrefix, ranges);
                    }
                    catch (Exception ex)
                    {
                        // One failed country is logged and skipped, so the other countries are
                        // still processed.
                        Logger.Error(ex);
                    }
                }
            }

            // rules left in the list need to be removed
            foreach (string ruleName in existingCountryBlockRuleNames)
            {
                Logger.Info("Removed country firewall rule for {0}", ruleName);
                // What remains is rules whose country was not kept by the loop above.
                countryFirewall.DeleteRule(ruleName);
            }

            // let listeners know the countries have been updated
            CurrentCountries = currentCountries;
        }

        /// <summary>
        /// Each scheduled tick runs a full refresh of the country rules.
        /// </summary>
        protected override Task OnUpdate()
        {
            return UpdateBlacklistedCountries();
        }

        void ISettingsChangedListener.SettingsChanged(Settings newSettings)
        {
            if (settings is null)
            {
                // The first settings seen are only stored, and the scheduled update does the
                // fetching.
                settings = newSettings;
            }
            else if (settings.CountryBlacklist != newSettings.CountryBlacklist ||
                settings.PrivateAPIKey != newSettings.PrivateAPIKey ||
                settings.PublicAPIKey != newSettings.PublicAPIKey)
            {
                settings = newSettings;
                // Starts a refresh on the thread pool without waiting for it, but only when the
                // blacklist or either key changed.
                Task.Run(Update).GetAwaiter();
            }
        }

        Task IIPAddressEventHandler.HandleIPAddressEvent(System.Net.IPAddress ipAddress, string machineGuid, string source, string userName, bool userNameMatch, string osName, string osVersion, IPAddressEventType type, DateTime timestamp, string message)
        {
            string ipString = ipAddress.ToString();
            // Only Blocked events are reported, and only when a web socket server is registered
            // and the address lies inside one of the country rules.
            if (type == IPAddressEventType.Blocked && Provider.TryGetService(out WebSocketServer server) &&
                countryFirewall.IsIPAddressBlocked(ipString, out string existingRuleName))
            {
                // a country ip address was blocked, send that information to the web socket clients (web admin pages)
                var msg = new Message { Name = "push_ipaddress_event", Parameters = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("Message", "IPBan Pro web admin country block, ip: " + ipString + ", rule: " + existingRuleName) }, Data = new IPAddressEvent { IPAddress = ipString, Type = IPAddressEventType.Attempt } };
                server.QueueMessageForClients(MessagePriority.low, msg, null);
            }
            return Task.CompletedTask;
        }
    }
}
