/*
 * Entity Framework Core model for the issuing service's Postgres tables, giving each entity its
 * keys, column lengths, indexes and relationships. Most tenant-owned entities share one query
 * filter that reads the TenantFilter property of the context instance at query time. Setting
 * TenantFilter before querying narrows those sets to one tenant, and leaving it null returns every
 * tenant's rows. Tenant, Plan, SelfLicenseRecord, LicenseTransfer, AuthSession and Activation
 * carry no such filter and are visible whatever TenantFilter holds. EF Core builds this model once
 * and caches it, and it binds the filter's property reference to each context instance, so every
 * instance is filtered by its own TenantFilter value.
 */
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Data;

/// <summary>The issuing service's own Postgres schema: tenants, the key inventory (licenses) and audit
/// (activations).</summary>
public sealed class ValvoriaDbContext(DbContextOptions<ValvoriaDbContext> options) : DbContext(options)
{
    /// <summary>Request-scoped tenant filter. When set, every tenant-owned entity is filtered to this
    /// tenant (exact match on TenantId) — a defense-in-depth isolation net on top of route-level checks.</summary>
    public string? TenantFilter { get; set; }

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;(), so every access returns the
    /// context's own set for that type. Listing a type here registers it in the model, and
    /// OnModelCreating below refines that type's mapping.
    /// </summary>
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<License> Licenses => Set<License>();
    public DbSet<Activation> Activations => Set<Activation>();
    public DbSet<Reseller> Resellers => Set<Reseller>();
    public DbSet<LicenseTransfer> LicenseTransfers => Set<LicenseTransfer>();
    public DbSet<TeamMember> TeamMembers => Set<TeamMember>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<TierTemplate> TierTemplates => Set<TierTemplate>();
    public DbSet<NotificationLog> NotificationLogs => Set<NotificationLog>();
    public DbSet<AuthSession> AuthSessions => Set<AuthSession>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<ProductTier> ProductTiers => Set<ProductTier>();
    public DbSet<CreditPool> CreditPools => Set<CreditPool>();
    /// <summary>
    /// The property name differs from the entity type name. By EF Core convention the table takes
    /// its name from the DbSet property, so this table is named CreditLedger rather than after
    /// CreditLedgerEntry.
    /// </summary>
    public DbSet<CreditLedgerEntry> CreditLedger => Set<CreditLedgerEntry>();
    public DbSet<CreditBlock> CreditBlocks => Set<CreditBlock>();
    public DbSet<ActionCost> ActionCosts => Set<ActionCost>();
    public DbSet<CreditEvent> CreditEvents => Set<CreditEvent>();
    public DbSet<AlertSmtpConfig> AlertSmtpConfigs => Set<AlertSmtpConfig>();
    public DbSet<AlertRule> AlertRules => Set<AlertRule>();
    public DbSet<AlertLog> AlertLogs => Set<AlertLog>();
    public DbSet<CoverageGrant> CoverageGrants => Set<CoverageGrant>();
    public DbSet<Release> Releases => Set<Release>();

    /// <summary>Valvoria's own self-license records — the licenses this deployment has issued to itself.
    /// Not tenant-scoped (it is the issuer's own record, not a tenant's inventory) and deliberately
    /// has no query filter.</summary>
    public DbSet<SelfLicenseRecord> SelfLicenseRecords => Set<SelfLicenseRecord>();

    /// <summary>
    /// Runs when EF Core first builds the model, and its settings override the conventions. With
    /// Postgres, HasMaxLength maps a string to character varying(n), so the database rejects a
    /// longer value when SaveChanges writes it.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // ---- Valvoria self-licensing records ------------------------------------------------
        b.Entity<SelfLicenseRecord>(e =>
        {
            // No TenantId is mapped here and no query filter is set, so these rows are read the
            // same way whatever TenantFilter holds.
            e.HasKey(x => x.Id);
            e.Property(x => x.LicenseId).HasMaxLength(64);
            e.Property(x => x.Licensee).HasMaxLength(400);
            e.Property(x => x.Edition).HasMaxLength(64);
            e.Property(x => x.Tier).HasMaxLength(64);
            e.Property(x => x.EntitlementsJson).HasMaxLength(4000);
            // Looked up by LicenseId; also the natural guard against double-recording
            // the same self-issued license.
            e.HasIndex(x => x.LicenseId).IsUnique();
            // A non-unique index, so several records may share an issue time. It serves queries
            // that filter or order by IssuedUtc.
            e.HasIndex(x => x.IssuedUtc);
        });

        // ---- Coverage grants (amendments to a license's maintenance window) ------------------
        b.Entity<CoverageGrant>(e =>
        {
            // Grants have their own identity, so a license can collect any number of them.
            e.HasKey(x => x.Id);
            // Tenant filter keeps this consistent with License so a tenant-scoped query never
            // bleeds across tenants.
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.LicenseId).HasMaxLength(128);
            e.Property(x => x.MinVersion).HasMaxLength(64);
            e.Property(x => x.MaxExclVersion).HasMaxLength(64);
            e.Property(x => x.Channel).HasMaxLength(64);
            e.Property(x => x.Reason).HasMaxLength(32);
            e.Property(x => x.SourceRef).HasMaxLength(256);
            // Covering-grant lookup scans by license id; revoke chains are walked by id.
            e.HasIndex(x => x.LicenseId);
            e.HasIndex(x => x.TenantId);
            e.HasIndex(x => x.RevokesGrantId);
            // No navigation exists on either side; the relationship only creates the foreign key.
            // Deleting a License makes the database delete its grants as well.
            e.HasOne<License>().WithMany().HasForeignKey(x => x.LicenseId).OnDelete(DeleteBehavior.Cascade);
        });

        // ---- Releases (a tenant's product-version catalog) ----------------------------------
        b.Entity<Release>(e =>
        {
            e.HasKey(x => x.Id);
            // This filter keeps a tenant's catalog hidden from contexts scoped to other tenants.
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.Product).HasMaxLength(128);
            e.Property(x => x.Version).HasMaxLength(64);
            e.Property(x => x.Channel).HasMaxLength(64);
            // Channel is not part of this unique key. Recording version 2.0 of product "app" twice
            // for one tenant fails at SaveChanges even if the channels differ, while another
            // tenant can hold its own 2.0 of "app".
            e.HasIndex(x => new { x.TenantId, x.Product, x.Version }).IsUnique();
        });

        // ---- Tenancy --------------------------------------------------------------------------
        b.Entity<Tenant>(e =>
        {
            // Tenant rows have no query filter, so a context scoped to one tenant can still read
            // other tenants' rows through this set.
            e.HasKey(t => t.Id);
            e.Property(t => t.Id).HasMaxLength(64);
            e.Property(t => t.Name).HasMaxLength(200);
            e.Property(t => t.Slug).HasMaxLength(64);
            e.Property(t => t.Plan).HasMaxLength(64);
            e.Property(t => t.WebhookSecret).HasMaxLength(128);
            e.Property(t => t.EventWebhookUrl).HasMaxLength(2048);
            e.Property(t => t.EventWebhookSecret).HasMaxLength(128);
            e.Property(t => t.SigningKeyEnc).HasMaxLength(6000); // sealed (encrypt-then-MAC, base64)
            e.Property(t => t.SigningPublicKey).HasMaxLength(1000);
            e.Property(t => t.LogoUrl).HasMaxLength(500_000);     // brand logo, data-URL-capable
            e.Property(t => t.SubscriptionStatus).HasMaxLength(32);
            // Slug uniqueness spans all tenants, not just one, so two tenants cannot share a slug.
            e.HasIndex(t => t.Slug).IsUnique();
        });

        // ---- Plans (no data filter: a global, admin-managed catalog) ----
        b.Entity<Plan>(e =>
        {
            // Plans are keyed by their string Key rather than a generated id.
            e.HasKey(p => p.Key);
            e.Property(p => p.Key).HasMaxLength(32);
            e.Property(p => p.Name).HasMaxLength(80);
            e.Property(p => p.Currency).HasMaxLength(8);
            // numeric(12,2) keeps two decimal places and at most ten digits before the point, so
            // the largest price is 9999999999.99. Postgres rounds extra decimals when it stores a
            // value, so 19.999 is stored as 20.00.
            e.Property(p => p.PriceMonthly).HasColumnType("numeric(12,2)");
            e.Property(p => p.PriceAnnual).HasColumnType("numeric(12,2)");
            e.Property(p => p.Tagline).HasMaxLength(200);
            e.Property(p => p.LimitLabel).HasMaxLength(64);
            e.Property(p => p.FeaturesJson).HasMaxLength(4000);
            e.Property(p => p.LsVariantMonthly).HasMaxLength(64);
            e.Property(p => p.LsVariantAnnual).HasMaxLength(64);
        });

        // ---- Products ---------------------------------------------------------------------
        b.Entity<Product>(e =>
        {
            // A composite key lets two tenants reuse the same product slug. Licenses reference a
            // product through this (TenantId, Slug) pair.
            e.HasKey(p => new { p.TenantId, p.Slug });
            e.Property(p => p.TenantId).HasMaxLength(64);
            e.Property(p => p.Slug).HasMaxLength(64);
            e.Property(p => p.Name).HasMaxLength(200);
            e.Property(p => p.TrialTier).HasMaxLength(64);
            e.Property(p => p.SigningKeyEnc).HasMaxLength(6000); // sealed (encrypt-then-MAC, base64)
            e.Property(p => p.SigningPublicKey).HasMaxLength(1000);
            e.HasQueryFilter(p => TenantFilter == null || p.TenantId == TenantFilter);
        });

        // ---- Licenses --------------------------------------------------------------------
        b.Entity<License>(e =>
        {
            e.HasKey(l => l.Id);
            e.Property(l => l.CoverageMode).HasMaxLength(16);
            e.Property(l => l.Id).HasMaxLength(64);
            e.Property(l => l.TenantId).HasMaxLength(64);
            e.Property(l => l.Product).HasMaxLength(64);
            e.Property(l => l.Licensee).HasMaxLength(400);
            e.Property(l => l.Tier).HasMaxLength(64);
            e.Property(l => l.ResellerId).HasMaxLength(64);
            e.Property(l => l.OrderRef).HasMaxLength(200);
            e.HasIndex(l => l.TenantId);                 // per-tenant lookup of issued keys
            e.HasIndex(l => new { l.TenantId, l.Product }); // seat-usage counting
            e.HasIndex(l => l.ResellerId);               // reseller's own licenses
            e.HasIndex(l => l.OrderRef);                 // order-keyed issuance
            // The foreign key pairs License.TenantId with Product.TenantId and License.Product
            // with Product.Slug. A license can therefore only point at a product of its own
            // tenant, and its Product column holds that product's slug.
            e.HasOne<Product>().WithMany(p => p.Licenses)
                .HasForeignKey(l => new { l.TenantId, l.Product });
            e.HasQueryFilter(l => TenantFilter == null || l.TenantId == TenantFilter);
        });

        // ---- License transfers (the bound-licensee change audit trail) --------------------
        b.Entity<LicenseTransfer>(e =>
        {
            // This entity has no TenantId mapped and no query filter, so TenantFilter does not
            // narrow transfer rows.
            e.HasKey(x => x.Id);
            e.Property(x => x.LicenseId).HasMaxLength(64);
            e.Property(x => x.FromLicensee).HasMaxLength(400);
            e.Property(x => x.ToLicensee).HasMaxLength(400);
            e.Property(x => x.Actor).HasMaxLength(200);
            e.HasIndex(x => x.LicenseId);
            // Only the transfer side has a navigation. License exposes no collection of its
            // transfers.
            e.HasOne(x => x.License).WithMany().HasForeignKey(x => x.LicenseId);
        });

        // ---- Resellers (partner API identities) ----
        b.Entity<Reseller>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasMaxLength(64);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.TokenHash).HasMaxLength(64);
            e.Property(x => x.Product).HasMaxLength(64);
            // Token lookups match on TokenHash. Because the query filter below applies, a lookup
            // made while TenantFilter is set only finds that tenant's resellers. With TenantFilter
            // null, resellers of all tenants are searched.
            e.HasIndex(x => x.TokenHash);
            e.HasIndex(x => x.TenantId);
            // The same exact-match tenant filter used by the other tenant-owned entities.
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });

        // ---- Team members (own api token, looked up by hash) ----
        b.Entity<TeamMember>(e =>
        {
            // Members are scoped like resellers. A TokenHash lookup is limited to one tenant
            // whenever TenantFilter is set.
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasMaxLength(64);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.Role).HasMaxLength(16);
            e.Property(x => x.Email).HasMaxLength(320);
            e.Property(x => x.TokenHash).HasMaxLength(64);
            e.HasIndex(x => x.TokenHash);
            e.HasIndex(x => x.TenantId);
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });

        // ---- Session auth (opaque session tokens, looked up by hash) ----
        b.Entity<AuthSession>(e =>
        {
            // AuthSession has no query filter. Lookups by TokenHash therefore see every tenant's
            // sessions regardless of TenantFilter.
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.MemberId).HasMaxLength(64);
            e.Property(x => x.TokenHash).HasMaxLength(64);
            e.HasIndex(x => x.TokenHash);
        });

        // ---- Notification log -----------------------------------------------------------------
        b.Entity<NotificationLog>(e =>
        {
            // Notification entries are tenant-filtered like the other tenant-owned data.
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.LicenseId).HasMaxLength(64);
            e.Property(x => x.Kind).HasMaxLength(32);
            e.HasIndex(x => new { x.TenantId, x.LicenseId, x.Kind }); // lookup per license+kind
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });

        // ---- Per-tenant tier templates (PK (tenant, name)) ----
        b.Entity<TierTemplate>(e =>
        {
            // With the composite key, a template name must be unique within a tenant, and
            // different tenants can reuse the same name.
            e.HasKey(t => new { t.TenantId, t.Name });
            e.Property(t => t.TenantId).HasMaxLength(64);
            e.Property(t => t.Name).HasMaxLength(64);
            e.HasQueryFilter(t => TenantFilter == null || t.TenantId == TenantFilter);
        });

        // ---- Audit log (tenant-scoped activity feed) ----------------------------------------
        b.Entity<AuditEvent>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.ActorId).HasMaxLength(64);
            e.Property(x => x.ActorName).HasMaxLength(200);
            e.Property(x => x.Action).HasMaxLength(64);
            e.Property(x => x.Target).HasMaxLength(200);
            e.Property(x => x.Detail).HasMaxLength(400);
            // Tenant first, then time, so one tenant's events can be read in time order through
            // this index.
            e.HasIndex(x => new { x.TenantId, x.At });
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });

        // ---- Activations (telemetry / seats) ---------------------------------------------
        b.Entity<Activation>(e =>
        {
            // Activation has no query filter, so querying Activations directly is not narrowed by
            // TenantFilter.
            e.HasKey(a => a.Id);
            e.Property(a => a.LicenseId).HasMaxLength(64);
            e.Property(a => a.MachineId).HasMaxLength(400);
            e.Property(a => a.Os).HasMaxLength(200);
            e.Property(a => a.Hostname).HasMaxLength(200);
            e.Property(a => a.AppVersion).HasMaxLength(64);
            e.Property(a => a.Ip).HasMaxLength(64);
            e.Property(a => a.Country).HasMaxLength(80);
            e.Property(a => a.City).HasMaxLength(120);
            e.HasIndex(a => new { a.LicenseId, a.MachineId }).IsUnique(); // one row per seat
            // This relationship matches License.Activations, so the seats of a loaded license are
            // reachable through that collection.
            e.HasOne(a => a.License).WithMany(l => l.Activations).HasForeignKey(a => a.LicenseId);
        });

        // ---- Credit metering ----------------------------------------------------------------
        // PK (tenant, product, name) mirrors TierTemplate — tenant filter composes with product scope.
        b.Entity<ProductTier>(e =>
        {
            // Under this key, the tier name "pro" can exist once per product for each tenant.
            e.HasKey(t => new { t.TenantId, t.Product, t.Name });
            e.Property(t => t.TenantId).HasMaxLength(64);
            e.Property(t => t.Product).HasMaxLength(64);
            e.Property(t => t.Name).HasMaxLength(64);
            e.Property(t => t.CreditUnit).HasMaxLength(32);
            e.Property(t => t.CreditCadence).HasMaxLength(16);
            e.Property(t => t.CreditOveragePolicy).HasMaxLength(16);
            e.HasQueryFilter(t => TenantFilter == null || t.TenantId == TenantFilter);
        });
        b.Entity<CreditPool>(e =>
        {
            // Pools have their own Id. The (TenantId, LicenseId) index below is not unique, so one
            // license can own several pools.
            e.HasKey(p => p.Id);
            e.Property(p => p.TenantId).HasMaxLength(64);
            e.Property(p => p.LicenseId).HasMaxLength(64);
            e.Property(p => p.Product).HasMaxLength(64);
            e.Property(p => p.Name).HasMaxLength(64);
            e.Property(p => p.Unit).HasMaxLength(32);
            e.Property(p => p.OveragePolicy).HasMaxLength(16);
            e.Property(p => p.BurnOrder).HasMaxLength(256);
            e.Property(p => p.ResetCadence).HasMaxLength(32);
            e.HasIndex(p => new { p.TenantId, p.LicenseId });
            e.HasQueryFilter(p => TenantFilter == null || p.TenantId == TenantFilter);
        });
        b.Entity<CreditLedgerEntry>(e =>
        {
            // Entries reference a pool through PoolId. Only the indexes below tie them to it,
            // because no relationship is configured here.
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.Reason).HasMaxLength(32);
            e.Property(x => x.Source).HasMaxLength(64);
            e.Property(x => x.IdempotencyKey).HasMaxLength(128);
            // This index serves per-pool history in time order. The partial unique index that
            // follows limits tenant T to one entry with key "k1", so a second insert with that key
            // fails. Entries with a null key are exempt, so any number of them can coexist. The
            // column name is double-quoted in the filter because the column keeps its mixed-case
            // name in Postgres.
            e.HasIndex(x => new { x.PoolId, x.At });
            // Partial unique index: an idempotency key is unique per tenant whenever one is set.
            e.HasIndex(x => new { x.TenantId, x.IdempotencyKey }).IsUnique()
                .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });
        // Under this composite key, each product of a tenant can hold at most one cost row per
        // action name.
        b.Entity<ActionCost>(e =>
        {
            e.HasKey(c => new { c.TenantId, c.Product, c.Action });
            e.Property(c => c.TenantId).HasMaxLength(64);
            e.Property(c => c.Product).HasMaxLength(64);
            e.Property(c => c.Action).HasMaxLength(120);
            e.Property(c => c.PoolName).HasMaxLength(64);
            e.HasQueryFilter(c => TenantFilter == null || c.TenantId == TenantFilter);
        });
        // Ledger entries are also looked up by lot and by operation.
        b.Entity<CreditLedgerEntry>().HasIndex(x => x.LotId);
        // A second call to b.Entity<CreditLedgerEntry>() extends the configuration made above
        // rather than replacing it. These indexes are added to the ones declared there.
        b.Entity<CreditLedgerEntry>().HasIndex(x => x.OpId);
        // Credit events keep their own delivery state: DeliveredUtc, NextAttemptUtc and LastError.
        b.Entity<CreditEvent>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.LicenseId).HasMaxLength(64);
            e.Property(x => x.Type).HasMaxLength(16);
            e.Property(x => x.LastError).HasMaxLength(512);
            e.HasIndex(x => new { x.TenantId, x.At });
            e.HasIndex(x => x.PoolId);
            // Delivery state comes first, then next-attempt time. The index serves queries that
            // select events by whether and when they should be sent.
            e.HasIndex(x => new { x.DeliveredUtc, x.NextAttemptUtc });
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });
        b.Entity<CreditBlock>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.MachineId).HasMaxLength(200);
            // Blocks are looked up per tenant and pool.
            e.HasIndex(x => new { x.TenantId, x.PoolId });
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });

        // ---- Alerts (SMTP config + rules + delivery audit; tenant-scoped) -------------------
        b.Entity<AlertSmtpConfig>(e =>
        {
            // Keying by TenantId means a second config row for the same tenant fails to insert.
            // Changing a tenant's settings updates its one existing row instead.
            e.HasKey(x => x.TenantId);                          // one config row per tenant
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.Host).HasMaxLength(256);
            e.Property(x => x.User).HasMaxLength(256);
            e.Property(x => x.PasswordEnc).HasMaxLength(6000);   // sealed
            e.Property(x => x.FromAddress).HasMaxLength(256);
            e.Property(x => x.FromName).HasMaxLength(128);
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });
        b.Entity<AlertRule>(e =>
        {
            // Rules have their own Id. The unique (TenantId, Event) index below still allows only
            // one rule per event per tenant.
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.Event).HasMaxLength(64);
            e.Property(x => x.Recipients).HasMaxLength(4000);   // comma-separated addresses
            e.HasIndex(x => new { x.TenantId, x.Event }).IsUnique();  // at most one rule per event per tenant
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });
        b.Entity<AlertLog>(e =>
        {
            // Log rows are not unique on any column besides Id, so the same DedupeKey can be
            // recorded more than once.
            e.HasKey(x => x.Id);
            e.Property(x => x.TenantId).HasMaxLength(64);
            e.Property(x => x.Event).HasMaxLength(64);
            e.Property(x => x.DedupeKey).HasMaxLength(256);
            e.HasIndex(x => new { x.TenantId, x.Event, x.DedupeKey });  // dedupe + recent-delivery lookup
            e.HasQueryFilter(x => TenantFilter == null || x.TenantId == TenantFilter);
        });
    }
}
