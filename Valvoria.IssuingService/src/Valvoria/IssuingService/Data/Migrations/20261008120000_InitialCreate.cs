/*
 * Builds the whole PostgreSQL schema for ValvoriaDbContext in one step. Up creates twenty-four
 * tables with their primary keys, then the four foreign keys that hang licences off products and
 * hang activations, coverage grants and transfers off licences. It then adds the indexes, several
 * of them unique. Tables are created parents first (Products before Licenses, Licenses before its
 * children), so each foreign key finds its principal table. Down drops every table, removing the
 * children before Licenses and Licenses before Products, so no foreign key still points at a table
 * being dropped.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvoria.IssuingService.Data;

#nullable disable

namespace Valvoria.IssuingService.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvoriaDbContext))]
    [Migration("20261008120000_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Per-action credit settings with no surrogate id. A row is identified by its tenant,
            // product and action strings, of up to 64, 64 and 120 characters.
            migrationBuilder.CreateTable(
                name: "ActionCosts",
                columns: table => new
                {
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Product = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Action = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    Credits = table.Column<long>(type: "bigint", nullable: false),
                    PoolName = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key: a second row with the same tenant, product and action
                    // violates PK_ActionCosts, so a cost change must update the existing row.
                    table.PrimaryKey("PK_ActionCosts", x => new { x.TenantId, x.Product, x.Action });
                });

            // Sent-alert log keyed by a uuid. DedupeKey, up to 256 characters, sits beside
            // TenantId and Event so the index created further down can look up all three together.
            migrationBuilder.CreateTable(
                name: "AlertLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Event = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    DedupeKey = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    SentUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The uuid id is the only key, so nothing at table level stops the same
                    // tenant, event and dedupe key being logged twice.
                    table.PrimaryKey("PK_AlertLogs", x => x.Id);
                });

            // Per-event alert settings. Recipients is one string of up to 4000 characters, and a
            // unique index below allows one rule per tenant and event.
            migrationBuilder.CreateTable(
                name: "AlertRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Event = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    Recipients = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertRules", x => x.Id);
                });

            // SMTP settings keyed by TenantId alone. User and PasswordEnc may be null, while Host,
            // Port, FromAddress, FromName and UseSsl are required.
            migrationBuilder.CreateTable(
                name: "AlertSmtpConfigs",
                columns: table => new
                {
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    Host = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Port = table.Column<int>(type: "integer", nullable: false),
                    User = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PasswordEnc = table.Column<string>(type: "character varying(6000)", maxLength: 6000, nullable: true),
                    FromAddress = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    FromName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    UseSsl = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // TenantId is the whole key, which limits the table to one configuration per
                    // tenant.
                    table.PrimaryKey("PK_AlertSmtpConfigs", x => x.TenantId);
                });

            // Audit rows keyed by uuid. Target and Detail are optional and capped at 200 and 400
            // characters; PostgreSQL rejects a longer varchar value, so such text must be
            // shortened before insert or the write fails.
            migrationBuilder.CreateTable(
                name: "AuditEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ActorId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ActorName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Action = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Target = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Detail = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Uuid key only; ordering and tenant lookup come from
                    // IX_AuditEvents_TenantId_At.
                    table.PrimaryKey("PK_AuditEvents", x => x.Id);
                });

            // Login sessions with a TokenHash of up to 64 characters and an ExpiresAt. No foreign
            // key ties MemberId to TeamMembers, so a removed member's sessions stay unless code
            // deletes them, as RemoveTeamMemberAsync does.
            migrationBuilder.CreateTable(
                name: "AuthSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    MemberId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuthSessions", x => x.Id);
                });

            // Credit blocks against a pool. Amount and IssuedUtc are required, while MachineId,
            // ExpiresUtc, ReconciledUtc and Consumed are nullable. PoolId is a uuid with no
            // declared foreign key to CreditPools, so it is matched by value only.
            migrationBuilder.CreateTable(
                name: "CreditBlocks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    PoolId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    MachineId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    IssuedUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpiresUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReconciledUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Consumed = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreditBlocks", x => x.Id);
                });

            // Credit events with delivery bookkeeping. Attempts is a required integer;
            // DeliveredUtc, NextAttemptUtc, SuggestedTopUp and LastError (up to 512 characters)
            // are nullable; Type is capped at 16 characters.
            migrationBuilder.CreateTable(
                name: "CreditEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    LicenseId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    PoolId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Balance = table.Column<long>(type: "bigint", nullable: false),
                    SuggestedTopUp = table.Column<long>(type: "bigint", nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DeliveredUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    NextAttemptUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastError = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreditEvents", x => x.Id);
                });

            // Ledger rows with a signed bigint Delta and a required Reason of up to 32 characters.
            // Source, IdempotencyKey, LotId, ExpiresUtc and OpId are optional.
            migrationBuilder.CreateTable(
                name: "CreditLedger",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    PoolId = table.Column<Guid>(type: "uuid", nullable: false),
                    Delta = table.Column<long>(type: "bigint", nullable: false),
                    Source = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Reason = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    IdempotencyKey = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    LotId = table.Column<Guid>(type: "uuid", nullable: true),
                    ExpiresUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    OpId = table.Column<Guid>(type: "uuid", nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreditLedger", x => x.Id);
                });

            // Credit pools per licence and product. Toppable, Rollover and
            // LicenseExpiryInvalidates are required booleans, ResetCadence and OveragePolicy are
            // required strings, and ExpiryUtc, LowThreshold and BurnOrder may be null.
            migrationBuilder.CreateTable(
                name: "CreditPools",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    LicenseId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Product = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Unit = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Toppable = table.Column<bool>(type: "boolean", nullable: false),
                    ResetCadence = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    LicenseExpiryInvalidates = table.Column<bool>(type: "boolean", nullable: false),
                    OveragePolicy = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Rollover = table.Column<bool>(type: "boolean", nullable: false),
                    ExpiryUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LowThreshold = table.Column<long>(type: "bigint", nullable: true),
                    BurnOrder = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreditPools", x => x.Id);
                });

            // Notification log per licence, with a Kind of up to 32 characters and a time. There
            // is no uniqueness on these columns, so repeats are stored as separate rows.
            migrationBuilder.CreateTable(
                name: "NotificationLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    LicenseId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationLogs", x => x.Id);
                });

            // Plans are global: keyed by Key with no TenantId column. Prices use numeric(12,2),
            // meaning up to ten digits before the point and two after, so 9999999999.99 is the
            // largest price and amounts stay exact decimals rather than floats.
            migrationBuilder.CreateTable(
                name: "Plans",
                columns: table => new
                {
                    Key = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    Currency = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    PriceMonthly = table.Column<decimal>(type: "numeric(12,2)", nullable: true),
                    PriceAnnual = table.Column<decimal>(type: "numeric(12,2)", nullable: true),
                    MaxActiveLicenses = table.Column<long>(type: "bigint", nullable: true),
                    MaxActiveDevices = table.Column<long>(type: "bigint", nullable: true),
                    MaxProducts = table.Column<int>(type: "integer", nullable: true),
                    CoreTypesOnly = table.Column<bool>(type: "boolean", nullable: false),
                    EventWebhooksEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    Sso = table.Column<bool>(type: "boolean", nullable: false),
                    Sla = table.Column<bool>(type: "boolean", nullable: false),
                    WhiteLabel = table.Column<bool>(type: "boolean", nullable: false),
                    UsageHistoryRetentionDays = table.Column<int>(type: "integer", nullable: true),
                    MaxCreditBlockAmount = table.Column<long>(type: "bigint", nullable: true),
                    CreditBlockSyncIntervalHours = table.Column<int>(type: "integer", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    Highlight = table.Column<bool>(type: "boolean", nullable: false),
                    Tagline = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    LimitLabel = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    FeaturesJson = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    LsVariantMonthly = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    LsVariantAnnual = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    SelfServe = table.Column<bool>(type: "boolean", nullable: false),
                    IsPublic = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Key, up to 32 characters, is the whole primary key, so each plan key appears
                    // once.
                    table.PrimaryKey("PK_Plans", x => x.Key);
                });

            // Products are identified by tenant and slug, not by Id, which is nullable.
            // SigningKeyEnc and SigningPublicKey are text columns, so PostgreSQL applies no length
            // cap whatever maxLength says.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Slug = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    TrialDays = table.Column<int>(type: "integer", nullable: false),
                    TrialTier = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    TrialSeats = table.Column<int>(type: "integer", nullable: false),
                    SigningKeyEnc = table.Column<string>(type: "text", maxLength: 6000, nullable: true),
                    SigningPublicKey = table.Column<string>(type: "text", maxLength: 1000, nullable: true),
                    PreviousSigningPublicKeysJson = table.Column<string>(type: "character varying(8192)", maxLength: 8192, nullable: true)
                },
                constraints: table =>
                {
                    // This composite key is the target of FK_Licenses_Products_TenantId_Product. A
                    // slug only has to be unique within its own tenant.
                    table.PrimaryKey("PK_Products", x => new { x.TenantId, x.Slug });
                });

            // Tiers per product with a required Seats count. The four credit columns and
            // EntitlementsJson are all nullable, so a tier can exist without any credit settings.
            migrationBuilder.CreateTable(
                name: "ProductTiers",
                columns: table => new
                {
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Product = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Seats = table.Column<int>(type: "integer", nullable: false),
                    EntitlementsJson = table.Column<string>(type: "character varying(8000)", maxLength: 8000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreditAllowance = table.Column<long>(type: "bigint", nullable: true),
                    CreditUnit = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CreditCadence = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    CreditOveragePolicy = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    // One tier of a given name per tenant and product; the same name may exist
                    // under another product.
                    table.PrimaryKey("PK_ProductTiers", x => new { x.TenantId, x.Product, x.Name });
                });

            // Release rows with a uuid key, carrying both a ReleaseDate and an EntitlementDate. A
            // unique index below stops a version being recorded twice for the same tenant's
            // product.
            migrationBuilder.CreateTable(
                name: "Releases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Product = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    Version = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Channel = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ReleaseDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EntitlementDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Releases", x => x.Id);
                });

            // Resellers have their own string Id, a required TokenHash and Enabled flag, a
            // required SeatAllocation integer and an optional Product.
            migrationBuilder.CreateTable(
                name: "Resellers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SeatAllocation = table.Column<int>(type: "integer", nullable: false),
                    Product = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Resellers", x => x.Id);
                });

            // Records with no TenantId column, so they are not split by tenant. Unlike on
            // Licenses, EntitlementsJson is required here.
            migrationBuilder.CreateTable(
                name: "SelfLicenseRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LicenseId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Licensee = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    Edition = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    EntitlementsJson = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    Tier = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    IssuedUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpiryUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ContactEmail = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: true),
                    Trial = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SelfLicenseRecords", x => x.Id);
                });

            // Members with a string Id. Role (up to 16 characters), TokenHash and Enabled are
            // required, while Email, PasswordHash, PasswordSalt and TotpSecret may be null.
            // TotpSecret must stay nullable because ResetMemberMfaAsync clears it to null.
            migrationBuilder.CreateTable(
                name: "TeamMembers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Email = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: true),
                    PasswordHash = table.Column<string>(type: "text", nullable: true),
                    PasswordSalt = table.Column<string>(type: "text", nullable: true),
                    TotpSecret = table.Column<string>(type: "text", nullable: true),
                    MfaEnrolled = table.Column<bool>(type: "boolean", nullable: false),
                    Role = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TeamMembers", x => x.Id);
                });

            // Tenants with a string Id and a Slug that is unique across the table. LogoUrl is a
            // text column declared with maxLength 500000, and the webhook, signing and
            // subscription columns are optional.
            migrationBuilder.CreateTable(
                name: "Tenants",
                columns: table => new
                {
                    Id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Slug = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Plan = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    WebhookSecret = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    EventWebhookUrl = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                    EventWebhookSecret = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    SigningKeyEnc = table.Column<string>(type: "text", maxLength: 6000, nullable: true),
                    SigningPublicKey = table.Column<string>(type: "text", maxLength: 1000, nullable: true),
                    LogoUrl = table.Column<string>(type: "text", maxLength: 500000, nullable: true),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    Onboarded = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SubscriptionRenewsUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SubscriptionStatus = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                });

            // Named entitlement templates per tenant. Unlike ProductTiers, they are not tied to a
            // product.
            migrationBuilder.CreateTable(
                name: "TierTemplates",
                columns: table => new
                {
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Name = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    EntitlementsJson = table.Column<string>(type: "character varying(8000)", maxLength: 8000, nullable: true)
                },
                constraints: table =>
                {
                    // One template of a given name per tenant.
                    table.PrimaryKey("PK_TierTemplates", x => new { x.TenantId, x.Name });
                });

            // Created after Products because its foreign key references that table. The four
            // Coverage columns are all nullable, while Seats, ResendCount, Revoked and Trial are
            // required.
            migrationBuilder.CreateTable(
                name: "Licenses",
                columns: table => new
                {
                    Id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Product = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Licensee = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    ContactEmail = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: true),
                    Tier = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Seats = table.Column<int>(type: "integer", nullable: false),
                    ExpiryUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Revoked = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Trial = table.Column<bool>(type: "boolean", nullable: false),
                    EntitlementsJson = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    ResendDayUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ResendCount = table.Column<int>(type: "integer", nullable: false),
                    ResellerId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    OrderRef = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CoverageSeq = table.Column<long>(type: "bigint", nullable: true),
                    CoverageMode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    CoverageConfigured = table.Column<bool>(type: "boolean", nullable: true),
                    CoverageSupportUntilUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Licenses", x => x.Id);
                    // Licences point at products through (TenantId, Product) to (TenantId, Slug),
                    // so a licence's product must exist in the same tenant. Cascade means deleting
                    // a product deletes its licences and, through the keys below, their
                    // activations, coverage grants and transfers.
                    table.ForeignKey(
                        name: "FK_Licenses_Products_TenantId_Product",
                        columns: x => new { x.TenantId, x.Product },
                        principalTable: "Products",
                        principalColumns: new[] { "TenantId", "Slug" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Activations have no TenantId of their own; they belong to a tenant only through
            // their licence.
            migrationBuilder.CreateTable(
                name: "Activations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LicenseId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    MachineId = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    Os = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Hostname = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AppVersion = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Ip = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Country = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    City = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    FirstSeen = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Offline = table.Column<bool>(type: "boolean", nullable: false),
                    LeaseExpiresUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastSeen = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Activations", x => x.Id);
                    // Deleting a licence deletes its activations.
                    table.ForeignKey(
                        name: "FK_Activations_Licenses_LicenseId",
                        column: x => x.LicenseId,
                        principalTable: "Licenses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Grant rows keyed by uuid, with a required Reason of up to 32 characters.
            // RevokesGrantId is only indexed, not a foreign key, so the database does not check
            // that the grant it names exists.
            migrationBuilder.CreateTable(
                name: "CoverageGrants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    LicenseId = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    RevokesGrantId = table.Column<Guid>(type: "uuid", nullable: true),
                    MinVersion = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    MaxExclVersion = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    DatesJson = table.Column<string>(type: "text", nullable: true),
                    Channel = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Reason = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    SourceRef = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CoverageGrants", x => x.Id);
                    // Deleting a licence deletes its coverage grants.
                    table.ForeignKey(
                        name: "FK_CoverageGrants_Licenses_LicenseId",
                        column: x => x.LicenseId,
                        principalTable: "Licenses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Transfer history per licence, with required from and to licensee names of up to 400
            // characters and an optional Actor and Note.
            migrationBuilder.CreateTable(
                name: "LicenseTransfers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LicenseId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    FromLicensee = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    ToLicensee = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    Actor = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Note = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseTransfers", x => x.Id);
                    // Deleting a licence deletes its transfer history.
                    table.ForeignKey(
                        name: "FK_LicenseTransfers_Licenses_LicenseId",
                        column: x => x.LicenseId,
                        principalTable: "Licenses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique: one activation per machine per licence. Activating machine m1 twice on
            // licence L1 violates this index, so a repeat activation must update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_Activations_LicenseId_MachineId",
                table: "Activations",
                columns: new[] { "LicenseId", "MachineId" },
                unique: true);

            // Not unique: the index only speeds lookups on tenant, event and dedupe key, or on its
            // leading columns.
            migrationBuilder.CreateIndex(
                name: "IX_AlertLogs_TenantId_Event_DedupeKey",
                table: "AlertLogs",
                columns: new[] { "TenantId", "Event", "DedupeKey" });

            // Unique: inserting a second rule for the same tenant and event fails, so a rule is
            // changed in place.
            migrationBuilder.CreateIndex(
                name: "IX_AlertRules_TenantId_Event",
                table: "AlertRules",
                columns: new[] { "TenantId", "Event" },
                unique: true);

            // Tenant then time, for reading one tenant's events in time order. The leading
            // TenantId also serves tenant-only lookups.
            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_TenantId_At",
                table: "AuditEvents",
                columns: new[] { "TenantId", "At" });

            // Non-unique index for finding a session by its token hash.
            migrationBuilder.CreateIndex(
                name: "IX_AuthSessions_TokenHash",
                table: "AuthSessions",
                column: "TokenHash");

            // Index on LicenseId for reading one licence's grants. It also lets a cascade from a
            // deleted licence find them without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_CoverageGrants_LicenseId",
                table: "CoverageGrants",
                column: "LicenseId");

            // Supports finding the grant that revokes a given grant id.
            migrationBuilder.CreateIndex(
                name: "IX_CoverageGrants_RevokesGrantId",
                table: "CoverageGrants",
                column: "RevokesGrantId");

            // Tenant-only index for listing every grant of a tenant.
            migrationBuilder.CreateIndex(
                name: "IX_CoverageGrants_TenantId",
                table: "CoverageGrants",
                column: "TenantId");

            // Tenant then pool, for listing the blocks of one pool.
            migrationBuilder.CreateIndex(
                name: "IX_CreditBlocks_TenantId_PoolId",
                table: "CreditBlocks",
                columns: new[] { "TenantId", "PoolId" });

            // Indexes DeliveredUtc then NextAttemptUtc, so rows can be filtered by delivery state
            // and then by next attempt time.
            migrationBuilder.CreateIndex(
                name: "IX_CreditEvents_DeliveredUtc_NextAttemptUtc",
                table: "CreditEvents",
                columns: new[] { "DeliveredUtc", "NextAttemptUtc" });

            // Pool index for reading one pool's events.
            migrationBuilder.CreateIndex(
                name: "IX_CreditEvents_PoolId",
                table: "CreditEvents",
                column: "PoolId");

            // Tenant then time, for one tenant's events in order.
            migrationBuilder.CreateIndex(
                name: "IX_CreditEvents_TenantId_At",
                table: "CreditEvents",
                columns: new[] { "TenantId", "At" });

            // Non-unique index on LotId; rows with a null LotId are indexed too.
            migrationBuilder.CreateIndex(
                name: "IX_CreditLedger_LotId",
                table: "CreditLedger",
                column: "LotId");

            // Non-unique index on OpId, for gathering the entries of one operation.
            migrationBuilder.CreateIndex(
                name: "IX_CreditLedger_OpId",
                table: "CreditLedger",
                column: "OpId");

            // Pool then time, for reading one pool's ledger entries in order.
            migrationBuilder.CreateIndex(
                name: "IX_CreditLedger_PoolId_At",
                table: "CreditLedger",
                columns: new[] { "PoolId", "At" });

            // Unique only where IdempotencyKey is set. Two entries for tenant t1 with key k1
            // conflict, so a retried write with the same key is rejected, while any number of
            // entries without a key are allowed. The filter is raw SQL, so the quoted column name
            // must match the column's exact casing.
            migrationBuilder.CreateIndex(
                name: "IX_CreditLedger_TenantId_IdempotencyKey",
                table: "CreditLedger",
                columns: new[] { "TenantId", "IdempotencyKey" },
                unique: true,
                filter: "\"IdempotencyKey\" IS NOT NULL");

            // Tenant then licence, for listing a licence's pools.
            migrationBuilder.CreateIndex(
                name: "IX_CreditPools_TenantId_LicenseId",
                table: "CreditPools",
                columns: new[] { "TenantId", "LicenseId" });

            // Non-unique: several licences may share an OrderRef, and null refs are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Licenses_OrderRef",
                table: "Licenses",
                column: "OrderRef");

            // Index for listing the licences of one reseller.
            migrationBuilder.CreateIndex(
                name: "IX_Licenses_ResellerId",
                table: "Licenses",
                column: "ResellerId");

            // Tenant-only index for listing all of a tenant's licences.
            migrationBuilder.CreateIndex(
                name: "IX_Licenses_TenantId",
                table: "Licenses",
                column: "TenantId");

            // Tenant then product, matching the composite foreign key, so a cascade from a deleted
            // product can find its licences without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Licenses_TenantId_Product",
                table: "Licenses",
                columns: new[] { "TenantId", "Product" });

            // Index for reading a licence's transfers, which the cascade from Licenses also uses.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseTransfers_LicenseId",
                table: "LicenseTransfers",
                column: "LicenseId");

            // Non-unique, so the same kind can be logged for a licence more than once; the index
            // only speeds lookups by tenant, licence and kind.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationLogs_TenantId_LicenseId_Kind",
                table: "NotificationLogs",
                columns: new[] { "TenantId", "LicenseId", "Kind" });

            // Unique: version 1.2.0 can exist once per tenant and product, though the same version
            // string under another product or tenant is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Releases_TenantId_Product_Version",
                table: "Releases",
                columns: new[] { "TenantId", "Product", "Version" },
                unique: true);

            // Tenant index for listing a tenant's resellers.
            migrationBuilder.CreateIndex(
                name: "IX_Resellers_TenantId",
                table: "Resellers",
                column: "TenantId");

            // Non-unique; supports lookup of a reseller by TokenHash.
            migrationBuilder.CreateIndex(
                name: "IX_Resellers_TokenHash",
                table: "Resellers",
                column: "TokenHash");

            // Non-unique index for reading records by issue time.
            migrationBuilder.CreateIndex(
                name: "IX_SelfLicenseRecords_IssuedUtc",
                table: "SelfLicenseRecords",
                column: "IssuedUtc");

            // Unique: each LicenseId has at most one record.
            migrationBuilder.CreateIndex(
                name: "IX_SelfLicenseRecords_LicenseId",
                table: "SelfLicenseRecords",
                column: "LicenseId",
                unique: true);

            // Tenant index for listing one tenant's members.
            migrationBuilder.CreateIndex(
                name: "IX_TeamMembers_TenantId",
                table: "TeamMembers",
                column: "TenantId");

            // Non-unique; supports lookup of a member by TokenHash.
            migrationBuilder.CreateIndex(
                name: "IX_TeamMembers_TokenHash",
                table: "TeamMembers",
                column: "TokenHash");

            // Unique across the whole table: no two tenants may share a slug, so creating a tenant
            // with a taken slug fails.
            migrationBuilder.CreateIndex(
                name: "IX_Tenants_Slug",
                table: "Tenants",
                column: "Slug",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its primary key and indexes, so Down needs no separate
            // DropIndex calls.
            migrationBuilder.DropTable(
                name: "ActionCosts");

            // Activations goes early because it references Licenses, which is dropped near the
            // end.
            migrationBuilder.DropTable(
                name: "Activations");

            migrationBuilder.DropTable(
                name: "AlertLogs");

            migrationBuilder.DropTable(
                name: "AlertRules");

            migrationBuilder.DropTable(
                name: "AlertSmtpConfigs");

            migrationBuilder.DropTable(
                name: "AuditEvents");

            migrationBuilder.DropTable(
                name: "AuthSessions");

            // CoverageGrants references Licenses and is removed before it.
            migrationBuilder.DropTable(
                name: "CoverageGrants");

            migrationBuilder.DropTable(
                name: "CreditBlocks");

            migrationBuilder.DropTable(
                name: "CreditEvents");

            migrationBuilder.DropTable(
                name: "CreditLedger");

            migrationBuilder.DropTable(
                name: "CreditPools");

            // LicenseTransfers also references Licenses and is removed before it.
            migrationBuilder.DropTable(
                name: "LicenseTransfers");

            migrationBuilder.DropTable(
                name: "NotificationLogs");

            migrationBuilder.DropTable(
                name: "Plans");

            migrationBuilder.DropTable(
                name: "ProductTiers");

            migrationBuilder.DropTable(
                name: "Releases");

            migrationBuilder.DropTable(
                name: "Resellers");

            migrationBuilder.DropTable(
                name: "SelfLicenseRecords");

            migrationBuilder.DropTable(
                name: "TeamMembers");

            migrationBuilder.DropTable(
                name: "Tenants");

            migrationBuilder.DropTable(
                name: "TierTemplates");

            // Licenses goes after all three of its child tables and before Products, which it
            // references.
            migrationBuilder.DropTable(
                name: "Licenses");

            // Products is dropped last because Licenses held the only foreign key pointing at it.
            migrationBuilder.DropTable(
                name: "Products");
        }
    }
}
