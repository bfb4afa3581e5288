using System;
using System.Linq;
using System.Threading.Tasks;

using DigitalRuby.IPBanCore;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace DigitalRuby.IPBanProShared
{
    public abstract class BaseDbContext : DbContext
    {
        /// <summary>
        /// Set only in the constructor; when true, EnableChangeTracking, the four transaction
        /// methods and SaveChangesAsync throw.
        /// </summary>
        public bool ReadOnly { get; }
        public DatabaseType DbType { get; }

        protected BaseDbContext(DbContextOptions options, DatabaseType dbType, bool readOnly = true, bool migrate = false) : base(options)
        {
            // DbType must be set before DisableChangeTracking, whose first touch of the change
            // tracker runs OnConfiguring, which reads it, and before
            // HandlePlatformSpecificDatabaseOptions, which branches on it.
            DbType = dbType;

            // Assigns the property and tests the new value in one step, so the stored flag and the
            // branch always agree.
            if (ReadOnly = readOnly)
            {
                DisableChangeTracking();
            }

            // per db type changes
            HandlePlatformSpecificDatabaseOptions();

            if (migrate)
            {
                this.Database.Migrate();
            }
        }

        /// <summary>
        /// With these settings, queries return untracked entities and saving does not scan for
        /// edits, so changes made to loaded entities are not written; lazy loading of navigation
        /// properties is off as well.
        /// </summary>
        public void DisableChangeTracking()
        {
            ChangeTracker.AutoDetectChangesEnabled = false;
            ChangeTracker.LazyLoadingEnabled = false;
            ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        }

        /// <summary>
        /// Enable change tracking, throws if read-only
        /// </summary>
        public void EnableChangeTracking()
        {
            if (ReadOnly)
            {
                throw new System.InvalidOperationException("Cannot enable change tracking on a read-only database");
            }

            ChangeTracker.AutoDetectChangesEnabled = true;
            ChangeTracker.LazyLoadingEnabled = true;
            ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.TrackAll;
        }

        /// <summary>
        /// Begin a transaction, throws if read-only
        /// </summary>
        /// <returns>Transaction</returns>
        public IDbContextTransaction BeginTransaction()
        {
            if (ReadOnly)
            {
                throw new System.InvalidOperationException("Cannot begin a transaction on a read-only database");
            }

            return Database.BeginTransaction();
        }

        /// <summary>
        /// Begin a transaction, throws if read-only
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Transaction</returns>
        public Task<IDbContextTransaction> BeginTransactionAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // The check runs before any task is created, so a read-only context throws directly to
            // the caller rather than returning a faulted task.
            if (ReadOnly)
            {
                throw new System.InvalidOperationException("Cannot begin a transaction on a read-only database");
            }

            return Database.BeginTransactionAsync(cancellationToken);
        }

        /// <summary>
        /// Commit a transaction, throws if read-only
        /// </summary>
        public void CommitTransaction()
        {
            if (ReadOnly)
            {
                throw new System.InvalidOperationException("Cannot commit a transaction on a read-only database");
            }

            // Without an open transaction this does nothing, so a second commit or a commit with
            // no BeginTransaction does not throw.
            if (Database.CurrentTransaction != null)
            {
                Database.CommitTransaction();
            }
        }

        /// <summary>
        /// Rollback a transaction, throws if read-only
        /// </summary>
        public void RollbackTransaction()
        {
            if (ReadOnly)
            {
                throw new System.InvalidOperationException("Cannot roll-back a transaction on a read-only database");
            }

            if (Database.CurrentTransaction != null)
            {
                Database.RollbackTransaction();
            }
        }

        /// <summary>
        /// Forwards to the two-argument overload so the read-only check sits in one place; passing
        /// true lets the tracker mark saved entities as unchanged on success.
        /// </summary>
        public override Task<int> SaveChangesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            return SaveChangesAsync(true, cancellationToken);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllOnSuccess, System.Threading.CancellationToken cancellationToken = default)
        {
            if (ReadOnly)
            {
                throw new System.InvalidOperationException("Cannot save changes in a read-only context");
            }

            return base.SaveChangesAsync(acceptAllOnSuccess, cancellationToken);
        }

        /// <summary>
        /// Detaches every tracked entity. Entries() is copied with ToArray first because detaching
        /// removes entries from the tracker, which would change the collection while it is being
        /// enumerated.
        /// </summary>
        public void ClearChangeTracker()
        {
            // clear manually tracked entities
            foreach (var entry in ChangeTracker.Entries().ToArray())
            {
                if (entry.Entity != null)
                {
                    entry.State = EntityState.Detached;
                }
            }
        }

        /// <summary>
        /// EF Core calls this when the context first builds its services, which is why DbType must
        /// already be set. UseRelationalNulls(false) makes the provider add null checks to
        /// translated comparisons, so a == b is true when both are null, as in C#. A DbType outside
        /// the four cases leaves the options unchanged.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            switch (DbType)
            {
                case DatabaseType.Sqlite:
                    new SqliteDbContextOptionsBuilder(optionsBuilder).UseRelationalNulls(false);
                    break;

                case DatabaseType.MySql:
                    new MySqlDbContextOptionsBuilder(optionsBuilder).UseRelationalNulls(false);
                    break;

                case DatabaseType.PostgreSql:
                    new Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.NpgsqlDbContextOptionsBuilder(optionsBuilder).UseRelationalNulls(false);
                    break;

                case DatabaseType.SqlServer:
                    new SqlServerDbContextOptionsBuilder(optionsBuilder).UseRelationalNulls(false);
                    break;
            }

            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// Setup initial database state
        /// </summary>
        public virtual void SetupInitialDatabase(string serverUrl)
        {
        }

        private void HandlePlatformSpecificDatabaseOptions()
        {
            // per db type changes

            if (DbType == DatabaseType.Sqlite)
            {
                // busy_timeout 60000 makes a locked database wait up to 60 seconds before failing,
                // in both modes. Read-only contexts also turn off the rollback journal and
                // auto-vacuum.
                if (ReadOnly)
                {
                    this.Database.ExecuteSqlRaw("PRAGMA auto_vacuum = NONE; PRAGMA journal_mode = NONE; PRAGMA busy_timeout = 60000; PRAGMA temp_store = MEMORY;");
                }
                else
                {
                    // Writable contexts use write-ahead logging with synchronous NORMAL,
                    // incremental auto-vacuum, no foreign key enforcement and in-memory temporary
                    // storage.
                    this.Database.ExecuteSqlRaw
                    (
                        "PRAGMA auto_vacuum = INCREMENTAL; " +
                        "PRAGMA journal_mode = WAL; " +
                        "PRAGMA busy_timeout = 60000; " +
                        "PRAGMA synchronous = NORMAL; " +
                        "PRAGMA foreign_keys = OFF; " +
                        "PRAGMA temp_store = MEMORY;"
                    );
                }
            }
        }
    }
}
