using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using DigitalRuby.IPBanCore;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Factory to create DbContext
    /// </summary>
    public class DbContextFactory<T> : IDbContextFactory<T> where T : BaseDbContext
    {
        /// <summary>
        /// Only this exact string, compared case-insensitively, gets the keep-open handling in
        /// CreateDbContext.
        /// </summary>
        private const string inMemoryConnectionString = "DataSource=:memory:";

        private readonly ObjectActivator<T> activator;
        private readonly DatabaseType dbType;
        private readonly string connectionString;
        private readonly DbContextOptions<T> options;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbType">Db type</param>
        /// <param name="connectionString">Connection string</param>
        public DbContextFactory(DatabaseType dbType, string connectionString)
        {
            this.dbType = dbType;
            this.connectionString = connectionString;

            // create an activator for the passed in db context so we do not use reflection after the first constructor call
            activator = typeof(T).GetConstructor(constructorTypes)?.GetActivator<T>();
            if (activator is null)
            {
                throw new InvalidOperationException($"Unable to find constructor for db context type {typeof(T).FullName}, must have a constructor that takes {string.Join(',', constructorTypes.Select(t => t.Name))}");
            }

            var builder = new DbContextOptionsBuilder<T>();
            switch (dbType)
            {
                case DatabaseType.SqlServer:
                    builder.UseSqlServer(connectionString);
                    break;

                case DatabaseType.PostgreSql:
                    builder.UseNpgsql(connectionString);
                    break;

                case DatabaseType.MySql:
                    builder.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString));
                    break;

                case DatabaseType.Sqlite:
                    builder.UseSqlite(connectionString);
                    break;

                default:
                    throw new InvalidOperationException("Invalid database type " + dbType.ToString());
            }
            options = builder.Options;
        }

        /// <summary>
        /// Create an in-memory db context (Sqlite)
        /// </summary>
        /// <param name="readOnly">True to create a read-only context, false otherwise</param>
        /// <returns>DbContext</returns>
        public static T CreateInMemoryDbContext(bool readOnly = false)
        {
            // Writable by default because a fresh in-memory database would otherwise be empty and
            // unusable.
            return new DbContextFactory<T>(DatabaseType.Sqlite, inMemoryConnectionString).CreateDbContext(readOnly, false);
        }

        /// <summary>
        /// Create a db context
        /// </summary>
        /// <param name="readOnly">True to create a read-only context, false otherwise</param>
        /// <param name="migrate">True to migrate before returning. Can not use migrate and read-only both with this method</param>
        /// <returns>DbContext</returns>
        public T CreateDbContext(bool readOnly = true, bool migrate = false)
        {
            // With migrate true, migration runs inside the constructor, so readOnly must be false
            // or the constructor will attempt writes on a read-only context.
            var context = activator(options, dbType, readOnly, migrate);

            // special case for in-memory, we need to keep the database open
            if (connectionString.Equals(inMemoryConnectionString, StringComparison.OrdinalIgnoreCase))
            {
                // An in-memory Sqlite database lives only while its connection is open, so the
                // connection is opened and the schema created here; closing it drops all data.
                context.Database.OpenConnection();
                context.Database.EnsureCreated();
            }

            return context;
        }

        /// <summary>
        /// Keys are lower case; callers must trim and lower the configured name before lookup.
        /// </summary>
        private static readonly Dictionary<string, DatabaseType> dbTypeStringToDatabaseType = new Dictionary<string, DatabaseType>()
        {
            { "sqlserver", DatabaseType.SqlServer },
            { "mssql", DatabaseType.SqlServer },
            { "postgre", DatabaseType.PostgreSql },
            { "postgres", DatabaseType.PostgreSql },
            { "postgresql", DatabaseType.PostgreSql },
            { "postgressql", DatabaseType.PostgreSql },
            { "mysql", DatabaseType.MySql },
            { "maria", DatabaseType.MySql },
            { "mariadb", DatabaseType.MySql },
        };

        private static readonly Type[] constructorTypes = new Type[] { typeof(DbContextOptions), typeof(DatabaseType), typeof(bool), typeof(bool) };

        /// <summary>
        /// Create a db context factory from configuration.
        /// Config keys are "DatabaseProvider" and "ConnectionStrings".
        /// </summary>
        /// <param name="configuration">Configuration</param>
        /// <param name="defaultConnectionString">Connection string used when none is configured</param>
        public static DbContextFactory<T> CreateFromConfiguration(IConfiguration configuration, string defaultConnectionString)
        {
            string dbTypeString = configuration["DatabaseProvider"];
            string dbTypeLowerString = (dbTypeString ?? string.Empty).Trim().ToLowerInvariant();
            // Empty, missing or unknown provider names fall back to Sqlite.
            if (!dbTypeStringToDatabaseType.TryGetValue(dbTypeLowerString, out DatabaseType dbType))
            {
                dbType = DatabaseType.Sqlite;
            }
            // The connection string is looked up with the trimmed name, so "MySQL " finds the
            // entry "MySQL".
            string connectionString = configuration.GetConnectionString(dbTypeString?.Trim());
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = defaultConnectionString;
            }
            Logger.Warn("Db type: {0}", dbType);
            return new DbContextFactory<T>(dbType, connectionString);
        }
    }
}
