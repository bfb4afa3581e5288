/*
 * Stores the web admin's data (settings, machines, IP addresses, failed and successful logins,
 * blacklisted IPs) through an Entity Framework Core context. SetupInitialDatabase seeds a Settings
 * row from the application config file when none exists, publishes it in the static
 * CurrentSettings and tells every registered ISettingsChangedListener. The SaveChangesAsync
 * override republishes and renotifies whenever a tracked Settings row is saved as modified. The
 * upsert methods find or create a row, save, and on a failed save detach the row and re-read it.
 * Contexts come from the extension method, which builds them with the static DatabaseFactory and
 * attaches the Provider used for listener lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// Every string column is forced non-nullable in the model, so the add and upsert methods turn
    /// null text into string.Empty before saving.
    /// </summary>
    public class IPBanProWebAdminDB : BaseDbContext
    {
        /// <summary>
        /// Used to resolve settings listeners and, in SaveChangesAsync, to open a second read-only
        /// context; GetIPBanProWebAdminDB sets it on each context it creates.
        /// </summary>
        public IServiceProviderSingleton Provider { get; set; }

        /// <summary>
        /// Static, so one value is shared by all contexts. It stays null until SetupInitialDatabase
        /// runs, and GetBlackListedIPAddresses (when maxCount is null) and
        /// GetWhitelistedIPAddresses read it without a null check.
        /// </summary>
        public static Settings CurrentSettings { get; private set; }

        public DbSet<Settings> Settings { get; set; }
        public DbSet<Machine> Machines { get; set; }
        public DbSet<IPAddress> IPAddresses { get; set; }
        public DbSet<FailedLoginAttempt> FailedLoginAttempts { get; set; }
        public DbSet<SuccessLoginAttempt> SuccessLoginAttempts { get; set; }
        public DbSet<BlacklistedIPAddress> BlacklistedIPAddresses { get; set; }

        /// <summary>
        /// Runs the base setup first so the Settings table can be queried, then seeds defaults only
        /// when the table is empty.
        /// </summary>
        public override void SetupInitialDatabase(string serverUrl)
        {
            base.SetupInitialDatabase(serverUrl);

            // if no settings, load from DigitalRuby.IPBan.dll.config
            Settings settings = Settings.FirstOrDefault();
            if (settings == null)
            {
                // Tries the running executable's config file first, then a file named
                // DigitalRuby.IPBan.dll.config in that same directory.
                string configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
                if (!File.Exists(configPath))
                {
                    configPath = Path.Combine(Path.GetDirectoryName(configPath), "DigitalRuby.IPBan.dll.config");
                    if (!File.Exists(configPath))
                    {
                        throw new FileNotFoundException("Missing application configuration file " + configPath);
                    }
                }
                string configXml = File.ReadAllText(configPath);
                // The raw config text is passed through the service config helper together with
                // serverUrl before it is stored.
                configXml = IPBanProServiceConfigHelper.ChangeConfig(configXml, serverUrl);
                // The three list limits default to 50000, SMTP defaults to port 587 with SSL, and
                // the templates use numbered placeholders filled in by string formatting
                // elsewhere.
                settings = new Settings
                {
                    BaseUrl = serverUrl,
                    ConfigXml = configXml,
                    CountryBlacklist = string.Empty,
                    MaxActiveBlacklistedIPAddresses = 50000,
                    RecentListCount = 50000,
                    NaughtyListCount = 50000,
                    PrivateAPIKey = string.Empty,
                    PublicAPIKey = string.Empty,
                    NotificationFlags = IPAddressEventFlags.FailedLogin | IPAddressEventFlags.SuccessfulLogin | IPAddressEventFlags.Blocked,
                    SmtpFrom = string.Empty,
                    SmtpPassword = string.Empty,
                    SmtpPort = 587,
                    SmtpEnableSsl = true,
                    SmtpServer = string.Empty,
                    SmtpTo = string.Empty,
                    SmtpBodyTemplate = "Details...\r\nMachine Name: {0}\r\nUser Name: {1}\r\nLocal IP Address: {2}\r\nRemote IP Address: {3}\r\nRemote Host: {4}\r\nCity: {5}\r\nRegion: {6}\r\nCountry: {7}\r\nEvent Type: {8}\r\n\r\nSent using IP Ban Pro\r\nhttps://software.example",
                    SmtpSubjectTemplate = "[IPBAN] IP Address {3} Was {8} on Machine {0}",
                    SmtpUser = string.Empty,
                    SmtpWhoIsSubjectTemplate = "Your IP Address {0} is Hacking, Please Investigate",
                    SmtpWhoIsBodyTemplate = "We have detected multiple hacking attempts from your ip address {0} ({1}) to access our systems.\r\n\r\nLog of attempts:\r\n{2}\r\n\r\nPlease investigate this problem.\r\n\r\nSent using IP Ban Pro\r\nhttps://software.example"
                };
                Settings.Add(settings);
                // This uses the synchronous SaveChanges, which is not overridden here, so
                // listeners are not notified until the explicit call below.
                SaveChanges();
            }

            // notify settings change
            CurrentSettings = Settings.First();
            // Listeners get the row just read back, whether it was seeded now or already stored;
            // if several Settings rows exist, only the first is used.
            NotifySettingsChange();
        }

        /// <summary>
        /// Hands CurrentSettings to each listener in registration order; a listener that throws is
        /// skipped so the rest still run.
        /// </summary>
        private void NotifySettingsChange()
        {
            IEnumerable<ISettingsChangedListener> observers = Provider.GetService<IEnumerable<ISettingsChangedListener>>();
            if (observers != null)
            {
                foreach (ISettingsChangedListener observer in observers)
                {
                    try
                    {
                        observer?.SettingsChanged(CurrentSettings);
                    }
                    catch
                    {
                        // swallow, don't let one bad observer break others
                    }
                }
            }
        }

        /// <summary>
        /// Besides the base model, gives every entity an identity key, adds lookup and uniqueness
        /// indexes, and forces string columns to be non-nullable.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);

            // entities
            builder.Entity<Machine>().Property(m => m.Id).HasIdentityAnnotation();
            // The unique MachineGuid is what every guid lookup in this class relies on to find at
            // most one machine.
            builder.Entity<Machine>().HasIndex(m => new { m.MachineGuid }).IsUnique();
            builder.Entity<Machine>().HasIndex(m => m.FQDN);
            builder.Entity<Machine>().HasIndex(m => m.LocalIPAddress);
            builder.Entity<IPAddress>().Property(m => m.Id).HasIdentityAnnotation();
            // The unique IPString index is the one a concurrent UpsertIPAddress can hit; the save
            // failure is handled there.
            builder.Entity<IPAddress>().HasIndex(e => new { e.IPString }).IsUnique();
            builder.Entity<IPAddress>().HasIndex(e => new { e.Country, e.Region, e.City });
            // Because IPString alone is already unique, this pair can never collide; it serves the
            // newest-first ordering used by GetBlackListedIPAddresses.
            builder.Entity<IPAddress>().HasIndex(e => new { e.UpdatedAt, e.IPString }).IsUnique();
            builder.Entity<FailedLoginAttempt>().Property(m => m.Id).HasIdentityAnnotation();
            // With the same three columns unique in both orders, a second login attempt with the
            // same machine, IP and timestamp fails to save, and the Add methods let that exception
            // propagate.
            builder.Entity<FailedLoginAttempt>().HasIndex(e => new { e.MachineId, e.CreatedAt, e.IPAddressId }).IsUnique();
            builder.Entity<FailedLoginAttempt>().HasIndex(e => new { e.CreatedAt, e.MachineId, e.IPAddressId }).IsUnique();
            builder.Entity<SuccessLoginAttempt>().Property(m => m.Id).HasIdentityAnnotation();
            builder.Entity<SuccessLoginAttempt>().HasIndex(e => new { e.MachineId, e.CreatedAt, e.IPAddressId }).IsUnique();
            builder.Entity<SuccessLoginAttempt>().HasIndex(e => new { e.CreatedAt, e.MachineId, e.IPAddressId }).IsUnique();
            builder.Entity<BlacklistedIPAddress>().Property(m => m.Id).HasIdentityAnnotation();
            // At most one blacklist row per IP address.
            builder.Entity<BlacklistedIPAddress>().HasIndex(e => e.IPAddressId).IsUnique();
            builder.Entity<Settings>().Property(m => m.Id).HasIdentityAnnotation();
            // every text column is non-nullable, as in InitialCreate
            foreach (var property in builder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()).Where(p => p.ClrType == typeof(string))) { property.IsNullable = false; }
        }

        public IPBanProWebAdminDB(DbContextOptions options, DatabaseType dbType, bool readOnly = false, bool migrate = false)
            : base(options, dbType, readOnly, migrate)
        {

        }

        /// <summary>
        /// Only the first tracked Settings entry is examined. When it is Modified, the stored row
        /// is read through a separate read-only context before the base save; its existence then
        /// acts only as a flag. After a successful save the tracked entity becomes CurrentSettings
        /// and listeners are told; if the base save throws, nothing is published.
        /// </summary>
        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            var settingsEntry = ChangeTracker.Entries<Settings>().FirstOrDefault();
            Settings newSettings = settingsEntry?.Entity;
            Settings oldSettings = null;
            if (newSettings != null && settingsEntry.State == EntityState.Modified)
            {
                using (var db = Provider.GetIPBanProWebAdminDB(true))
                {
                    oldSettings = await db.Settings.FirstOrDefaultAsync();
                }
            }
            int result = await base.SaveChangesAsync(cancellationToken);
            if (oldSettings != null && newSettings != null)
            {
                CurrentSettings = newSettings;
                NotifySettingsChange();
            }
            return result;
        }

        /// <summary>
        /// Returns the IP row, creating it with "?" placeholders for host and location if missing,
        /// and stamps UpdatedAt on each call. For example, two calls for the same address create
        /// one row and leave UpdatedAt at the second call's time.
        /// </summary>
        public async Task<IPAddress> UpsertIPAddress(string ipString)
        {
            IPAddress ip = await IPAddresses.FirstOrDefaultAsync(i => i.IPString == ipString);
            if (ip == null)
            {
                ip = new IPAddress { IPString = ipString, HostName = "?", City = "?", Region = "?", Country = "?" };
                IPAddresses.Add(ip);
            }
            ip.UpdatedAt = IPBanService.UtcNow;
            // A concurrent caller can insert the same IPString first and trip the unique index.
            // The error is logged, the failed row is let go so later saves on this context don't
            // repeat it, and the stored row is re-read, which may be null if none exists.
            try
            {
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Detaching keeps the failed insert or update from being retried by later saves on
                // this context.
                Entry(ip).State = EntityState.Detached;
                ip = await IPAddresses.FirstOrDefaultAsync(i => i.IPString == ipString);
            }
            return ip;
        }

        /// <summary>
        /// Ensures the IP row exists first, returning null if it cannot be obtained, then finds or
        /// creates the blacklist row; CreatedAt is refreshed on every call, not only on creation.
        /// </summary>
        public async Task<BlacklistedIPAddress> UpsertBlackListedIPAddress(string ipString)
        {
            IPAddress dbIp = await UpsertIPAddress(ipString);
            if (dbIp == null)
            {
                return null;
            }
            // Matches through the IPAddress navigation, so it finds the row created for dbIp by
            // IPString rather than by id.
            BlacklistedIPAddress ip = await BlacklistedIPAddresses.FirstOrDefaultAsync(b => b.IPAddress.IPString == ipString);
            if (ip == null)
            {
                ip = new BlacklistedIPAddress { IPAddressId = dbIp.Id };
                BlacklistedIPAddresses.Add(ip);
            }
            ip.CreatedAt = IPBanService.UtcNow;
            try
            {
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Same recovery as UpsertIPAddress: detach the failed row and return whatever
                // blacklist row is stored, possibly null.
                Entry(ip).State = EntityState.Detached;
                ip = await BlacklistedIPAddresses.FirstOrDefaultAsync(b => b.IPAddress.IPString == ipString);
            }
            return ip;
        }

        /// <summary>
        /// Returns null when the machine guid is unknown or the IP row can't be obtained. This
        /// costs two saves, one inside UpsertIPAddress and one for the attempt, and a duplicate
        /// attempt throws from the second save.
        /// </summary>
        public async Task<FailedLoginAttempt> AddFailedLoginAttempt(string guid, string remoteIp, string userName, string source, DateTime timestamp)
        {
            Machine machine = await Machines.FirstOrDefaultAsync(m => m.MachineGuid == guid);
            if (machine == null)
            {
                return null;
            }
            IPAddress ipAddress = await UpsertIPAddress(remoteIp);
            if (ipAddress == null)
            {
                return null;
            }
            FailedLoginAttempt fail = new FailedLoginAttempt
            {
                CreatedAt = timestamp,
                IPAddressId = ipAddress.Id,
                MachineId = machine.Id,
                UserName = userName ?? string.Empty,
                Source = source ?? string.Empty
            };
            FailedLoginAttempts.Add(fail);
            await SaveChangesAsync();
            // The navigations are set after saving so the caller gets the machine and IP details
            // without another query.
            fail.Machine = machine;
            fail.IPAddress = ipAddress;
            return fail;
        }

        /// <summary>
        /// Same flow as AddFailedLoginAttempt, writing to the successful-login table.
        /// </summary>
        public async Task<SuccessLoginAttempt> AddSuccessLoginAttempt(string guid, string remoteIp, string userName, string source, DateTime timestamp)
        {
            Machine machine = await Machines.FirstOrDefaultAsync(m => m.MachineGuid == guid);
            if (machine == null)
            {
                return null;
            }
            IPAddress ipAddress = await UpsertIPAddress(remoteIp);
            if (ipAddress == null)
            {
                return null;
            }
            SuccessLoginAttempt success = new SuccessLoginAttempt
            {
                CreatedAt = timestamp,
                IPAddressId = ipAddress.Id,
                MachineId = machine.Id,
                UserName = userName ?? string.Empty,
                Source = source ?? string.Empty
            };
            SuccessLoginAttempts.Add(success);
            await SaveChangesAsync();
            success.Machine = machine;
            success.IPAddress = ipAddress;
            return success;
        }

        public async Task RemoveBlacklistedIPAddress(string ipString)
        {
            // Removes every blacklist row whose IP matches; when none match, the save has nothing
            // to write.
            BlacklistedIPAddresses.RemoveRange(BlacklistedIPAddresses.Where(b => b.IPAddress.IPString == ipString));
            await SaveChangesAsync();
        }

        /// <summary>
        /// Every argument except remoteIPString and status must be non-blank; a blank value, not
        /// only null, throws ArgumentNullException.
        /// </summary>
        public async Task<Machine> UpsertMachine(string ipString, string remoteIPString, string fqdn, string guid, string version, string osname, string osversion, string status)
        {
            if (string.IsNullOrWhiteSpace(ipString))
            {
                throw new ArgumentNullException(nameof(ipString));
            }
            if (string.IsNullOrWhiteSpace(fqdn))
            {
                throw new ArgumentNullException(nameof(fqdn));
            }
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentNullException(nameof(version));
            }
            if (string.IsNullOrWhiteSpace(guid))
            {
                throw new ArgumentNullException(nameof(guid));
            }
            if (string.IsNullOrWhiteSpace(osname))
            {
                throw new ArgumentNullException(nameof(osname));
            }
            if (string.IsNullOrWhiteSpace(osversion))
            {
                throw new ArgumentNullException(nameof(osversion));
            }
            // The two optional values are stored as empty text because the columns are
            // non-nullable.
            remoteIPString = remoteIPString ?? string.Empty;
            status = status ?? string.Empty;
            Machine machine = await Machines.FirstOrDefaultAsync(m => m.MachineGuid == guid);
            if (machine == null)
            {
                // A new machine gets an empty whitelist and notes, an empty JSON props object and
                // a skeleton config with no log files or app settings.
                machine = new Machine
                {
                    CreatedAt = IPBanService.UtcNow,
                    EmailAddresses = string.Empty,
                    MachineWhitelist = string.Empty,
                    ConfigXml = "<?xml version=\"1.0\"?>\r\n    <configuration>\r\n      <LogFilesToParse>\r\n        <LogFiles>\r\n" +
                        "        </LogFiles>\r\n      </LogFilesToParse>\r\n      <appSettings>\r\n      </appSettings>\r\n    </configuration>",
                    Notes = string.Empty,
                    Props = "{}",
                    MachineGuid = guid
                };
                Machines.Add(machine);
            }
            // Reported fields are overwritten on every call, for new and existing machines alike.
            machine.FQDN = fqdn;
            machine.LocalIPAddress = ipString;
            machine.RemoteIPAddress = remoteIPString;
            machine.Status = status;
            machine.Version = version;
            machine.OSName = osname;
            machine.OSVersion = osversion;
            machine.UpdatedAt = IPBanService.UtcNow;
            try
            {
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // On a failed save, for example a concurrent insert of the same guid, the row is
                // detached and the stored machine is returned, which may be null.
                Entry(machine).State = EntityState.Detached;
                machine = await Machines.FirstOrDefaultAsync(m => m.MachineGuid == guid);
            }
            return machine;
        }

        /// <summary>
        /// A null maxCount falls back to the settings limit, or to 5000 when that limit is zero or
        /// negative. For example, a limit of 0 gives 5000 and a limit of 50000 gives 50000.
        /// </summary>
        public async Task<List<string>> GetBlackListedIPAddresses(int? maxCount)
        {
            if (maxCount == null)
            {
                Settings settings = CurrentSettings;
                maxCount = (settings.MaxActiveBlacklistedIPAddresses> 0 ? settings.MaxActiveBlacklistedIPAddresses : 5000);
            }
            // Ordering by the IP row's UpdatedAt puts the most recently upserted addresses first,
            // so Take keeps the newest.
            return await BlacklistedIPAddresses
                .OrderByDescending(i => i.IPAddress.UpdatedAt)
                .Select(i => i.IPAddress.IPString)
                .Take(maxCount.Value)
                .ToListAsync();
        }

        /// <summary>
        /// Combines the global whitelist from the stored config XML with the machine's own
        /// whitelist; a null or unknown guid yields only the global part.
        /// </summary>
        public async Task<List<string>> GetWhitelistedIPAddresses(string machineGuid)
        {
            List<string> whiteList = new List<string>();

            // whitelist global
            string configXml = CurrentSettings.ConfigXml;
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.LoadXml(configXml);
            // Selects the value attribute of the first element anywhere in the document whose key
            // attribute is Whitelist.
            var globalNode = xmlDocument.SelectSingleNode("//*[@key='Whitelist']/@value");
            if (globalNode != null)
            {
                whiteList.AddRange(globalNode.Value.Split(',', StringSplitOptions.RemoveEmptyEntries));
            }

            // whitelist machine
            if (machineGuid != null)
            {
                var machine = await Machines.FirstOrDefaultAsync(m => m.MachineGuid == machineGuid);
                if (machine != null)
                {
                    // Machine entries are appended after the global ones, and duplicates between
                    // the two lists are kept.
                    whiteList.AddRange(machine.MachineWhitelist.Split(',', StringSplitOptions.RemoveEmptyEntries));
                }
            }

            return whiteList;
        }

        /// <summary>
        /// Does nothing unless confirm is true. It deletes every row from all tables except
        /// Settings, and it saves through the synchronous SaveChanges, so no listeners are
        /// notified.
        /// </summary>
        public void Truncate(bool confirm)
        {
            if (confirm)
            {
                Machines.RemoveRange(Machines.AsNoTracking());
                IPAddresses.RemoveRange(IPAddresses.AsNoTracking());
                FailedLoginAttempts.RemoveRange(FailedLoginAttempts.AsNoTracking());
                SuccessLoginAttempts.RemoveRange(SuccessLoginAttempts.AsNoTracking());
                BlacklistedIPAddresses.RemoveRange(BlacklistedIPAddresses.AsNoTracking());
                SaveChanges();
            }
        }

        /// <summary>
        /// Opens a writable context and writes placeholder API keys and a fixed naughty-list count
        /// into the first Settings row. Update marks the row Modified, so the SaveChangesAsync
        /// override republishes CurrentSettings and notifies listeners.
        /// </summary>
        public static async Task AddTestApiKeys(IServiceProviderSingleton provider)
        {
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(false))
            {
                Settings settings = db.Settings.First();
                settings.NaughtyListCount = 50000;
                settings.PublicAPIKey = "PUBLIC_API_KEY_PLACEHOLDER";
                settings.PrivateAPIKey = "PRIVATE_API_KEY_PLACEHOLDER";
                db.Update(settings);
                await db.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Adds no members; all of its behavior comes from DBContextServiceSetup for this context type.
    /// </summary>
    public class IPBanProBaseWebAdminDBSetup : DBContextServiceSetup<IPBanProWebAdminDB>
    {
    }

    public static class IPBanProWebAdminDBExtensions
    {
        /// <summary>
        /// Must be assigned before GetIPBanProWebAdminDB is called, since that method uses it
        /// without a check.
        /// </summary>
        public static DbContextFactory<IPBanProWebAdminDB> DatabaseFactory { get; set; }

        /// <summary>
        /// The provider is attached to each new context so listener lookup and the read-only reread
        /// in SaveChangesAsync can resolve services.
        /// </summary>
        public static IPBanProWebAdminDB GetIPBanProWebAdminDB(this IServiceProviderSingleton provider, bool readOnly = false, bool migrate = false)
        {
            var context = DatabaseFactory.CreateDbContext(readOnly, migrate);
            context.Provider = provider;
            return context;
        }
    }
}
