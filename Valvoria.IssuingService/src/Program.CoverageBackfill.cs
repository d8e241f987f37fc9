using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Valvoria.IssuingService.Coverage;

public partial class Program
{
    // Backfill licence coverage from reviewed support end dates (a data migration, not a product
    // action — it never signs or mints). Each row's supportUntil becomes an append-only grant;
    // without rows, every unrevoked licence without configured coverage gets one. Recorded in the
    // audit log; a re-run adds a fresh grant per licence.
    public static async Task<Microsoft.AspNetCore.Http.IResult> BackfillCoverageAsync(string slug, Valvoria.IssuingService.Services.TeamService team, ValvoriaDbContext db, CoverageBackfillRequest req, Valvoria.IssuingService.Services.AuditService audit, Microsoft.AspNetCore.Http.HttpContext ctx)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied != null) return denied;

        // The slug is trimmed and lowercased before use, so the product comparisons below match
        // only that normalized form.
        slug = slug.Trim().ToLowerInvariant();
        var coverage = new CoverageService(db);
        var count = 0;

        if (req.Rows is { Length: > 0 })
        {
            foreach (var row in req.Rows)
            {
                // Blank licence ids are skipped silently and never counted.
                if (string.IsNullOrWhiteSpace(row.LicenseId)) continue;

                // IgnoreQueryFilters drops the global filters, so tenant and product are matched
                // explicitly here; a row naming another tenant's or product's licence is skipped
                // and not counted.
                var owned = await db.Licenses.IgnoreQueryFilters()
                    .AnyAsync(l => l.TenantId == who.TenantId && l.Id == row.LicenseId && l.Product == slug);
                if (!owned) continue;

                await coverage.AppendGrantAsync(who.TenantId, row.LicenseId, SupportGrantInput(ParseUtcOpt(row.SupportUntil)));
                count++;
            }
        }
        else
        {
            // Any DefaultRule other than "supportEnd" (case-insensitive), including null, passes
            // null to NormalizeUntil instead of the licence expiry.
            var useSupportEnd = string.Equals(req.DefaultRule, "supportEnd", StringComparison.OrdinalIgnoreCase);
            var licences = await db.Licenses.IgnoreQueryFilters()
                .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked && l.CoverageConfigured != true)
                .Select(l => new { l.Id, l.ExpiryUtc })
                .ToListAsync();

            foreach (var licence in licences)
            {
                await coverage.AppendGrantAsync(who.TenantId, licence.Id, SupportGrantInput(useSupportEnd ? licence.ExpiryUtc : null));
                count++;
            }
        }

        // The audit entry records only how many grants were appended, not which licences received
        // them.
        await audit.RecordAsync(who, "coverage.backfill", slug, $"{count} licences", true);
        return Results.Ok(new CoverageBackfillView(count));
    }
}
