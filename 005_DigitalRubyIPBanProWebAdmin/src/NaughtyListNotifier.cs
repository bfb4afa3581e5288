/*
 * This fetches the naughty list through the IPBanPro API, keeps the configured number of leading
 * entries and pushes the list to web socket clients, either whole or as the adds and removes since
 * the previous fetch. The built message is held in a memory cache for fifteen minutes under a
 * single key. Only a real fetch, on a cache miss, recomputes the static add and remove lists by
 * comparing against the last model. A background update every fifteen minutes sends deltas. A
 * settings change to the API keys or the count evicts the cache and triggers an update at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class NaughtyListNotifier : BackgroundWorkerService, ISettingsChangedListener
    {
        private static readonly TimeSpan fifteenMinutes = TimeSpan.FromMinutes(15.0);
        /// <summary>
        /// Static, so every instance shares it. Access is guarded by locking addBans itself, and
        /// the list is filled only inside the cache factory.
        /// </summary>
        private static readonly List<BannedIPAddress> addBans = new List<BannedIPAddress>();
        private static readonly List<BannedIPAddress> removeBans = new List<BannedIPAddress>();

        private Settings? settings;
        private BannedIPAddressesModel? lastModel;

        public int Count { get; private set; }

        /// <summary>
        /// Runs only on a cache miss, as the factory for the cached message. It reads the API keys
        /// and the count from settings.
        /// </summary>
        private async Task<Message?> RetrieveNaughtyListInternal(ICacheEntry entry)
        {
            using var api = new IPBanProAPI();
            api.SetKeys(settings.PublicAPIKey, settings.PrivateAPIKey);
            BannedIPAddressesModel model = await api.GetNaughtyListAsync();

            // only send recent items down to the client, to save bandwidth
            model.BannedIPAddresses = model.BannedIPAddresses.Take(settings.NaughtyListCount).ToList();
            // Count reflects the trimmed list, not the full size the API returned.
            Count = model.BannedIPAddresses.Count;

            Message message = new Message
            {
                Name = "push_naughty_blacklist",
                Parameters = new List<KeyValuePair<string, object?>>
                {
                    new KeyValuePair<string, object?>(nameof(BannedIPAddressesModel.BannedIPAddresses.Count), model.BannedIPAddresses.Count)
                },
                Data = model.BannedIPAddresses
            };

            lock (addBans)
            {
                addBans.Clear();
                removeBans.Clear();
                if (lastModel is not null)
                {
                    // Except uses the equality BannedIPAddress defines and yields distinct items,
                    // so added entries are those only in the new list and removed entries are
                    // those only in the old one.
                    addBans.AddRange(model.BannedIPAddresses.Except(lastModel.BannedIPAddresses));
                    removeBans.AddRange(lastModel.BannedIPAddresses.Except(model.BannedIPAddresses));
                }
                else
                {
                    // With no earlier model, every entry counts as added.
                    addBans.AddRange(model.BannedIPAddresses);
                }
                lastModel = model;
            }

            // guess about 32 bytes per IP, to avoid serialization and reduce chance for overload
            const long ipSize = 32L;
            // Example: 100 addresses give 100 * 32 + 32 = 3232. The extra 32 keeps an empty list
            // above zero size.
            entry.Size = (model.BannedIPAddresses.Count * ipSize) + ipSize;
            entry.AbsoluteExpirationRelativeToNow = fifteenMinutes;

            return message;
        }

        private Task<Message?> RetrieveNaughtyList(IServiceProviderSingleton provider)
        {
            var cache = provider.GetService<IMemoryCache>()!;
            // The key must match the one SettingsChanged removes.
            return cache.GetOrCreateCollapsedAsync("SendNaughtyList", RetrieveNaughtyListInternal)!;
        }

        internal async Task<bool> SendNaughtyList(bool deltas, IServiceProviderSingleton provider, WebSocketServer server, IQueueMessage? connection = null)
        {
            if (settings is null)
            {
                // First throws if the settings table is empty.
                using var db = Provider.GetIPBanProWebAdminDB(true, false);
                settings = db.Settings.First();
            }
            // Without both API keys or a positive naughty list count nothing is fetched and false is
            // returned.
            if (string.IsNullOrWhiteSpace(settings.PublicAPIKey) || string.IsNullOrWhiteSpace(settings.PrivateAPIKey) || settings.NaughtyListCount <= 0)
            {
                return false;
            }
            // The fetch runs on the notifier resolved from the provider, so the cache factory uses
            // that instance's settings and lastModel.
            var naughtyList = provider.GetRequiredService<NaughtyListNotifier>();
            var message = await naughtyList.RetrieveNaughtyList(provider);
            if (message is not null)
            {
                if (deltas)
                {
                    // When deltas are requested and nothing changed since the last fetch, nothing
                    // is queued, yet true is still returned.
                    if (addBans is not null &&
                        removeBans is not null &&
                        lastModel is not null &&
                        (addBans.Count != 0 || removeBans.Count != 0))
                    {
                        Message m;
                        // Taken so the delta message pairs copies of addBans and removeBans from the
                        // same fetch; once sent they are cleared, so a later update without a new
                        // fetch sends no delta again.
                        lock (addBans)
                        {
                            m = new Message
                            {
                                Name = "push_naughty_blacklist_delta",
                                Data = new
                                {
                                    bansAdded = addBans.ToList(),
                                    bansRemoved = removeBans.ToList()
                                }
                            };
                            addBans.Clear();
                            removeBans.Clear();
                        }
                        // A given connection becomes the only target; otherwise null is passed as
                        // the target list.
                        server.QueueMessageForClients(MessagePriority.low, m, connection is null ? null : new[] { connection });
                    }
                }
                else
                {
                    // The full cached list is sent, and the delta lists are left untouched.
                    server.QueueMessageForClients(MessagePriority.low, message, connection is null ? null : new[] { connection });
                }
                return true;
            }
            return false;
        }

        protected override async Task OnUpdate()
        {
            if (Provider.TryGetService(out WebSocketServer? server))
            {
                // Scheduled runs send deltas to no single connection, and are skipped when no
                // WebSocketServer is registered.
                await SendNaughtyList(true, Provider, server!);
            }
        }

        public NaughtyListNotifier(IServiceProviderSingleton serviceProvider) : base(serviceProvider)
        {
            Interval = fifteenMinutes;
        }

        void ISettingsChangedListener.SettingsChanged(Settings newSettings)
        {
            // Refresh only when a value affecting the fetch changes, from the new settings and not
            // the cached list; settings is replaced either way.
            bool refresh = settings is null ||
                settings.NaughtyListCount != newSettings.NaughtyListCount ||
                settings.PrivateAPIKey != newSettings.PrivateAPIKey ||
                settings.PublicAPIKey != newSettings.PublicAPIKey;
            settings = newSettings;
            if (refresh)
            {
                Provider.GetService<IMemoryCache>()?.Remove("SendNaughtyList");
                // Update is started on the thread pool and not awaited, so the listener returns
                // before the new list is fetched.
                _ = Task.Run(Update).GetAwaiter();
            }
        }
    }
}
