/*
 * Background maintenance for the web admin database. After a five-second start delay, each tick
 * first deletes blacklist and login rows older than the user's retention period and then fills in
 * geography for up to ten unresolved addresses. Each step catches and logs its own errors, so a
 * failed delete still lets address resolution run.
 */
using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DigitalRuby.IPBanProWebAdmin
{
    public class IPBanProDBService : BackgroundWorkerService, IDisposable
    {
        public IPBanProDBService(IServiceProviderSingleton provider) : base(provider)
        {
        }

        private async Task RemoveOldData()
        {
            try
            {
                UserSettingsService userSettingsService = Provider.GetService<UserSettingsService>();
                // No settings service, or a retention under one hour such as zero, turns deletion
                // off.
                if (userSettingsService is null || userSettingsService.DeleteDataOlderThan.TotalHours < 1.0)
                {
                    return;
                }
                // With a 30-day retention, every row created before now minus 30 days is deleted
                // from all three tables.
                DateTime cutoff = IPBanService.UtcNow - userSettingsService.DeleteDataOlderThan;
                using (var db = Provider.GetIPBanProWebAdminDB())
                {
                    string sql = @"DELETE FROM ""BlacklistedIPAddresses"" WHERE ""CreatedAt"" < {0};
DELETE FROM ""FailedLoginAttempts"" WHERE ""CreatedAt"" < {0};
DELETE FROM ""SuccessLoginAttempts"" WHERE ""CreatedAt"" < {0};";
                    // MySQL and MariaDB quote names with back ticks
                    sql = (db.DbType == DatabaseType.MySql ? sql.Replace('"', '`') : sql);
                    // The cutoff is passed as the value for the {0} placeholder instead of being
                    // written into the SQL text.
                    await db.Database.ExecuteSqlRawAsync(sql, cutoff);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private async Task ResolveIPAddresses()
        {
            try
            {
                if (Provider.TryGetService(out IIPAddressLookup lookupService))
                {
                    using (var db = Provider.GetIPBanProWebAdminDB())
                    {
                        // Never-resolved rows ("" or "?") go first; rows whose last lookup came
                        // back empty or partial ("??") are retried only when none remain. Ten per
                        // run keeps each pass to a small lookup batch.
                        var ipAddresses = db.IPAddresses.Where(i => i.Country == string.Empty || i.Country == "?").Take(10).ToArray();
                        // When the first query finds nothing, the next batch is taken from the
                        // "??" rows.
                        if (ipAddresses.Length == 0)
                        {
                            ipAddresses = db.IPAddresses.Where(i => i.Country == "??").Take(10).ToArray();
                        }
                        if (ipAddresses.Length > 0)
                        {
                            IPAddressLookupHelper lookupHelper = new IPAddressLookupHelper(Provider);
                            await lookupHelper.ResolveIPAddressesAsync(ipAddresses);
                            // The helper changes the tracked address rows in place, so saving the
                            // context writes the resolved fields.
                            await db.SaveChangesAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// If the token is cancelled during the delay, Task.Delay throws and the base loop is never
        /// started.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // start a delay so as not to crash or slow down the start, this is a background service and is not critical to start
            await Task.Delay(5000, stoppingToken);
            // After the delay, control passes to the base worker loop.
            await base.ExecuteAsync(stoppingToken);
        }

        protected override async Task OnUpdate()
        {
            // Old rows are deleted before the lookup batch is chosen.
            await RemoveOldData();
            await ResolveIPAddresses();
        }
    }
}
