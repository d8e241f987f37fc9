/*
 * Registers three read-only HTTP endpoints: a coverage check that decides whether a license covers
 * a version at a given date, an audit list of notification log rows, and the holder's own license
 * view. Each handler first calls RequireCapabilityAsync and returns its failure result unchanged
 * when one is set, before reading any data. The coverage route resolves an entitlement date, reads
 * the license's coverage view, turns it into a coverage set and evaluates it. Coverage errors are
 * turned into a response by CoverageProblem.
 */
using Microsoft.AspNetCore.Mvc;
using Valvoria.IssuingService.Services;
using Valvoria.Coverage;
using Valvoria.IssuingService.Coverage;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Contracts;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Support;

namespace Valvoria.IssuingService;

public partial class Program
{
    private static void MapReadEndpoints(WebApplication app)
    {
        app.MapGet("/licenses/{id}/coverage",
            async Task<IResult> (
                string id,
                HttpContext ctx,
                [FromQuery] string version,
                [FromQuery] string? channel,
                [FromQuery] string on,
                TeamService team,
                ValvoriaDbContext db) =>
            {
                // The returned principal supplies the TenantId that scopes the coverage reads
                // below.
                var (fail, p) = await RequireCapabilityAsync(ctx, Services.Capability.Read, team, db);
                if (fail is not null) return fail!;

                // The version is parsed before the license lookup, so a malformed version gets 400
                // even when the id is unknown.
                if (!SemVer.TryParse(version, out var ver))
                    return Results.BadRequest(new { code = "version must be a semantic version (e.g. 2.1.0)" });

                var lic = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
                if (lic is null) return Results.NotFound(new { code = UiMessages.Format("err.licenseNotFound", id) });

                var svc = new CoverageService(db);
                try
                {
                    // The service gets the raw version string, the "on" value and the current UTC
                    // time; the parsed ver is used only by the evaluator.
                    var entitlementDate = await svc.ResolveEntitlementDateAsync(
                        p.TenantId, lic.Product, version, on, DateTime.UtcNow, default);
                    var view = await svc.ReadAsync(p.TenantId, id, default);
                    // The configured entries, the mode and the ledger are combined into the set
                    // the evaluator checks against.
                    var configured = CoverageLedger.ToCoverageSet(
                        view.Configured, view.Mode, view.Ledger);
                    var decision = CoverageEvaluator.Evaluate(configured, ver, entitlementDate, channel);
                    // Status and reason are sent as enum names, and NewestCovered is null when the
                    // decision has none.
                    return Results.Ok(new CoverageCheckView(
                        decision.Status.ToString(),
                        decision.Reason.ToString(),
                        decision.NewestCovered?.ToString()));
                }
                catch (CoverageException ex)
                {
                    // Only CoverageException is mapped here; any other exception propagates out of
                    // the handler.
                    return CoverageProblem(ex);
                }
            })
        .Produces<CoverageCheckView>().WithTags("Coverage").WithName("IssuingCoverage").RequireRateLimiting("issuing");

        var auditApi = app.MapGroup("/api/v1")
            .RequireRateLimiting("issuing");
        auditApi.MapGet("/audit",
            async Task<IResult> (
                [FromQuery] string? license,
                [FromQuery] int? limit,
                HttpContext ctx,
                TeamService team,
                ValvoriaDbContext db) =>
            {
                var (fail, _) = await RequireCapabilityAsync(ctx, Services.Capability.Read, team, db);
                if (fail is not null) return fail!;

                var q = db.NotificationLogs.AsQueryable();
                if (!string.IsNullOrEmpty(license)) q = q.Where(x => x.LicenseId == license);

                // For example, a limit of 5000 gives 1000, a limit of 50 gives 50, and a missing,
                // zero or negative limit gives 100.
                var cap = limit is > 0 ? Math.Min(limit.Value, 1000) : 100;
                // Rows are newest first by At, and At is written in the round-trip "O" format.
                var rows = await q.OrderByDescending(x => x.At).Take(cap)
                    .Select(x => new { id = x.Id.ToString(), licenseId = x.LicenseId, kind = x.Kind, at = x.At.ToString("O") })
                    .ToListAsync();
                return Results.Ok(new { items = rows });
            })
        .Produces<PageResult<object>>().WithTags("Audit")
        .WithName("IssuingAuditLog");

        // GET /api/v1/self/license — the holder's own license (Tenant record).
        app.MapGet("/api/v1/self/license",
            async Task<IResult> (HttpContext ctx, TeamService team, ValvoriaDbContext db,
                SelfLicenseHolder self) =>
            {
                var (fail, _) = await RequireCapabilityAsync(ctx, Services.Capability.ManageAccess, team, db);
                if (fail is not null) return fail!;

                // The first tenant row is used, or the injected holder's tenant when the table has
                // none.
                var t = await db.Tenants.FirstOrDefaultAsync() ?? self.Tenant;
                // The plan is looked up in the database first and then in the static Catalog;
                // First throws if neither has the id.
                var plan =
                    await db.Plans.SingleOrDefaultAsync(p => p.Id == t!.PlanId)
                    ?? Catalog.Plans.First(p => p.Id == t!.PlanId);
                // The count includes every active license in the database.
                var count = await db.Licenses.Where(x => x.Status == LicenseStatus.Active).CountAsync();

                // MaxProducts and MaxProtections are mapped through the tier ladder to product
                // names, and the null-forgiving operators expect both lookups to succeed.
                return Results.Ok(new SelfLicenseView(
                    t!.Id, t.Name, t.Email,
                    LicenseToken.Mint(t, plan),
                    count,
                    plan.Id,
                    plan.MaxActiveLicenses,
                    plan.MaxSeats,
                    LicenseTierLadder.ProductByName(LicenseTierLadder.FromPositional(plan.MaxProducts)!.Value)!,
                    LicenseTierLadder.ProductByName(LicenseTierLadder.FromPositional(plan.MaxProtections)!.Value)!,
                    plan!.MaxActivationsPerLicense,
                    plan.MaxSeats,
                    plan.FeatureEntitlement.ToString()
                  ));
            }).Produces<SelfLicenseView>().WithTags("Self");
    }
}
