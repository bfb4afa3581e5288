using System;
using System.IO;

using DigitalRuby.IPBanCore;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Per-context db service setup
    /// </summary>
    /// <typeparam name="T">Context db type</typeparam>
    public abstract class DBContextServiceSetup<T> : IDesignTimeDbContextFactory<T> where T : DbContext
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DBContextServiceSetup()
        {
        }

        /// <summary>
        /// One shared logger factory for all contexts created here, since EF caches internal
        /// services per logger factory instance.
        /// </summary>
        private static readonly LoggerFactory dbLoggerFactory = new LoggerFactory();

        /// <summary>
        /// Picks the provider from "DatabaseProvider" (default "sqlite") and uses the connection
        /// string stored under that same key in "ConnectionStrings".
        /// </summary>
        private static void ConfigureOptions(DbContextOptionsBuilder options, IConfiguration conf, string defaultConnectionString)
        {
            string connectionStringKey = conf?["DatabaseProvider"] ?? "sqlite";
            // conf is dereferenced here without a null check, so only the provider key above falls
            // back when conf is null.
            string connectionString = conf.GetSection("ConnectionStrings")?[connectionStringKey] ?? defaultConnectionString;
            Logger.Warn("DB Provider: {0}", connectionStringKey);
            // Any unrecognized provider name falls through to Sqlite. Only "postgres" selects
            // PostgreSQL here, while DbContextFactory accepts more aliases.
            switch (connectionStringKey.ToLowerInvariant())
            {
                case "sqlserver":
                    // Appends pool size and application name, so the configured string must not
                    // already end in a way that breaks on an extra ";".
                    options.UseSqlServer(connectionString + ";Max Pool Size=1024;Application Name=IPBanProDB;");
                    break;

                case "mysql":
                    options.UseMySql(connectionString + ";Max Pool Size=1024;", ServerVersion.AutoDetect(connectionString));
                    break;

                case "postgres":
                    options.UseNpgsql(connectionString);
                    break;

                default:
                    options.UseSqlite(connectionString);
                    break;
            }
            options.UseLoggerFactory(dbLoggerFactory);
        }

        /// <summary>
        /// Configure database
        /// </summary>
        /// <param name="conf">Configuration</param>
        /// <param name="defaultConnectionString"></param>
        /// <returns>DB context options</returns>
        public static DbContextOptions<T> ConfigureDB(IConfiguration conf, string defaultConnectionString)
        {
            var builder = new DbContextOptionsBuilder<T>();
            ConfigureOptions(builder, conf, defaultConnectionString);
            return builder.Options;
        }

        /// <summary>
        /// Used by EF design-time tools. Looks for appsettings.Development.json, then
        /// appsettings.json, next to the binaries, and otherwise writes a Sqlite-only config to the
        /// temp folder.
        /// </summary>
        T IDesignTimeDbContextFactory<T>.CreateDbContext(string[] args)
        {
            // try to resolve an existing configuration from json
            string configurationFile = Path.Combine(AppContext.BaseDirectory, "appsettings.Development.json");
            if (!File.Exists(configurationFile))
            {
                configurationFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                if (!File.Exists(configurationFile))
                {
                    // create a development configuration that contains sqlite, some tools use context to do migrations and need persistance
                    configurationFile = Path.Combine(OSUtility.Instance.TempFolder, "appsettings.json");
                    string configJson = "{ \"DatabaseProvider\": \"sqlite\", \"ConnectionStrings\": { \"sqlite\": \"Data Source=IPBanProDB.sqlite\" } }";
                    // Write is retried (200 and 10 passed to the helper) because the temp file may
                    // be locked by another tool run.
                    configurationFile.FileWriteAllTextWithRetry(configJson, 200, 10);
                }
            }
            var config = new ConfigurationBuilder().AddJsonFile(configurationFile).Build();
            // Arguments match a constructor shaped like (options, DatabaseType, readOnly, migrate), so T
            // must expose one; the type follows the provider ConfigureOptions picks, and readOnly is false so
            // migrations can write.
            DatabaseType dbType = (config["DatabaseProvider"] ?? "sqlite").ToLowerInvariant() switch { "sqlserver" => DatabaseType.SqlServer, "mysql" => DatabaseType.MySql, "postgres" => DatabaseType.PostgreSql, _ => DatabaseType.Sqlite };
            return Activator.CreateInstance(typeof(T), ConfigureDB(config, "Data Source=tmpdb.sqlite"), dbType, false, false) as T;
        }
    }

    /// <summary>
    /// Helper functions such as HasIdentityAnnotation
    /// </summary>
    public static class DBContextServiceExtensions
    {
        /// <summary>
        /// Configure a property builder so it can auto-generate identity values for all database types
        /// </summary>
        /// <typeparam name="T">Property type</typeparam>
        /// <param name="builder">Property builder</param>
        /// <returns>Property builder</returns>
        public static Microsoft.EntityFrameworkCore.Metadata.Builders.PropertyBuilder<T> HasIdentityAnnotation<T>(this Microsoft.EntityFrameworkCore.Metadata.Builders.PropertyBuilder<T> builder)
        {
            // All four provider annotations are added together; each provider reads only its own
            // prefix, so the same model works on any database.
            return builder

                // sqlite requires Autoincrement annotation, but it is ignored for others
                .HasAnnotation("Sqlite:Autoincrement", true)

                // mysql requires ValueGeneratedOnAdd annotation, but it is not needed for others
                .HasAnnotation("MySql:ValueGeneratedOnAdd", true)

                // npgsql has it's own behavior where Npgsql:ValueGenerationStrategy must be set
                .HasAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.SerialColumn)

                 // sqlserver requires additional annotation
                 .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn)
            ;
        }

        /// <summary>
        /// Configure an Add column operation so it can auto-generate identity values for all database types
        /// </summary>
        /// <param name="builder">Operation builder</param>
        /// <returns>Operation builder</returns>
        public static Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation> HasIdentityAnnotation(this Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation> builder)
        {
            // Same four annotations as the property overload, for migration AddColumn operations;
            // keep both lists in sync.
            return builder
                // sqlite requires Autoincrement annotation, but it is ignored for others
                .Annotation("Sqlite:Autoincrement", true)

                // mysql requires ValueGeneratedOnAdd annotation, but it is not needed for others
                .Annotation("MySql:ValueGeneratedOnAdd", true)

                // npgsql has it's own behavior the where Npgsql:ValueGenerationStrategy must be set
                .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.SerialColumn)

                // sqlserver requires additional annotation
                .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn)
            ;
        }
    }
}
