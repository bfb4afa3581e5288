/*
 * Runs a background worker on a five-minute interval that fetches the recent banned IP list
 * through the IPBanPro API, trims it to the configured length and queues it for web socket
 * clients. Fetches go through a memory cache entry under one key, which SettingsChanged removes to
 * force a fresh fetch. Each fetch compares the new list with the previous one and stores additions
 * and removals in two shared lists, guarded by a lock on the add list. Timed updates send only
 * those differences and then clear them, while a call with deltas false sends the whole cached
 * list. Settings come from the listener callback, or from the database on the first send if no
 * callback has arrived yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class RecentBannedListNotifier : BackgroundWorkerService, ISettingsChangedListener
    {
        private static readonly TimeSpan fiveMinutes = TimeSpan.FromMinutes(5.0);
        /// <summary>
        /// Used as the cache lifetime, so an entry created during one timed update has expired by
        /// the next one, five minutes later.
        /// </summary>
        private static readonly TimeSpan fiveMinutesMinusOneSecond = fiveMinutes - TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// Entries in the newest fetch that were not in the previous one. Only a fetch fills this
        /// list and its partner, and only sending a delta clears them.
        /// </summary>
        private readonly List<RecentBannedIPAddress> addBans = new List<RecentBannedIPAddress>();
        private readonly List<RecentBannedIPAddress> removeBans = new List<RecentBannedIPAddress>();
        private Settings settings;
        /// <summary>
        /// The previous fetch, used as the baseline for differences; null until the first fetch.
        /// </summary>
        private RecentBannedIPAddressesModel lastModel;

        /// <summary>
        /// The number of entries kept after trimming in the last fetch.
        /// </summary>
        public int Count { get; private set; }

        public RecentBannedListNotifier(IServiceProviderSingleton serviceProvider) : base(serviceProvider)
        {
            Interval = fiveMinutes;
        }

        public override void Dispose()
        {
            base.Dispose();

            settings = null;
            lastModel = null;

            addBans.Clear();
            removeBans.Clear();
        }

        void ISettingsChangedListener.SettingsChanged(Settings newSettings)
        {
            // Also refreshes when no settings were held before this call.
            bool refresh = settings == null ||
                settings.RecentListCount != newSettings.RecentListCount ||
                settings.PrivateAPIKey != newSettings.PrivateAPIKey ||
                settings.PublicAPIKey != newSettings.PublicAPIKey;
            settings = newSettings;
            if (refresh)
            {
                // Only a change to the list length or either API key triggers an immediate
                // refresh, from the new settings and not the cached list; other setting changes
                // wait for the next timed update. The task is not awaited, so the caller is not
                // blocked.
                Provider.GetService<IMemoryCache>()?.Remove("SendRecentBannedList");
                _ = Task.Run(async () => { await base.Update(); }).GetAwaiter();
            }
        }

        /// <summary>
        /// Serves as the cache factory. If the API call throws, the exception propagates, the entry
        /// gets no size or expiry from this method, and the API client is still disposed.
        /// </summary>
        private async Task<Message> RetrieveRecentListInternal(ICacheEntry entry)
        {
            IPBanProAPI api = new IPBanProAPI();
            try
            {
                api.SetKeys(settings.PublicAPIKey, settings.PrivateAPIKey);
                RecentBannedIPAddressesModel model = await api.GetRecentBanListAsync();
                // For example, 100 returned entries with RecentListCount 20 keeps the first 20; a
                // shorter list is kept whole.
                model.RecentBannedIPAddresses = model.RecentBannedIPAddresses.Take(settings.RecentListCount).ToList();
                Count = model.RecentBannedIPAddresses.Count;
                Message message = new Message
                {
                    Name = "push_recent_blacklist",
                    Parameters = new List<KeyValuePair<string, object>>(new[] { new KeyValuePair<string, object>("Count", model.RecentBannedIPAddresses.Count) }),
                    Data = model.RecentBannedIPAddresses
                };
                lock (addBans)
                {
                    addBans.Clear();
                    removeBans.Clear();
                    if (lastModel != null)
                    {
                        // Except compares entries using RecentBannedIPAddress equality and also
                        // drops duplicates.
                        addBans.AddRange(model.RecentBannedIPAddresses.Except(lastModel.RecentBannedIPAddresses));
                        removeBans.AddRange(lastModel.RecentBannedIPAddresses.Except(model.RecentBannedIPAddresses));
                    }
                    else
                    {
                        // With no baseline, every entry counts as added, so the first timed update
                        // sends the whole list as a delta.
                        addBans.AddRange(model.RecentBannedIPAddresses);
                    }
                    lastModel = model;
                }

                // set the cost to the size of the list plus some overhead
                entry.Size = (model.RecentBannedIPAddresses.Count * 32) + 32; // 32 bytes per RecentBannedIPAddress, plus 32 bytes for message overhead
                entry.AbsoluteExpirationRelativeToNow = fiveMinutesMinusOneSecond;

                return message;
            }
            finally
            {
                api?.Dispose();
            }
        }

        /// <summary>
        /// Uses the same cache key that SettingsChanged removes.
        /// </summary>
        private Task<Message> RetrieveRecentList(IServiceProviderSingleton provider)
        {
            return provider
                .GetService<IMemoryCache>()
                .GetOrCreateCollapsedAsync<Message>("SendRecentBannedList", (entry) => RetrieveRecentListInternal(entry));
        }

        /// <summary>
        /// Returns false when either API key is blank, the list length is zero or less, or no
        /// message is produced. A null connection passes null as the target list; otherwise only
        /// that connection is targeted.
        /// </summary>
        internal async Task<bool> SendRecentBannedList(bool deltas, IServiceProviderSingleton provider, WebSocketServer server, WebSocketServerConnection connection = null)
        {
            if (settings == null)
            {
                using IPBanProWebAdminDB db = Provider.GetIPBanProWebAdminDB(true, false);
                // Reads the first row of the settings table.
                settings = db.Settings.First();
            }
            if (string.IsNullOrWhiteSpace(settings.PublicAPIKey) ||
                string.IsNullOrWhiteSpace(settings.PrivateAPIKey) ||
                settings.RecentListCount <= 0)
            {
                return false;
            }

            Message message = await provider.GetRequiredService<RecentBannedListNotifier>().RetrieveRecentList(provider);
            if (message == null)
            {
                return false;
            }
            if (deltas)
            {
                // When nothing changed, nothing is queued but true is still returned.
                if (addBans != null && removeBans != null && lastModel != null && (addBans.Count != 0 || removeBans.Count != 0))
                {
                    lock (addBans)
                    {
                        Message deltaMessage = new Message
                        {
                            Name = "push_recent_blacklist_delta",
                            Data = new
                            {
                                Add = addBans.ToList(),
                                Remove = removeBans.ToList()
                            }
                        };
                        // sent once: a later update without a new fetch sends no delta again
                        addBans.Clear();
                        removeBans.Clear();
                        server.QueueMessageForClients(MessagePriority.low, deltaMessage, connection == null ? null : new IQueueMessage[] { connection });
                    }
                }
            }
            else
            {
                server.QueueMessageForClients(MessagePriority.low, message, connection == null ? null : new IQueueMessage[] { connection });
            }
            return true;
        }

        /// <summary>
        /// Does nothing when no WebSocketServer is registered.
        /// </summary>
        protected override async Task OnUpdate()
        {
            if (Provider.TryGetService<WebSocketServer>(out WebSocketServer server))
            {
                // send low priority messages delta updates only, as they are usually sent every 5 minutes, we don't want to send an entire list that often
                await SendRecentBannedList(true, Provider, server);
            }
        }
    }
}
