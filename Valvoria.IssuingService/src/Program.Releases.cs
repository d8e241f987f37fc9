/*
 * Handles requests that manage a product's tiers and releases and that report on or export
 * coverage for its licenses, always within the caller's tenant. Each handler first calls
 * RequireCapabilityAsync and returns its error result unchanged if there is one. The two write
 * handlers need Manage, and the read handlers need Read. Queries skip the global query filters and
 * instead filter on the caller's TenantId themselves. The slug is trimmed and lower-cased before
 * use, so differently cased input reaches the same product. Tier and release writes are upserts,
 * each followed by SaveChangesAsync and an audit record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
        /// <summary>
        /// Creates or updates the tier keyed by tenant, lower-cased product slug and trimmed name,
        /// so a request with the same name always updates the existing row instead of adding
        /// another.
        /// </summary>
        internal static async Task<IResult> UpsertProductTierAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, UpsertProductTierRequest req)
        {
            var (err, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (err != null) return err;

            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") });
            slug = slug.Trim().ToLowerInvariant();

            // Out-of-team and non-existent products are both 404s.
            var owned = await db.Products.IgnoreQueryFilters().AnyAsync(p => p.TenantId == who!.TenantId && p.Slug == slug);
            if (!owned) return Results.NotFound(new { error = UiMessages.Get("err.productNotFound") });

            var name = req.Name.Trim();
            // Both a null map and an empty map are stored as null, and an update always writes
            // this value, so leaving out entitlements on an update clears the stored ones.
            var entJson = (req.Entitlements != null && req.Entitlements.Count > 0)
                ? System.Text.Json.JsonSerializer.Serialize(req.Entitlements)
                : null;
            // A zero or missing allowance becomes null. A negative value also leaves this null,
            // but it is rejected by the next check.
            var allowance = req.CreditAllowance is > 0 ? req.CreditAllowance : null;
            if (req.CreditAllowance is < 0) return Results.BadRequest(new { error = "creditAllowance must be zero or greater." });
            // Cadence, overage policy and unit are derived only when an allowance is positive, and
            // otherwise they are null. With an allowance of 0, a cadence such as "weekly" is
            // therefore ignored rather than rejected.
            var cadence = allowance == null ? null : string.IsNullOrWhiteSpace(req.CreditCadence) ? "monthly" : req.CreditCadence!.Trim().ToLowerInvariant();
            if (cadence is not null and not ("once" or "monthly" or "annual")) return Results.BadRequest(new { error = "creditCadence must be once, monthly, or annual." });
            var overage = allowance == null ? null : string.IsNullOrWhiteSpace(req.CreditOveragePolicy) ? "hard_stop" : req.CreditOveragePolicy!.Trim().ToLowerInvariant();
            if (overage is not null and not ("hard_stop" or "soft" or "auto_topup")) return Results.BadRequest(new { error = "creditOveragePolicy must be hard_stop, soft, or auto_topup." });
            var unit = allowance == null ? null : string.IsNullOrWhiteSpace(req.CreditUnit) ? "credits" : req.CreditUnit!.Trim();
            var t = await db.ProductTiers.IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.TenantId == who!.TenantId && x.Product == slug && x.Name == name);
            if (t == null)
            {
                t = new ProductTier
                {
                    TenantId = who!.TenantId, Product = slug, Name = name,
                    Seats = req.Seats.GetValueOrDefault() > 0 ? req.Seats!.Value : 1,
                    EntitlementsJson = entJson,
                };
                db.ProductTiers.Add(t);
            }
            else { t.Seats = req.Seats.GetValueOrDefault() > 0 ? req.Seats!.Value : t.Seats; t.EntitlementsJson = entJson; }
            // All four credit fields are overwritten on both create and update, so an update sent
            // without an allowance clears them.
            t.CreditAllowance = allowance;
            t.CreditUnit = unit;
            t.CreditCadence = cadence;
            t.CreditOveragePolicy = overage;
            // Coverage policy is changed only when the request supplies one. A supplied policy
            // with a blank Preset clears the stored JSON.
            if (req.CoveragePolicy is { } coveragePolicy) t.CoveragePolicyJson = string.IsNullOrWhiteSpace(coveragePolicy.Preset) ? null : JsonSerializer.Serialize(coveragePolicy);
            await db.SaveChangesAsync();
            await audit.RecordAsync(who!, "tier.upsert", $"{slug}/{name}", null, true);
            // The response echoes the request's entitlements, or an empty map, rather than reading
            // back EntitlementsJson.
            return Results.Ok(new { slug, name, seats = t.Seats, entitlements = req.Entitlements ?? new Dictionary<string, string>(), creditAllowance = allowance, creditUnit = unit, creditCadence = cadence, creditOveragePolicy = overage });
        }

        /// <summary>
        /// Registers a release, or updates an existing one, keyed by tenant, product and trimmed
        /// version.
        /// </summary>
        internal static async Task<IResult> RegisterReleaseAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, ReleaseRegisterRequest req)
        {
            var (err, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (err != null) return err;

            if (string.IsNullOrWhiteSpace(req.Version)) return Results.BadRequest(new { error = "version is required" });
            slug = slug.Trim().ToLowerInvariant();
            var owned = await db.Products.IgnoreQueryFilters().AnyAsync(p => p.TenantId == who!.TenantId && p.Slug == slug);
            if (!owned) return Results.NotFound(new { error = UiMessages.Get("err.productNotFound") });

            var version = req.Version.Trim();
            // A missing or unparsable release date falls back to the current UTC time.
            var rel = ParseUtcOpt(req.ReleaseDate) ?? DateTime.UtcNow;
            var ent = ParseUtcOpt(req.EntitlementDate) ?? rel; // default = release date
            // A blank channel becomes "stable", and any other channel is lower-cased without being
            // checked against a list.
            var channel = string.IsNullOrWhiteSpace(req.Channel) ? "stable" : req.Channel!.Trim().ToLowerInvariant();

            var r = await db.Releases.IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.TenantId == who!.TenantId && x.Product == slug && x.Version == version);
            if (r == null) { r = new Release { TenantId = who!.TenantId, Product = slug, Version = version }; db.Releases.Add(r); }
            // Re-registering overwrites both dates and the channel, so leaving out a date resets
            // it to its default instead of keeping the earlier value.
            r.ReleaseDate = rel; r.EntitlementDate = ent; r.Channel = channel;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who!, "release.register", $"{slug}/{version}", null, true);
            // Dates are returned at day precision only, and the time of day is dropped.
            return Results.Ok(new ReleaseView(slug, version, rel.ToString("yyyy-MM-dd"), ent.ToString("yyyy-MM-dd"), channel));
        }

        internal static async Task<IResult> ListReleasesAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string slug)
        {
            var (err, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (err != null) return err;
            slug = slug.Trim().ToLowerInvariant();
            // No product ownership check is made here, so an unknown slug yields an empty list
            // rather than a 404.
            var rows = await db.Releases.IgnoreQueryFilters()
                .Where(x => x.TenantId == who!.TenantId && x.Product == slug).OrderBy(x => x.Version).ToListAsync();
            return Results.Ok(rows.Select(x => new ReleaseView(x.Product, x.Version, x.ReleaseDate.ToString("yyyy-MM-dd"), x.EntitlementDate.ToString("yyyy-MM-dd"), x.Channel)));
        }

        // Coverage readiness counts for a product.
        internal static async Task<IResult> GetCoverageReadinessAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string slug)
        {
            var (err, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (err != null) return err;

            slug = slug.Trim().ToLowerInvariant();
            // Revoked licenses are excluded, and the two counts run as separate queries on the
            // same filter, so the unconfigured figure is total minus configured.
            var q = db.Licenses.IgnoreQueryFilters().Where(l => l.TenantId == who!.TenantId && l.Product == slug && !l.Revoked);
            var total = await q.CountAsync();
            var configured = await q.CountAsync(l => l.CoverageConfigured == true);
            return Results.Ok(new CoverageReadinessView(total, configured, total - configured));
        }

        // Coverage export: one signed block per active license.
        internal static async Task<IResult> ExportCoverageAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string slug, SelfLicenseHolder self)
        {
            var (err, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (err != null) return err;

            slug = slug.Trim().ToLowerInvariant();
            // The signing key is resolved per tenant and product, and without one the export fails
            // with 503 before any license is read.
            var signKey = await ResolveSigningKeyAsync(who!.TenantId, slug, db);
            if (string.IsNullOrEmpty(signKey))
                return Results.Json(new { error = "no signing key configured for this product" }, statusCode: 503);

            bool entitled;
            // In operator mode, entitlement comes from whether the tenant's plan key is in
            // coverageEntitledPlans, with a missing plan checked as the empty key. Otherwise it
            // comes from the service's own license feature flag.
            if (operatorMode)
            {
                var plan = await TenantPlanAsync(who!.TenantId, db);
                entitled = coverageEntitledPlans.Contains(plan?.Key ?? "");
            }
            else
            {
                entitled = self.State.HasFeature("coverage");
            }

            // One timestamp is shared by every block in this export.
            var now = DateTime.UtcNow;
            var cov = new Valvoria.IssuingService.Coverage.CoverageService(db);
            var ids = await db.Licenses.IgnoreQueryFilters()
                .Where(l => l.TenantId == who!.TenantId && l.Product == slug && !l.Revoked)
                .Select(l => l.Id).ToListAsync();

            var items = new List<CoverageExportItem>(ids.Count);
            // Blocks are issued one at a time, because a single DbContext does not support
            // concurrent operations. An unentitled tenant still gets a block per license, with the
            // negated flag passed as the final argument.
            foreach (var id in ids)
            {
                var merged = await cov.IssueBlockAsync(who!.TenantId, id, slug, signKey!, now, !entitled);
                items.Add(new CoverageExportItem(id, merged));
            }
            // The count equals the number of non-revoked licenses found for the product.
            return Results.Ok(new CoverageExportView(slug, items.Count, items));
        }
}
