using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;

namespace Valvoria.IssuingService;

// ---- Coverage admin API (v3.2, DESIGN.md §5.11) ----
public partial class Program
{
    private sealed partial class AdminHandlers
    {
        // ---- Coverage readiness (v3.2.2, DESIGN.md §5.11) ----

        /// <summary>
        /// Coverage readiness for the Licenses dashboard chip: how many active licenses carry a
        /// coverage policy (configured) vs legacy pre-v3.2 ones (none). Read permission.
        /// </summary>
        internal async Task<IResult> GetCoverageReadiness(HttpContext ctx, TeamService team, ValvoriaDbContext db, string slug)
        {
            var (deny, who) = await RequireTeam(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            slug = slug.Trim().ToLowerInvariant();
            // Revoked licenses are excluded, so both counts cover only active licenses of this
            // tenant's product.
            var q = db.Licenses.IgnoreQueryFilters().Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked);
            var total = await q.CountAsync();
            // The explicit == true comparison counts only licenses where CoverageConfigured is
            // true; every other active license falls into the legacy remainder (total -
            // configured).
            var configured = await q.CountAsync(l => l.CoverageConfigured == true);
            return Results.Ok(new CoverageReadinessView(total, configured, total - configured));
        }
    }
}
