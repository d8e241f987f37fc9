/*
 * Previews, and unless it is a dry run applies, one coverage grant across every non-revoked
 * licence a tenant holds for a product. The handler authorizes the caller and resolves an
 * entitlement date. For each licence it then evaluates coverage at the reference version with and
 * without the extra grant, counting licences covered before, covered after, and newly covered.
 * Only when dryRun is false does it append the grant to each licence and record an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private sealed partial class Endpoints
    {
        public async Task<IResult> handler(string slug, string? version, string? on,
            CoverageGrantRequest req, HttpContext ctx, TeamService team, ValvoriaDbContext db,
            AuditService audit, bool dryRun, string? channel)
        {
            var (denied, who) = await AuthorizeAsync(ctx, Capability.Manage, team, db);
            if (denied is not null) return denied;
            // The parsed version is the point at which every before and after evaluation is
            // checked.
            if (!SemVer.TryParse(version, out var referenceVersion))
                return Results.BadRequest(new { result = "a reference version is required to preview the effect "
                    + "(e.g. version=2.5.0)" });
            slug = slug.Trim().ToLowerInvariant();

            var now = DateTime.UtcNow;
            var cov = new CoverageService(db);
            var date = await cov.ResolveEntitlementDateAsync(who.TenantId, slug, version, on, now);

            var grant = CoverageApi.GrantFromRequest(req);
            // IgnoreQueryFilters drops global filters, so tenant and revocation conditions are
            // stated here explicitly.
            var licenceIds = await db.Licenses.IgnoreQueryFilters()
                .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked)
                .Select(l => l.Id).ToListAsync();
            int streamCount = 0, okAfter = 0, newlyOk = 0;
            foreach (var lid in licenceIds)
            {
                var view = await cov.ReadAsync(who.TenantId, lid);
                var before = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
                var trivialBefore = IsCovered(CoverageEvaluator.Evaluate(before, referenceVersion, date, channel).Status);
                // The after set is always in Ledger mode, whatever the before mode was, and holds
                // a copy of the existing grants plus the requested one.
                var after = new CoverageSet(CoverageMode.Ledger,
                    new List<Grant>(before.Grants) { grant }, false);
                var trivialAfter = IsCovered(CoverageEvaluator.Evaluate(after, referenceVersion, date, channel).Status);
                if (trivialBefore) streamCount++;
                if (trivialAfter) okAfter++;
                // A licence uncovered before and covered after adds to okAfter and newlyOk but not
                // to streamCount.
                if (!trivialBefore && trivialAfter) newlyOk++;
            }

            if (!dryRun)
            {
                var gi = new CoverageService.GrantInput(req.MinVersion, req.MaxExclVersion,
                    CoverageApi.ParseDates(req.Dates), req.Channel,
                    CoverageApi.ParseReason(req.Reason), req.SourceRef);
                foreach (var lid in licenceIds)
                    await cov.AppendGrantAsync(who.TenantId, lid, gi);
                await audit.RecordAsync(who, "coverage.migrate", slug,
                    $"{licenceIds.Count} licences", true);
            }

            // The final flag reports whether grants were actually written.
            return Results.Ok(new CoverageMigrateView(licenceIds.Count, streamCount, okAfter, newlyOk,
                !dryRun));
        }
    }
}
