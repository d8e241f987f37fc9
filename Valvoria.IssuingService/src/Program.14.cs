/*
 * Two endpoints. The first lists tenants oldest first for admins, optionally filtered by exact
 * slug. The second, for callers with manage capability, scans the caller's tenant for expired,
 * unrevoked licences of one product whose tier uses the subscription-with-fallback coverage
 * preset. For each one it appends a renew grant that ends on the expiry date, unless an earlier
 * run already left a grant with the same request reference. It returns the counts and audits only
 * real, non-empty runs.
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
    // Admin-gated tenant list; an optional slug narrows it to a single tenant.
    static async Task<Microsoft.AspNetCore.Http.IResult> ListTenants(HttpContext ctx, string? slug, ValvoriaDbContext db)
    {
        // A non-null result means the caller is refused and is returned as is.
        var denial = RequireAdmin(ctx);
        if (denial is not null) return denial;
        var query = db.Tenants.AsQueryable();
        // A null or empty slug lists every tenant.
        if (!string.IsNullOrEmpty(slug)) query = query.Where(t => t.Slug == slug);
        var tenants = await query.OrderBy(t => t.CreatedAt)
            .Select(t => new { t.Id, t.Name, t.Slug, t.Plan, t.Enabled, t.SigningPublicKey, CreatedAt = t.CreatedAt.ToString("O") })
            .ToListAsync();
        return Results.Ok(tenants);
    }

    // Expired licences on subscription-with-fallback tiers get a coverage grant running up to their expiry date.
    static async Task<Microsoft.AspNetCore.Http.IResult> ReconcileFallbackCoverage(string slug, HttpContext ctx, TeamService team, ValvoriaDbContext db, int? minMonths, bool? dryRun, AuditService audit)
    {
        // The returned identity supplies the tenant id that scopes every query below.
        var (denial, who) = await RequireCapability(ctx, Capability.Manage, team, db);
        if (denial is not null) return denial;
        slug = slug.Trim().ToLowerInvariant();
        // A missing value defaults to 12, and the result is clamped to 0–240, so 300 becomes 240.
        var months = Math.Clamp(minMonths ?? 12, 0, 240);
        var isDryRun = dryRun ?? false;   // unattended runs default to actually appending, not just reporting.
        var now = DateTime.UtcNow;
        var fallbackTiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in await db.ProductTiers.IgnoreQueryFilters().Where(t => t.TenantId == who.TenantId && t.Product == slug && t.CoveragePolicyJson != null).Select(t => new { t.Name, t.CoveragePolicyJson }).ToListAsync())
        {
            // Policies that fail to parse or name another preset are skipped, so one malformed
            // tier cannot abort the run.
            try { var p = JsonSerializer.Deserialize<CoveragePolicyInput>(t.CoveragePolicyJson!); if (p != null && Enum.TryParse<CoveragePreset>(p.Preset, true, out var preset) && preset == CoveragePreset.SubscriptionWithFallback) fallbackTiers.Add(t.Name); } catch { }
        }
        int examined = 0, reconciled = 0, tooRecent = 0, alreadyOverlapped = 0;
        // With no fallback tiers, no licences are loaded and every counter stays zero.
        if (fallbackTiers.Count > 0)
        {
            var cov = new CoverageService(db);
            var candidates = await db.Licenses.IgnoreQueryFilters()
                .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc < now)
                .Select(l => new { l.Id, l.Tier, l.ExpiryUtc, l.CreatedAt })
                .ToListAsync();
            foreach (var c in candidates)
            {
                if (!fallbackTiers.Contains(c.Tier)) continue;
                examined++;
                // 30.44 approximates days per month. With months=12 the threshold is 365.28 days,
                // so a licence that lasted 364 days counts as too recent.
                if (((DateTime)c.ExpiryUtc!).Subtract(c.CreatedAt).TotalDays < months * 30.44) { tooRecent++; continue; }
                // The reference combines licence id and expiry date (yyyyMMdd), so reruns find the
                // earlier grant and skip it.
                var sref = $"fallback:{c.Id}:{((DateTime)c.ExpiryUtc).ToString("yyyyMMdd")}";
                var v = await cov.ReadAsync(who.TenantId, c.Id);
                if (v.Ledger.Any(g => g.RequestRef == sref)) { alreadyOverlapped++; continue; }
                if (!isDryRun)
                {
                    // The interval has an open start and ends on the expiry calendar day.
                    await cov.AppendGrantAsync(who.TenantId, c.Id, new CoverageService.GrantInput(null, null, new[] { new DateInterval(null, new CalendarDate(((DateTime)c.ExpiryUtc).Year, ((DateTime)c.ExpiryUtc).Month, ((DateTime)c.ExpiryUtc).Day)) }, null, GrantReason.Renew, sref));
                }
                // In a dry run this counts what would have been appended.
                reconciled++;
            }
        }
        if (!isDryRun && reconciled > 0) await audit.RecordAsync(who, "coverage.reconcile-fallback", slug, $"{reconciled} licences (minMonths={months})", true);
        return Results.Ok(new CoverageFallbackReconcileView(examined, reconciled, tooRecent, alreadyOverlapped, !isDryRun));
    }
}
