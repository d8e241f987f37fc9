/*
 * Two issuer endpoints for a product's coverage. One counts how a given version's coverage
 * decision falls across the tenant's non-revoked licences. The other measures how one candidate
 * grant would change entitlement, and unless it is a dry run, appends that grant to each licence.
 * Both check a capability, parse the version, normalise the slug and resolve one entitlement date.
 * They then read each licence's coverage view, build a coverage set from its ledger and evaluate
 * it. Only the migrate path writes, and only after all counts are taken, ending with one audit
 * record.
 */
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Valvoria.Coverage;

using Valvoria.IssuingService;

/// <summary>
/// Issuer-side endpoints for coverage entitlements.
/// </summary>
public partial class Program
{
    /// <summary>Counts how a version's coverage falls across the product's active licences.</summary>
    private static async Task<IResult> PreviewReleaseAsync(string slug, HttpContext ctx, TeamService team, ValvoriaDbContext db,
        string version, string? on, string? channel)
    {
        // Read capability is enough because this endpoint only counts; a denial result is returned
        // as it stands.
        var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (deny is not null) return deny;
        if (!SemVer.TryParse(version, out var v))
            return Results.BadRequest(new Err<string>("version must be a semantic version (e.g. 2.1.0)"));
        // Licences are matched by exact equality on Product, so the slug is trimmed and
        // lower-cased first; " Pro " becomes "pro".
        slug = slug.Trim().ToLowerInvariant();

        var now = DateTime.UtcNow;
        var coverage = new CoverageService(db);
        // The date is resolved once and used for every licence in the loop.
        var date = await coverage.ResolveEntitlementDateAsync(who.TenantId, slug, version, on, now);
        // IgnoreQueryFilters drops the context's global filters, so the tenant match and the
        // revoked check are written out here.
        var licenseIds = await db.Licenses.IgnoreQueryFilters()
            .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked)
            .Select(l => l.Id).ToListAsync();

        int covered = 0, notCovered = 0, notConfigured = 0;
        foreach (var licenseId in licenseIds)
        {
            // Each licence costs one read, so the work grows with the number of licences.
            var view = await coverage.ReadAsync(who.TenantId, licenseId);
            var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
            var decision = CoverageEvaluator.Evaluate(set, v, date, channel);
            switch (decision.Status)
            {
                case CoverageStatus.Covered: covered++; break;
                case CoverageStatus.NotConfigured: notConfigured++; break;
                // Any status other than Covered or NotConfigured lands here, so the three counts always
                // add up to the licence total.
                default: notCovered++; break;
            }
        }
        return Results.Ok(new ReleasePreviewView(slug, version, covered, notCovered, notConfigured, licenseIds.Count));
    }

    /// <summary>Previews the effect of a candidate grant on every licence of the product and,
    /// unless <c>dryRun</c>, appends it to each of them.</summary>
    private static async Task<IResult> MigrateCoverageAsync(string slug, CoverageGrantRequest req, HttpContext ctx,
        TeamService team, ValvoriaDbContext db, AuditService audit, string? version, string? on, string? channel, bool dryRun)
    {
        // Manage is required because this call can write grants.
        var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (deny is not null) return deny;

        // The effect is evaluated against a reference version, so it must be supplied.
        if (!SemVer.TryParse(version, out var v))
            return Results.BadRequest(new Err<string>("a reference version is required to preview the effect (e.g. version=2.5.0)"));
        slug = slug.Trim().ToLowerInvariant();

        var now = DateTime.UtcNow;
        var coverage = new CoverageService(db);
        var date = await coverage.ResolveEntitlementDateAsync(who.TenantId, slug, version, on, now);
        var candidate = CoverageApi.GrantFromRequest(req);
        var licenseIds = await db.Licenses.IgnoreQueryFilters()
            .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked)
            .Select(l => l.Id).ToListAsync();

        int entitledBefore = 0, entitledAfter = 0, gained = 0;
        foreach (var licenseId in licenseIds)
        {
            var view = await coverage.ReadAsync(who.TenantId, licenseId);
            var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
            var before = IsEntitled(CoverageEvaluator.Evaluate(set, v, date, channel).Status);
            // The after-set copies the existing grants, adds the candidate and is always built
            // with Enforced mode, whatever the licence's own mode.
            var after = IsEntitled(CoverageEvaluator.Evaluate(
                new CoverageSet(CoverageMode.Enforced, new List<Grant>(set.Grants) { candidate }, false), v, date, channel).Status);
            if (before) entitledBefore++;
            if (after) entitledAfter++;
            // Gained counts only false-to-true changes. Licences can also lose entitlement, so it
            // can differ from the plain difference. For example, before 3 and after 5 with one
            // licence lost gives gained 3.
            if (!before && after) gained++;
        }

        if (!dryRun)
        {
            // The stored grant is built from the raw request fields, not from the candidate used
            // for the preview.
            var input = new CoverageService.GrantInput(req.MinVersion, req.MaxExclVersion, CoverageApi.ParseDates(req.Dates),
                req.Channel, CoverageApi.ParseReason(req.Reason), req.SourceRef);
            // Appends are awaited one licence at a time, and the audit entry is written only after
            // the loop finishes.
            foreach (var licenseId in licenseIds)
                await coverage.AppendGrantAsync(who.TenantId, licenseId, input);
            await audit.RecordAsync(who, "coverage.migrate", slug, $"{licenseIds.Count} licences", true);
        }

        // The last value reports whether grants were actually appended.
        return Results.Ok(new CoverageMigrateView(licenseIds.Count, entitledBefore, entitledAfter, gained, !dryRun));
    }

    /// <summary>
    /// NotConfigured counts as entitled, so a licence with no coverage setup counts as having
    /// access.
    /// </summary>
    private static bool IsEntitled(CoverageStatus status) => status is CoverageStatus.Covered or CoverageStatus.NotConfigured;

    private sealed record Err<T>(T error);
}
