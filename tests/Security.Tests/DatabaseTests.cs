/*
 * Builds the web admin database context as the program does, from in-memory configuration and a
 * service provider holding the settings, websocket and lookup services, for SQLite and two server
 * engines. Open must run first in each test: it picks a connection string, sets the static
 * DatabaseFactory and runs SetupInitialDatabase once. Tests then open short-lived contexts through
 * provider.GetIPBanProWebAdminDB and write through the database extension methods, the event
 * handler or IPBanProDBService. They read back with a new context. Dispose drops the per-test
 * server database and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;
using DigitalRuby.IPBanProSDK;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProWebAdmin;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The web admin database on each engine, set up as BaseApp does: factory from configuration, migrate, seed.
    /// SQLite gets a fresh file; PostgreSQL and MariaDB (the servers .ci/run starts, connection strings in
    /// IPBAN_TEST_POSTGRES and IPBAN_TEST_MYSQL) a fresh database per test, dropped after it.
    /// SetupInitialDatabase reads the shipped DigitalRuby.IPBan.dll.config beside the program.
    /// </summary>
    [Collection("App")]
    public sealed class DatabaseTests : IDisposable
    {
        /// <summary>
        /// The base URL given to SetupInitialDatabase; the seeded settings row stores it and builds
        /// its client start address from it.
        /// </summary>
        private const string serverUrl = "http://127.0.0.1:52664";
        /// <summary>
        /// A GUID-named folder per test instance; the SQLite file lives in it, and Dispose deletes
        /// it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DatabaseTests-" + Guid.NewGuid().ToString("N"));
        private readonly ServiceProviderSingleton provider = new ServiceProviderSingleton();
        /// <summary>
        /// True only for the server engines, whose per-test database must be dropped in Dispose;
        /// the SQLite file goes with the folder.
        /// </summary>
        private bool serverDatabase;

        /// <summary>
        /// Each theory using this data runs once per engine name, and Open maps the name to a
        /// connection string.
        /// </summary>
        public static TheoryData<string> Engines => new TheoryData<string> { "sqlite", "postgres", "mysql" };

        private void Open(string engine)
        {
            // Server engines take the environment variable when it is set, else a local default;
            // SQLite always gets a file in this test's folder.
            string connectionString = engine switch
            {
                "postgres" => Environment.GetEnvironmentVariable("IPBAN_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Database=ipban;Username=ipban;Password=ipban",
                "mysql" => Environment.GetEnvironmentVariable("IPBAN_TEST_MYSQL") ?? "Server=127.0.0.1;Port=3306;Database=ipban;User=ipban;Password=ipban",
                _ => "Data Source=" + Path.Combine(folder, "IPBanProWebAdmin.sqlite")
            };
            if (engine != "sqlite")
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                // The connection string must contain a Database key, since reading a missing key
                // from DbConnectionStringBuilder throws; a name such as ipban becomes ipban_test_
                // followed by 32 hex digits, unique per test.
                builder["Database"] += "_test_" + Guid.NewGuid().ToString("N");
                connectionString = builder.ConnectionString;
            }
            Directory.CreateDirectory(folder);
            // DeleteDataOlderThan is a TimeSpan of two days; the old-data test puts rows dated
            // three days back on one side of it and a row dated one day back on the other.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DatabaseProvider"] = engine,
                ["ConnectionStrings:" + engine] = connectionString,
                ["DeleteDataOlderThan"] = "2.00:00:00"
            }).Build();
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddSingleton<IServiceProviderSingleton>(provider);
            services.AddSingleton<UserSettingsService>();
            services.AddSingleton<WebSocketServer>();
            services.AddSingleton<IIPAddressLookup>(new IPBanProIPAddressLookup(() => IPBanProWebAdminDB.CurrentSettings));
            // The provider is built from a collection that holds the provider itself, then
            // assigned through reflection, so services and contexts reached through
            // IServiceProviderSingleton share these singletons.
            typeof(ServiceProviderSingleton).GetProperty(nameof(provider.ServiceProvider)).SetValue(provider, services.BuildServiceProvider());
            // DatabaseFactory is static, so each Open replaces the factory for the whole process,
            // and the App collection keeps the other classes in it from running at the same time.
            IPBanProWebAdminDBExtensions.DatabaseFactory = DbContextFactory<IPBanProWebAdminDB>.CreateFromConfiguration(configuration, "Data Source=unused.sqlite");
            // Set before the first context is opened, so Dispose knows to drop the server database
            // even when setup throws.
            serverDatabase = engine != "sqlite";
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(false, true);
            // The first setup of the fresh database, which applies the migrations and seeds the
            // settings, as the fresh-database test checks.
            db.SetupInitialDatabase(serverUrl);
        }

        public void Dispose()
        {
            if (serverDatabase)
            {
                using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(false);
                // EnsureDeleted drops the whole database named in the connection string, which
                // here is the per-test one.
                db.Database.EnsureDeleted();
            }
            // Pooled SQLite connections keep the database file open; clearing every pool lets the
            // folder be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        [Theory, MemberData(nameof(Engines))]
        public void FreshDatabaseMigratesAndSeedsSettingsOnce(string engine)
        {
            Open(engine);
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(false, true))
            {
                // Open's setup applied exactly the one migration; running setup a second time must
                // not add a second settings row.
                Assert.Equal(new[] { "20191009014254_InitialCreate" }, db.Database.GetAppliedMigrations());
                db.SetupInitialDatabase(serverUrl);
            }
            using IPBanProWebAdminDB readDb = provider.GetIPBanProWebAdminDB(true);
            // Assert.Single fails if the second SetupInitialDatabase seeded another row.
            Settings settings = Assert.Single(readDb.Settings);
            Assert.Equal(serverUrl, settings.BaseUrl);
            Assert.Contains(serverUrl + "/api/ClientStart", settings.ConfigXml);
            // The static CurrentSettings holds the same row that was read back.
            Assert.Equal(settings.Id, IPBanProWebAdminDB.CurrentSettings.Id);
            Assert.Equal("[IPBAN] IP Address 198.51.100.7 Was FailedLogin on Machine host.local", Notification.FormatTemplate(settings.SmtpSubjectTemplate,
                "host.local", "root", "127.0.0.1", "198.51.100.7", "?", "?", "?", "?", IPAddressEventType.FailedLogin));
        }

        /// <summary>
        /// The entities and OnModelCreating describe the tables of InitialCreate, so the next migration would change nothing.
        /// </summary>
        [Fact]
        public void EntitiesMatchTheMigration()
        {
            Open("sqlite");
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            // Diffs the model of the single migration against the model of the current entities;
            // an empty result means a new migration would have no operations.
            var migrations = db.GetService<IMigrationsAssembly>();
            Migration migration = migrations.CreateMigration(migrations.Migrations.Single().Value, db.Database.ProviderName);
            // The target model taken from the migration class must be initialized before the
            // differ can read its relational model.
            IModel target = db.GetService<IModelRuntimeInitializer>().Initialize(migration.TargetModel, true, null);
            Assert.Empty(db.GetService<IMigrationsModelDiffer>().GetDifferences(target.GetRelationalModel(), db.GetService<IDesignTimeModel>().Model.GetRelationalModel()));
        }

        [Theory, MemberData(nameof(Engines))]
        public async Task MachineAndIPAddressEventsRoundTrip(string engine)
        {
            Open(engine);
            var handler = new LocalDatabaseIPAddressHandler(provider);
            var ip = System.Net.IPAddress.Parse("198.51.100.7");
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB())
            {
                Machine machine = await db.UpsertMachine("127.0.0.1", null, "host.local", "guid-1", "1.0", "Linux", "6.1", "Running");
                machine.Alias = "web 1";
                await db.SaveChangesAsync();
                // The second upsert carries the same host and guid-1; the checks below find one
                // machine that kept the saved alias and took version 1.1 and remote address
                // 127.0.0.2.
                await db.UpsertMachine("127.0.0.1", "127.0.0.2", "host.local", "guid-1", "1.1", "Linux", "6.1", "Update");
            }
            // A failed login adds one attempt row tied to the machine of guid-1, and Blocked puts
            // the address on the black list.
            await handler.HandleIPAddressEvent(ip, "guid-1", "SSH", "root", false, "Linux", "6.1", IPAddressEventType.FailedLogin, IPBanService.UtcNow);
            await handler.HandleIPAddressEvent(ip, "guid-1", "SSH", "root", false, "Linux", "6.1", IPAddressEventType.Blocked, IPBanService.UtcNow);
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true))
            {
                Machine machine = Assert.Single(db.Machines);
                Assert.Equal(("web 1", "1.1", "127.0.0.2"), (machine.Alias, machine.Version, machine.RemoteIPAddress));
                FailedLoginAttempt fail = Assert.Single(db.FailedLoginAttempts.Include(f => f.IPAddress));
                Assert.Equal(("198.51.100.7", machine.Id, "root"), (fail.IPAddress.IPString, fail.MachineId, fail.UserName));
                Assert.Equal(new[] { "198.51.100.7" }, await db.GetBlackListedIPAddresses(null));
            }
            // Unblocked needs only the address: it clears the black list entry, while the failed
            // login attempt stays.
            await handler.HandleIPAddressEvent(ip, null, null, null, false, null, null, IPAddressEventType.Unblocked, IPBanService.UtcNow);
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true))
            {
                Assert.Empty(await db.GetBlackListedIPAddresses(null));
                Assert.Single(db.FailedLoginAttempts);
            }
        }

        [Theory, MemberData(nameof(Engines))]
        public async Task RemoveOldDataDeletesOnlyRowsOlderThanCutoff(string engine)
        {
            Open(engine);
            DateTime now = IPBanService.UtcNow;
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB())
            {
                await db.UpsertMachine("127.0.0.1", null, "host.local", "guid-1", "1.0", "Linux", "6.1", null);
                // Against the two-day cutoff from Open, the rows dated three days back are older
                // than it, and the row dated one day back is not.
                await db.AddFailedLoginAttempt("guid-1", "198.51.100.1", "root", "SSH", now.AddDays(-3.0));
                await db.AddFailedLoginAttempt("guid-1", "198.51.100.1", "root", "SSH", now.AddDays(-1.0));
                await db.AddSuccessLoginAttempt("guid-1", "198.51.100.2", "admin", "SSH", now.AddDays(-3.0));
                await db.UpsertBlackListedIPAddress("198.51.100.1");
                (await db.UpsertBlackListedIPAddress("198.51.100.2")).CreatedAt = now.AddDays(-3.0);
                await db.SaveChangesAsync();
            }
            // With RequireManualUpdate, the cleanup runs only in the explicit Update, once.
            using (var service = new IPBanProDBService(provider) { RequireManualUpdate = true })
            {
                await service.StartAsync();
                await service.Update();
                await service.StopAsync();
            }
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true))
            {
                Assert.Equal(now.AddDays(-1.0), Assert.Single(db.FailedLoginAttempts).CreatedAt, TimeSpan.FromMilliseconds(1.0));
                Assert.Empty(db.SuccessLoginAttempts);
                Assert.Equal(new[] { "198.51.100.1" }, await db.GetBlackListedIPAddresses(10));
                // Address rows are not deleted with their old attempts and black list entries, so
                // both addresses remain.
                Assert.Equal(2, db.IPAddresses.Count());
            }
        }

        /// <summary>
        /// Without API keys the lookup has no result for any address: each run takes the next addresses, not the same ten
        /// </summary>
        [Fact]
        public async Task AddressesWithoutLookupResultGiveWayToOthers()
        {
            Open("sqlite");
            using (IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB())
            {
                // Eleven addresses is one more than a run of ten, so the second Update reaches the
                // last address only if it skips the ten the first run already tried.
                for (int i = 1; i <= 11; i++)
                {
                    await db.UpsertIPAddress("10.0.0." + i);
                }
            }
            using (var service = new IPBanProDBService(provider) { RequireManualUpdate = true })
            {
                await service.StartAsync();
                await service.Update();
                await service.Update();
                await service.StopAsync();
            }
            using IPBanProWebAdminDB readDb = provider.GetIPBanProWebAdminDB(true);
            Assert.DoesNotContain(readDb.IPAddresses, i => i.Country == "?");
        }

        /// <summary>
        /// The test API keys are in the settings row once the call has finished
        /// </summary>
        [Theory, MemberData(nameof(Engines))]
        public async Task AddTestApiKeysSavesTheKeys(string engine)
        {
            Open(engine);
            // Awaited, so the keys are stored before a new context reads the settings row.
            await IPBanProWebAdminDB.AddTestApiKeys(provider);
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(true);
            Assert.Equal("PUBLIC_API_KEY_PLACEHOLDER", db.Settings.First().PublicAPIKey);
        }

        /// <summary>
        /// Another context stores the same new address while this one records a failed login from it
        /// </summary>
        [Theory, MemberData(nameof(Engines))]
        public async Task FailedLoginIsStoredWhenItsAddressIsInsertedConcurrently(string engine)
        {
            Open(engine);
            using IPBanProWebAdminDB db = provider.GetIPBanProWebAdminDB(), other = provider.GetIPBanProWebAdminDB();
            await db.UpsertMachine("127.0.0.1", null, "host.local", "guid-1", "1.0", "Linux", "6.1", null);
            using (var transaction = await other.Database.BeginTransactionAsync())
            {
                // The other context inserts the address inside an open transaction, so its row is
                // not committed yet.
                await other.UpsertIPAddress("198.51.100.9");
                // The failed login runs on another thread, so it can meet the uncommitted insert
                // while this thread goes on to commit.
                Task<FailedLoginAttempt> fail = Task.Run(() => db.AddFailedLoginAttempt("guid-1", "198.51.100.9", "root", "SSH", IPBanService.UtcNow));
                // One second gives that call time to reach the address before the commit.
                await Task.Delay(1000);
                await transaction.CommitAsync();
                // The attempt must finish after the commit and carry the address, whichever
                // context's insert the address row came from.
                Assert.Equal("198.51.100.9", (await fail).IPAddress.IPString);
            }
        }
    }
}
