/*
 * Builds the workspace dashboard payload in one request handler: after a capability check it loads
 * the caller's tenant and its plan, runs several count queries over licences and activations, and
 * shapes the results into one anonymous JSON object. Licence status counts, per-product rows, a
 * six-month issuance series and a short list of upcoming expiries all share one `now` snapshot, so
 * every figure is measured against the same instant.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;

public partial class Program
{
    // Dashboard overview for the caller's workspace: tenant details, the
    // caller's role, plan limits, licence/device counters, a per-product
    // breakdown, the last six months of issued licences and the licences
    // that expire within the next 60 days.
    static async Task<IResult> GetOverviewAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
    {
        // When the check returns a non-null result, that result is sent back as the response and
        // none of the queries below run.
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;

        var now = DateTime.UtcNow;
        // Expiry window end: if now falls on the 10th of a month with 31 days, soon falls on the
        // 9th of the month after next.
        var soon = now.AddDays(60);

        var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
        // The plan lookup is skipped when there is no tenant or its plan key is empty, so plan
        // stays null and the plan-derived fields below come out null.
        var plan = string.IsNullOrEmpty(t?.Plan)
            ? null
            : await db.Plans.FirstOrDefaultAsync(p => p.Key == t.Plan);

        var products = await db.Products.CountAsync();
        var licenses = await db.Licenses.CountAsync();
        // Active, revoked and expired split every licence with no overlap, so the three counts add
        // up to licenses; expiringSoon is a subset of active.
        var active = await db.Licenses.CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now));
        var revoked = await db.Licenses.CountAsync(l => l.Revoked);
        var expired = await db.Licenses.CountAsync(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc <= now);
        var expiringSoon = await db.Licenses.CountAsync(l =>
            !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= soon);

        // Six monthly buckets, starting five months before the current one.
        var since = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-5);
        // Creation dates are bucketed in memory, so a month with no licences still appears with
        // count 0; if the current month is June, the buckets run January through June.
        var createdDates = await db.Licenses
            .Where(l => l.CreatedAt >= since)
            .Select(l => l.CreatedAt)
            .ToListAsync();
        var monthly = Enumerable.Range(0, 6).Select(i =>
        {
            var month = since.AddMonths(i);
            return new
            {
                month = month.ToString("yyyy-MM"),
                count = createdDates.Count(d => d.Year == month.Year && d.Month == month.Month),
            };
        }).ToList();

        var byProduct = await db.Licenses
            .GroupBy(l => l.Product)
            .Select(g => new
            {
                Product = g.Key,
                Licenses = g.Count(),
                Active = g.Count(x => !x.Revoked && (x.ExpiryUtc == null || x.ExpiryUtc > now)),
            })
            .ToListAsync();

        var activationsByProduct = await (
            from a in db.Activations
            join l in db.Licenses on a.LicenseId equals l.Id
            group a by l.Product into g
            select new { Product = g.Key, C = g.Count() })
            .ToListAsync();
        // Keys are unique because the query grouped by product.
        var actByProduct = activationsByProduct.ToDictionary(x => x.Product, x => x.C);

        // Returns up to eight licences, soonest expiry first, using the same window as
        // expiringSoon.
        var expiring = await db.Licenses
            .Where(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= soon)
            .OrderBy(l => l.ExpiryUtc)
            .Take(8)
            .Select(l => new
            {
                l.Id,
                l.Licensee,
                l.Product,
                expiryUtc = l.ExpiryUtc!.Value.ToString("O"),
            })
            .ToListAsync();

        // Only activations whose licence exists are counted, because they come from the join
        // above.
        var activations = actByProduct.Values.Count == 0 ? 0 : actByProduct.Values.Sum();

        // Counts distinct machines, so a machine activated under several licences counts once.
        var devices = await db.Activations
            .Join(db.Licenses, a => a.LicenseId, l => l.Id, (a, l) => a.MachineId)
            .Distinct()
            .CountAsync();

        // A missing price counts as zero; isFree only matters when the tenant has no stored
        // subscription status.
        var isFree = plan is not null && (plan.PriceMonthly ?? 0m) == 0m;

        // A missing tenant reports onboarded as true, and products with no activations report 0
        // through GetValueOrDefault.
        return Results.Ok(new
        {
            tenant = new
            {
                name = t?.Name,
                plan = t?.Plan,
                logoUrl = t?.LogoUrl,
                onboarded = t?.Onboarded ?? true,
                createdAt = t?.CreatedAt.ToString("O"),
                renewsUtc = t?.SubscriptionRenewsUtc?.ToString("O"),
                subscriptionStatus = t?.SubscriptionStatus ?? (isFree ? "free" : "active"),
            },
            role = who.Role.ToString().ToLowerInvariant(),
            canManage = who.Role == TeamRole.Owner || who.Role == TeamRole.Admin,
            isOwner = who.Role == TeamRole.Owner,
            plan = plan == null
                ? null
                : new
                {
                    name = plan.Name,
                    maxActiveDevices = plan.MaxActiveDevices,
                    maxActiveLicenses = plan.MaxActiveLicenses,
                    limitLabel = plan.LimitLabel,
                },
            counts = new
            {
                products,
                licenses,
                active,
                devices,
                revoked,
                expired,
                activations,
                expiringSoon,
                maxActiveDevices = plan?.MaxActiveDevices,
                maxActiveLicenses = plan?.MaxActiveLicenses,
            },
            byProduct = byProduct.Select(p => new
            {
                product = p.Product,
                licenses = p.Licenses,
                active = p.Active,
                activations = actByProduct.GetValueOrDefault(p.Product),
            }),
            monthly,
            expiring,
        });
    }
}
