/*
 * Exposes two admin endpoints on the partial Program class. The reconcile handler checks the
 * caller's Manage capability and parses each tier's stored policy JSON to collect fallback tiers.
 * It then walks the product's expired licences in those tiers, checking each licence's coverage
 * ledger before appending a grant, and audits and returns counts. The tenant handler only requires
 * operator access and returns projected tenant rows.
 */
using System.Text.Json;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    // Fallback-coverage reconcile: every expired, unrevoked licence of a subscription-with-fallback
    // tier that ran at least minMonths (default 12, clamped 0-240) gets one open-ended grant up to
    // its expiry date. Idempotent via the source ref; dryRun only counts.
    private static async Task<IResult> ReconcileCoverageFallbackAsync(string slug, HttpContext ctx, TeamService team,
        ValvoriaDbContext db, int? minMonths, bool? dryRun, AuditService audit)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied != null) return denied;
        // The trimmed, lower-cased slug is compared by exact equality in both queries below.
        slug = slug.Trim().ToLowerInvariant();
        // For example, 500 becomes 240, null becomes 12 and -3 becomes 0.
        var months = Math.Clamp(minMonths ?? 12, 0, 240);
        var dry = dryRun ?? false;
        var now = DateTime.UtcNow;
        var fallbackTiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // IgnoreQueryFilters drops global filters, so tenant scoping here and in the licence query
        // rests on the explicit TenantId condition.
        var tiers = await db.ProductTiers.IgnoreQueryFilters()
            .Where(t => t.TenantId == who.TenantId && t.Product == slug && t.CoveragePolicyJson != null)
            .Select(t => new { t.Name, t.CoveragePolicyJson })
            .ToListAsync();
        foreach (var tier in tiers)
        {
            try
            {
                var policy = JsonSerializer.Deserialize<CoveragePolicyInput>(tier.CoveragePolicyJson);
                // The preset is parsed case-insensitively; a null policy, an unknown preset name
                // or a thrown exception leaves the tier out.
                if (policy != null && Enum.TryParse<CoveragePreset>(policy.Preset, true, out var preset)
                    && preset == CoveragePreset.SubscriptionWithFallback)
                    fallbackTiers.Add(tier.Name);
            }
            catch
            {
                // unreadable policy: not a fallback tier
            }
        }

        int examined = 0, granted = 0, tooShort = 0, alreadyGranted = 0;
        // With no fallback tiers the licence query is skipped and all counts stay zero.
        if (fallbackTiers.Count > 0)
        {
            var coverage = new CoverageService(db);
            var licences = await db.Licenses.IgnoreQueryFilters()
                .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked
                    && l.ExpiryUtc != null && l.ExpiryUtc < now)
                .Select(l => new { l.Id, l.Tier, l.ExpiryUtc, l.CreatedAt })
                .ToListAsync();
            foreach (var lic in licences)
            {
                if (!fallbackTiers.Contains(lic.Tier)) continue;
                examined++;
                var expiry = lic.ExpiryUtc!.Value;
                // A month counts as 30.44 days, so with months=12 the licence must span at least
                // 365.28 days from creation to expiry.
                if ((expiry - lic.CreatedAt).TotalDays < months * 30.44)
                {
                    tooShort++;
                    continue;
                }
                // The ref ties the grant to both licence id and expiry date, so a licence whose
                // expiry changes gets a new ref and can be granted again.
                var sourceRef = $"fallback:{lic.Id}:{expiry:yyyyMMdd}";
                var view = await coverage.ReadAsync(who.TenantId, lic.Id);
                if (view.Ledger.Any(g => g.SourceRef == sourceRef))
                {
                    alreadyGranted++;
                    continue;
                }
                // In a dry run nothing is appended, but the licence is still counted, so granted
                // reports what would be added.
                if (!dry)
                    await coverage.AppendGrantAsync(who.TenantId, lic.Id, new CoverageService.GrantInput(null, null,
                        new[] { new DateInterval(null, new CalendarDate(expiry.Year, expiry.Month, expiry.Day)) },
                        null, GrantReason.Fallback, sourceRef));
                granted++;
            }
        }
        // The audit is written only for real runs that appended at least one grant.
        if (!dry && granted > 0)
            await audit.RecordAsync(who, "coverage.reconcile-fallback", slug, $"{granted} licences (minMonths={months})", true);
        return Results.Ok(new CoverageFallbackReconcileView(examined, granted, tooShort, alreadyGranted, !dry));
    }

    // Operator tenant list, optionally narrowed to one slug, oldest first.
    private static async Task<IResult> ListTenantsAsync(string? slug, HttpContext ctx, ValvoriaDbContext db)
    {
        var denied = RequireOperator(ctx);
        if (denied != null) return denied;
        var query = db.Tenants.AsQueryable();
        // A null or empty slug lists every row; unlike reconcile, this slug is neither trimmed nor
        // lower-cased.
        if (!string.IsNullOrEmpty(slug)) query = query.Where(t => t.Slug == slug);
        var rows = await query.OrderBy(t => t.CreatedAt)
            .Select(t => new { t.Id, t.Name, t.Slug, t.Plan, t.Enabled, t.SigningPublicKey,
                CreatedAt = t.CreatedAt.ToString("O") })
            .ToListAsync();
        return Results.Ok(rows);
    }
}
