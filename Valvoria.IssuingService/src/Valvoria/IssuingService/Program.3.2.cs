/*
 * Admin handlers for product tiers and releases that share one sequence of steps. Each handler
 * first calls RequireTeam and returns its denial if there is one: writes need Manage and listing
 * needs Read. It then trims and lowercases the slug and reads rows with query filters ignored, so
 * every lookup is scoped by matching the caller's TenantId explicitly. The write handlers confirm
 * the product exists, upsert a row by its natural key, save, and then record an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;

namespace Valvoria.IssuingService;

public partial class Program
{
    private sealed partial class AdminHandlers
    {
        internal async Task<IResult> UpsertProductTier(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, UpsertProductTierRequest req)
        {
            // `who` is used only after the denial check, and its TenantId is the sole tenant
            // boundary for the unfiltered queries below.
            var (deny, who) = await RequireTeam(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { message = UiMessages.Get("err.nameRequired") });
            // The lookups compare slugs with exact equality, so a request for " Pro-App " matches
            // a stored "pro-app".
            slug = slug.Trim().ToLowerInvariant();
            var prodExists = await db.Products.IgnoreQueryFilters().AnyAsync(p => p.TenantId == who.TenantId && p.Slug == slug);
            if (!prodExists) return Results.NotFound(new { message = UiMessages.Get("err.productNotFound") });

            var name = req.Name.Trim();
            // A null or empty entitlements map is stored as null rather than as serialized "{}".
            var json = req.Entitlements is { Count: > 0 }
                ? System.Text.Json.JsonSerializer.Serialize(req.Entitlements)
                : null;
            // v2.3.2: usage credits. A non-positive / absent allowance clears the whole credit block (back to an
            // unlimited, no-credit-surface tier — exactly the pre-2.3.3 behaviour, so it stays the default).
            var allowance = req.CreditAllowance is null or <= 0 ? (long?)null : req.CreditAllowance;
            // Only negative values get here; zero already became a null allowance above and clears
            // the credit block.
            if (req.CreditAllowance is < 0) return Results.BadRequest(new { message = "creditAllowance must be zero or greater." });
            // The defaults apply only when an allowance exists: with an allowance of 500 and blank
            // fields, cadence becomes "monthly", overage "hard_stop" and unit "credits"; with no
            // allowance all four are null.
            var cadence = allowance is null ? null : (string.IsNullOrWhiteSpace(req.CreditCadence) ? "monthly" : req.CreditCadence.Trim().ToLowerInvariant());
            // Values are compared after lowercasing, so "Monthly" passes while "weekly" gets a
            // 400.
            if (cadence is not null and not ("once" or "monthly" or "annual")) return Results.BadRequest(new { message = "creditCadence must be once, monthly, or annual." });
            var overage = allowance is null ? null : (string.IsNullOrWhiteSpace(req.CreditOveragePolicy) ? "hard_stop" : req.CreditOveragePolicy.Trim().ToLowerInvariant());
            if (overage is not null and not ("hard_stop" or "soft" or "auto_topup")) return Results.BadRequest(new { message = "creditOveragePolicy must be hard_stop, soft, or auto_topup." });
            var unit = allowance is null ? null : (string.IsNullOrWhiteSpace(req.CreditUnit) ? "credits" : req.CreditUnit.Trim());

            // A tier is identified by tenant, product slug and trimmed name, so a new name creates
            // a new tier instead of renaming an existing one.
            var existing = await db.ProductTiers.IgnoreQueryFilters()
                .FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Product == slug && t.Name == name);
            if (existing is null)
            {
                // A new tier gets 1 seat when Seats is absent or non-positive.
                existing = new ProductTier { TenantId = who.TenantId, Product = slug, Name = name, Seats = req.Seats is null or <= 0 ? 1 : req.Seats.Value, EntitlementsJson = json };
                db.ProductTiers.Add(existing);
            }
            else
            {
                // On update, an absent or non-positive Seats keeps the stored count, but
                // entitlements are always replaced, so omitting them clears them.
                existing.Seats = req.Seats is null or <= 0 ? existing.Seats : req.Seats.Value;
                existing.EntitlementsJson = json;
            }
            // Apply the credit settings on both the create and update paths (omitted = cleared).
            existing.CreditAllowance = allowance;
            existing.CreditUnit = unit;
            existing.CreditCadence = cadence;
            existing.CreditOveragePolicy = overage;
            // v3.2: coverage policy. An absent policy leaves the stored one unchanged; a blank Preset clears it.
            var policyInput = req.CoveragePolicy;
            if (policyInput is not null)
            {
                // The whole policy object is serialized, not only its Preset.
                existing.CoveragePolicyJson = string.IsNullOrWhiteSpace(policyInput.Preset)
                    ? null
                    : System.Text.Json.JsonSerializer.Serialize(policyInput);
            }
            // The audit entry is written only after the save succeeds, so a failed save leaves no
            // audit record.
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "tier.upsert", $"{slug}/{name}", null, true);
            // The response echoes the request's entitlements (or an empty map) rather than
            // re-reading the stored JSON, while seats come from the entity, so a kept seat count
            // is reported.
            return Results.Ok(new { productId = slug, tier = name, seats = existing.Seats, entitlements = req.Entitlements ?? new Dictionary<string, string>(),
                creditAllowance = allowance, creditUnit = unit, creditCadence = cadence, creditOveragePolicy = overage });
        }

        internal async Task<IResult> RegisterRelease(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, ReleaseRegisterRequest req)
        {
            var (deny, who) = await RequireTeam(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            if (string.IsNullOrWhiteSpace(req.Version)) return Results.BadRequest(new { message = "version is required" });
            slug = slug.Trim().ToLowerInvariant();
            var prodExists = await db.Products.IgnoreQueryFilters().AnyAsync(p => p.TenantId == who.TenantId && p.Slug == slug);
            if (!prodExists) return Results.NotFound(new { message = UiMessages.Get("err.productNotFound") });

            var version = req.Version.Trim();
            // A missing or unparseable release date means now, and a missing entitlement date
            // falls back to the release date, so supplying only the release date gives both fields
            // that same date.
            var rel = ParseUtcDate(req.ReleaseDate) ?? DateTime.UtcNow;
            var ent = ParseUtcDate(req.EntitlementDate) ?? rel;
            var channel = string.IsNullOrWhiteSpace(req.Channel) ? "stable" : req.Channel.Trim().ToLowerInvariant();

            // Unlike tiers, an existing release always has its dates and channel overwritten,
            // including with defaults when the request omits them.
            var existing = await db.Releases.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TenantId == who.TenantId && x.Product == slug && x.Version == version);
            if (existing is null)
            {
                existing = new Release { TenantId = who.TenantId, Product = slug, Version = version };
                db.Releases.Add(existing);
            }
            existing.ReleaseDate = rel;
            existing.EntitlementDate = ent;
            existing.Channel = channel;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "release.register", $"{slug}/{version}", null, true);
            // Dates are reported as yyyy-MM-dd, so any time of day is dropped from the view.
            return Results.Ok(new ReleaseView(slug, version, rel.ToString("yyyy-MM-dd"), ent.ToString("yyyy-MM-dd"), channel));
        }

        internal async Task<IResult> ListReleases(HttpContext ctx, TeamService team, ValvoriaDbContext db, string slug)
        {
            var (deny, who) = await RequireTeam(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            slug = slug.Trim().ToLowerInvariant();
            // The ordering is by the Version text as the database compares strings, not by
            // semantic version.
            var releases = await db.Releases.IgnoreQueryFilters().Where(x => x.TenantId == who.TenantId && x.Product == slug).OrderBy(x => x.Version).ToListAsync();
            return Results.Ok(releases.Select(x => new ReleaseView(x.Product, x.Version, x.ReleaseDate.ToString("yyyy-MM-dd"), x.EntitlementDate.ToString("yyyy-MM-dd"), x.Channel)));
        }
    }
}
