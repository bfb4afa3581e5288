/*
 * Builds the web admin's initial database schema: two principal tables for IP addresses and
 * machines, a standalone settings table, and three dependent tables for blacklist entries and
 * failed and successful login attempts. Up creates the principal tables before the tables whose
 * foreign keys point at them, then adds the indexes. Down drops the dependent tables before the
 * principals, because a referenced table cannot be dropped first. BuildTargetModel describes the
 * same schema as an EF Core model, and it has to agree with Up column for column, index for index
 * and key for key.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DigitalRuby.IPBanProShared;
using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProWebAdmin.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to IPBanProWebAdminDB, and EF Core orders
    /// migrations by the Migration attribute's ID and records applied IDs in its history table, so
    /// changing the ID makes EF treat this migration as not yet applied.
    /// </summary>
    [DbContext(typeof(IPBanProWebAdminDB))]
    [Migration("20191009014254_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Creates all six tables and sixteen indexes; every column is declared nullable: false, so
        /// inserts must supply a value (for example an empty string) for every text column.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds one row per distinct IP string, with host name and location text and the time
            // the row was last updated.
            migrationBuilder.CreateTable(
                name: "IPAddresses",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).HasIdentityAnnotation(),
                    IPString = table.Column<string>(nullable: false),
                    HostName = table.Column<string>(nullable: false),
                    City = table.Column<string>(nullable: false),
                    Region = table.Column<string>(nullable: false),
                    Country = table.Column<string>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    // The surrogate Id is the key that BlacklistedIPAddresses, FailedLoginAttempts
                    // and SuccessLoginAttempts reference through IPAddressId.
                    table.PrimaryKey("PK_IPAddresses", x => x.Id);
                });

            // Holds one row per machine; MachineGuid is made unique below, while FQDN and
            // LocalIPAddress are only indexed and may repeat across rows.
            migrationBuilder.CreateTable(
                name: "Machines",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).HasIdentityAnnotation(),
                    MachineGuid = table.Column<string>(nullable: false),
                    FQDN = table.Column<string>(nullable: false),
                    LocalIPAddress = table.Column<string>(nullable: false),
                    RemoteIPAddress = table.Column<string>(nullable: false),
                    MachineWhitelist = table.Column<string>(nullable: false),
                    Status = table.Column<string>(nullable: false),
                    Version = table.Column<string>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    UpdatedAt = table.Column<DateTime>(nullable: false),
                    OSName = table.Column<string>(nullable: false),
                    OSVersion = table.Column<string>(nullable: false),
                    Props = table.Column<string>(nullable: false),
                    Notes = table.Column<string>(nullable: false),
                    ConfigXml = table.Column<string>(nullable: false),
                    EmailAddresses = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Machines", x => x.Id);
                });

            // Has no foreign keys and no index besides its primary key, so nothing in the schema
            // limits how many rows it holds; it stores list sizes, trust and blacklist limits, API
            // keys, SMTP settings and mail templates.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).HasIdentityAnnotation(),
                    RecentListCount = table.Column<int>(nullable: false),
                    CountryBlacklist = table.Column<string>(nullable: false),
                    NaughtyListCount = table.Column<int>(nullable: false),
                    MinimumTrustLevel = table.Column<int>(nullable: false),
                    MaxActiveBlacklistedIPAddresses = table.Column<int>(nullable: false),
                    PublicAPIKey = table.Column<string>(nullable: false),
                    SmtpPort = table.Column<int>(nullable: false),
                    PrivateAPIKey = table.Column<string>(nullable: false),
                    BaseUrl = table.Column<string>(nullable: false),
                    SmtpEnableSsl = table.Column<bool>(nullable: false),
                    SmtpServer = table.Column<string>(nullable: false),
                    SmtpUser = table.Column<string>(nullable: false),
                    SmtpPassword = table.Column<string>(nullable: false),
                    SmtpFrom = table.Column<string>(nullable: false),
                    SmtpTo = table.Column<string>(nullable: false),
                    SmtpSubjectTemplate = table.Column<string>(nullable: false),
                    SmtpBodyTemplate = table.Column<string>(nullable: false),
                    SmtpWhoIsSubjectTemplate = table.Column<string>(nullable: false),
                    SmtpWhoIsBodyTemplate = table.Column<string>(nullable: false),
                    NotificationFlags = table.Column<int>(nullable: false),
                    ConfigXml = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Points to an IP row instead of repeating the IP string, so the location and host
            // data stay in IPAddresses.
            migrationBuilder.CreateTable(
                name: "BlacklistedIPAddresses",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).HasIdentityAnnotation(),
                    IPAddressId = table.Column<long>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlacklistedIPAddresses", x => x.Id);
                    // With cascade, deleting an IPAddresses row also removes its blacklist row;
                    // without it, that delete would be rejected while the blacklist row existed.
                    table.ForeignKey(
                        name: "FK_BlacklistedIPAddresses_IPAddresses_IPAddressId",
                        column: x => x.IPAddressId,
                        principalTable: "IPAddresses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties one failed attempt to both an IP row and a machine row, with the
            // source and user name as required text.
            migrationBuilder.CreateTable(
                name: "FailedLoginAttempts",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).HasIdentityAnnotation(),
                    IPAddressId = table.Column<long>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    MachineId = table.Column<long>(nullable: false),
                    Source = table.Column<string>(nullable: false),
                    UserName = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FailedLoginAttempts", x => x.Id);
                    // Deleting an IPAddresses row deletes every failed attempt recorded for that
                    // IP.
                    table.ForeignKey(
                        name: "FK_FailedLoginAttempts_IPAddresses_IPAddressId",
                        column: x => x.IPAddressId,
                        principalTable: "IPAddresses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a Machines row likewise deletes every failed attempt recorded on
                    // that machine, whatever IP it came from.
                    table.ForeignKey(
                        name: "FK_FailedLoginAttempts_Machines_MachineId",
                        column: x => x.MachineId,
                        principalTable: "Machines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shape, keys and cascade rules as FailedLoginAttempts, but for successful
            // logins.
            migrationBuilder.CreateTable(
                name: "SuccessLoginAttempts",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false).HasIdentityAnnotation(),
                    IPAddressId = table.Column<long>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    MachineId = table.Column<long>(nullable: false),
                    Source = table.Column<string>(nullable: false),
                    UserName = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SuccessLoginAttempts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SuccessLoginAttempts_IPAddresses_IPAddressId",
                        column: x => x.IPAddressId,
                        principalTable: "IPAddresses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SuccessLoginAttempts_Machines_MachineId",
                        column: x => x.MachineId,
                        principalTable: "Machines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique, so an IP has at most one blacklist row: inserting a second row for the same
            // IPAddressId fails at SaveChanges with a DbUpdateException.
            migrationBuilder.CreateIndex(
                name: "IX_BlacklistedIPAddresses_IPAddressId",
                table: "BlacklistedIPAddresses",
                column: "IPAddressId",
                unique: true);

            // Non-unique, since one IP can fail many times; it indexes the foreign key used when a
            // cascade delete finds an IP's attempts.
            migrationBuilder.CreateIndex(
                name: "IX_FailedLoginAttempts_IPAddressId",
                table: "FailedLoginAttempts",
                column: "IPAddressId");

            // Source and UserName are not part of this key, so two failed attempts on machine 5
            // from IP row 7 with the same CreatedAt are rejected even if their user names differ.
            migrationBuilder.CreateIndex(
                name: "IX_FailedLoginAttempts_CreatedAt_MachineId_IPAddressId",
                table: "FailedLoginAttempts",
                columns: new[] { "CreatedAt", "MachineId", "IPAddressId" },
                unique: true);

            // Covers the same three columns as the previous index, so it adds no new uniqueness
            // rule; leading with MachineId lets queries limited to one machine and a time range
            // seek directly, while the CreatedAt-first index serves time ranges across all
            // machines.
            migrationBuilder.CreateIndex(
                name: "IX_FailedLoginAttempts_MachineId_CreatedAt_IPAddressId",
                table: "FailedLoginAttempts",
                columns: new[] { "MachineId", "CreatedAt", "IPAddressId" },
                unique: true);

            // Unique, so an IP string maps to exactly one Id, and a second insert of the same
            // string fails instead of creating a duplicate.
            migrationBuilder.CreateIndex(
                name: "IX_IPAddresses_IPString",
                table: "IPAddresses",
                column: "IPString",
                unique: true);

            // IPString is already unique on its own, so this unique pair rejects nothing extra;
            // its UpdatedAt-first order lets queries filter or sort IP rows by update time through
            // the index.
            migrationBuilder.CreateIndex(
                name: "IX_IPAddresses_UpdatedAt_IPString",
                table: "IPAddresses",
                columns: new[] { "UpdatedAt", "IPString" },
                unique: true);

            // Non-unique and ordered Country, Region, City, so it helps lookups by country alone
            // or by country and region, but not by city alone.
            migrationBuilder.CreateIndex(
                name: "IX_IPAddresses_Country_Region_City",
                table: "IPAddresses",
                columns: new[] { "Country", "Region", "City" });

            // Non-unique: several machines may report the same FQDN.
            migrationBuilder.CreateIndex(
                name: "IX_Machines_FQDN",
                table: "Machines",
                column: "FQDN");

            // Also non-unique, so machines on different networks can share a local address.
            migrationBuilder.CreateIndex(
                name: "IX_Machines_LocalIPAddress",
                table: "Machines",
                column: "LocalIPAddress");

            // The one uniqueness rule on Machines; a second row with the same MachineGuid fails to
            // insert.
            migrationBuilder.CreateIndex(
                name: "IX_Machines_MachineGuid",
                table: "Machines",
                column: "MachineGuid",
                unique: true);

            // Same role as IX_FailedLoginAttempts_IPAddressId, for successful attempts.
            migrationBuilder.CreateIndex(
                name: "IX_SuccessLoginAttempts_IPAddressId",
                table: "SuccessLoginAttempts",
                column: "IPAddressId");

            // Same rule as the failed-attempt index: one success per machine, IP and exact
            // timestamp, regardless of user name.
            migrationBuilder.CreateIndex(
                name: "IX_SuccessLoginAttempts_CreatedAt_MachineId_IPAddressId",
                table: "SuccessLoginAttempts",
                columns: new[] { "CreatedAt", "MachineId", "IPAddressId" },
                unique: true);

            // Machine-first copy of the previous key, for per-machine time-range reads of
            // successful logins.
            migrationBuilder.CreateIndex(
                name: "IX_SuccessLoginAttempts_MachineId_CreatedAt_IPAddressId",
                table: "SuccessLoginAttempts",
                columns: new[] { "MachineId", "CreatedAt", "IPAddressId" },
                unique: true);
        }

        /// <summary>
        /// Reverses Up and discards all stored data; the three tables with foreign keys go before
        /// IPAddresses and Machines, and Settings has no key links, so its place in the order does
        /// not matter.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BlacklistedIPAddresses");

            migrationBuilder.DropTable(
                name: "FailedLoginAttempts");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "SuccessLoginAttempts");

            migrationBuilder.DropTable(
                name: "IPAddresses");

            migrationBuilder.DropTable(
                name: "Machines");
        }
        /// <summary>
        /// Describes the model as it stands after Up has run; if a table, column, key or index
        /// changes here without the same change in Up, or the reverse, the model and the database
        /// no longer match.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Tags the model with the EF Core version string it was built against.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            // Entities are named by full type-name strings, so this model does not depend on the
            // classes as they exist now, and renaming a class does not change it.
            modelBuilder.Entity("DigitalRuby.IPBanProSDK.BlacklistedIPAddress", b =>
                {
                    // Pairs with the identity Id column in Up.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("IPAddressId");

                    b.HasKey("Id");

                    // Matches the unique IX_BlacklistedIPAddresses_IPAddressId, the
                    // one-blacklist-row-per-IP rule.
                    b.HasIndex("IPAddressId")
                        .IsUnique();

                    b.ToTable("BlacklistedIPAddresses");
                });

            // Properties are listed alphabetically rather than in table column order; the order
            // here does not change the schema.
            modelBuilder.Entity("DigitalRuby.IPBanProSDK.FailedLoginAttempt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("IPAddressId");

                    b.Property<long>("MachineId");

                    // IsRequired on a string matches nullable: false in Up; value-type properties
                    // such as CreatedAt and MachineId need no such call because they cannot hold
                    // null.
                    b.Property<string>("Source")
                        .IsRequired();

                    b.Property<string>("UserName")
                        .IsRequired();

                    b.HasKey("Id");

                    b.HasIndex("IPAddressId");

                    // The two unique three-column indexes must use the same column order as Up for
                    // model and database to agree.
                    b.HasIndex("CreatedAt", "MachineId", "IPAddressId")
                        .IsUnique();

                    b.HasIndex("MachineId", "CreatedAt", "IPAddressId")
                        .IsUnique();

                    b.ToTable("FailedLoginAttempts");
                });

            // Five required strings and UpdatedAt, matching the IPAddresses columns in Up.
            modelBuilder.Entity("DigitalRuby.IPBanProSDK.IPAddress", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("City")
                        .IsRequired();

                    b.Property<string>("Country")
                        .IsRequired();

                    b.Property<string>("HostName")
                        .IsRequired();

                    b.Property<string>("IPString")
                        .IsRequired();

                    b.Property<string>("Region")
                        .IsRequired();

                    b.Property<DateTime>("UpdatedAt");

                    b.HasKey("Id");

                    // The model's form of the rule that an IP string appears only once.
                    b.HasIndex("IPString")
                        .IsUnique();

                    b.HasIndex("UpdatedAt", "IPString")
                        .IsUnique();

                    // Non-unique, matching IX_IPAddresses_Country_Region_City.
                    b.HasIndex("Country", "Region", "City");

                    b.ToTable("IPAddresses");
                });

            // Every Machine string property is required, matching the nullable: false columns in
            // Up.
            modelBuilder.Entity("DigitalRuby.IPBanProSDK.Machine", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ConfigXml")
                        .IsRequired();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("EmailAddresses")
                        .IsRequired();

                    b.Property<string>("FQDN")
                        .IsRequired();

                    b.Property<string>("LocalIPAddress")
                        .IsRequired();

                    b.Property<string>("MachineGuid")
                        .IsRequired();

                    b.Property<string>("MachineWhitelist")
                        .IsRequired();

                    b.Property<string>("Notes")
                        .IsRequired();

                    b.Property<string>("OSName")
                        .IsRequired();

                    b.Property<string>("OSVersion")
                        .IsRequired();

                    b.Property<string>("Props")
                        .IsRequired();

                    b.Property<string>("RemoteIPAddress")
                        .IsRequired();

                    b.Property<string>("Status")
                        .IsRequired();

                    b.Property<DateTime>("UpdatedAt");

                    b.Property<string>("Version")
                        .IsRequired();

                    b.HasKey("Id");

                    b.HasIndex("FQDN");

                    b.HasIndex("LocalIPAddress");

                    // Only MachineGuid is unique; FQDN and LocalIPAddress stay plain indexes.
                    b.HasIndex("MachineGuid")
                        .IsUnique();

                    b.ToTable("Machines");
                });

            // The model declares no index on Settings besides its key, as in Up.
            modelBuilder.Entity("DigitalRuby.IPBanProSDK.Settings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("BaseUrl")
                        .IsRequired();

                    b.Property<string>("ConfigXml")
                        .IsRequired();

                    b.Property<string>("CountryBlacklist")
                        .IsRequired();

                    // The int and bool settings carry no IsRequired call, since those types cannot
                    // hold null.
                    b.Property<int>("MaxActiveBlacklistedIPAddresses");

                    b.Property<int>("MinimumTrustLevel");

                    b.Property<int>("NaughtyListCount");

                    b.Property<int>("NotificationFlags");

                    b.Property<string>("PrivateAPIKey")
                        .IsRequired();

                    b.Property<string>("PublicAPIKey")
                        .IsRequired();

                    b.Property<int>("RecentListCount");

                    b.Property<string>("SmtpBodyTemplate")
                        .IsRequired();

                    b.Property<bool>("SmtpEnableSsl");

                    b.Property<string>("SmtpFrom")
                        .IsRequired();

                    b.Property<string>("SmtpPassword")
                        .IsRequired();

                    b.Property<int>("SmtpPort");

                    b.Property<string>("SmtpServer")
                        .IsRequired();

                    b.Property<string>("SmtpSubjectTemplate")
                        .IsRequired();

                    b.Property<string>("SmtpTo")
                        .IsRequired();

                    b.Property<string>("SmtpUser")
                        .IsRequired();

                    b.Property<string>("SmtpWhoIsBodyTemplate")
                        .IsRequired();

                    b.Property<string>("SmtpWhoIsSubjectTemplate")
                        .IsRequired();

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // Mirrors the FailedLoginAttempt entity so that both attempt tables keep the same keys
            // and indexes.
            modelBuilder.Entity("DigitalRuby.IPBanProSDK.SuccessLoginAttempt", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("IPAddressId");

                    b.Property<long>("MachineId");

                    b.Property<string>("Source")
                        .IsRequired();

                    b.Property<string>("UserName")
                        .IsRequired();

                    b.HasKey("Id");

                    b.HasIndex("IPAddressId");

                    b.HasIndex("CreatedAt", "MachineId", "IPAddressId")
                        .IsUnique();

                    b.HasIndex("MachineId", "CreatedAt", "IPAddressId")
                        .IsUnique();

                    b.ToTable("SuccessLoginAttempts");
                });

            // Relationships are configured after every entity is declared, so each HasOne names a
            // type already in the model.
            modelBuilder.Entity("DigitalRuby.IPBanProSDK.BlacklistedIPAddress", b =>
                {
                    // WithMany() takes no argument, so IPAddress has no collection navigation back
                    // to its blacklist rows, and the only navigation is the IPAddress property on
                    // the blacklist entry.
                    b.HasOne("DigitalRuby.IPBanProSDK.IPAddress", "IPAddress")
                        .WithMany()
                        .HasForeignKey("IPAddressId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("DigitalRuby.IPBanProSDK.FailedLoginAttempt", b =>
                {
                    // Cascade here corresponds to ReferentialAction.Cascade on
                    // FK_FailedLoginAttempts_IPAddresses_IPAddressId in Up.
                    b.HasOne("DigitalRuby.IPBanProSDK.IPAddress", "IPAddress")
                        .WithMany()
                        .HasForeignKey("IPAddressId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A second required parent: a failed attempt is removed when either its IP row
                    // or its machine row is deleted.
                    b.HasOne("DigitalRuby.IPBanProSDK.Machine", "Machine")
                        .WithMany()
                        .HasForeignKey("MachineId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("DigitalRuby.IPBanProSDK.SuccessLoginAttempt", b =>
                {
                    // Same IP relationship as the failed attempts: one-way, required and
                    // cascading.
                    b.HasOne("DigitalRuby.IPBanProSDK.IPAddress", "IPAddress")
                        .WithMany()
                        .HasForeignKey("IPAddressId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a machine removes its successful attempts, just as it does its
                    // failed ones.
                    b.HasOne("DigitalRuby.IPBanProSDK.Machine", "Machine")
                        .WithMany()
                        .HasForeignKey("MachineId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }

}
