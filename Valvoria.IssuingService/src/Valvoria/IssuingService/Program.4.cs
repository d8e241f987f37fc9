/*
 * Exports coverage blocks for every non-revoked licence of one product in the caller's tenant. The
 * caller needs Read capability, and without a signing key for the product the request ends with
 * 503. Entitlement comes from the tenant's plan in operator mode, or from the self-held licence's
 * "coverage" feature otherwise. Blocks are then issued one licence at a time through a single
 * CoverageService on the request's context.
 */
using System.Text.Json;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService;

public partial class Program
{
    // ---------------------------------------------------------------
    // Operator API — coverage export, tiers, activations, resellers, team.
    // ---------------------------------------------------------------
    private sealed partial class AdminRoutes
    {
        internal async Task<IResult> ExportCoverageAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string slug, SelfLicenseHolder self)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (denied != null) return denied;

            slug = slug.Trim().ToLowerInvariant();
            var signKey = await ResolveSigningKeyAsync(who.TenantId, slug, db);
            if (string.IsNullOrEmpty(signKey))
                return Results.Json(new { error = "no signing key configured for this product" }, statusCode: 503);

            bool entitled;
            if (operatorMode)
            {
                var plan = await Program.GetTenantPlanAsync(who.TenantId, db);
                // A tenant with no plan is looked up as the empty key.
                entitled = coverageEntitledPlans.Contains(plan?.Key ?? "");
            }
            else
            {
                entitled = self.State.HasFeature("coverage");
            }

            var now = DateTime.UtcNow;
            var cov = new CoverageService(db);
            var licenseIds = await db.Licenses
                .IgnoreQueryFilters()
                .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked)
                .Select(l => l.Id)
                .ToListAsync();

            var items = new List<CoverageExportItem>(licenseIds.Count);
            foreach (var licenseId in licenseIds)
            {
                // Every block in one export shares the same `now` timestamp, and an unentitled
                // tenant still gets one block per licence, with the negated entitlement passed as
                // the final flag.
                var block = await cov.IssueBlockAsync(who.TenantId, licenseId, slug, signKey, now, !entitled);
                items.Add(new CoverageExportItem(licenseId, block));
            }

            return Results.Ok(new CoverageExportView(slug, items.Count, items));
        }
    }
}
