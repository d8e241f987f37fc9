/*
 * Serves two read-only endpoints, one listing recent credit blocks and one listing products with
 * license counts. Each first calls RequireCapabilityAsync for the Read capability and returns its
 * denial result unchanged when one is produced.
 */
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private static async Task<IResult> ListCreditBlocksAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string? pool)
    {
        var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null)
            return denied;

        var query = db.CreditBlocks.AsQueryable();
        // The filter applies only when pool parses as a GUID, so a missing or malformed value
        // lists blocks from every pool rather than failing.
        if (!string.IsNullOrEmpty(pool) && Guid.TryParse(pool, out var pid))
            query = query.Where(x => x.PoolId == pid);

        // Newest first and capped at 500 rows; timestamps use the round-trip "O" format, and unset
        // expiry or reconciliation times stay null.
        var blocks = await query
            .OrderByDescending(x => x.IssuedUtc)
            .Take(500)
            .Select(x => new
            {
                blockId = x.Id.ToString(),
                poolId = x.PoolId.ToString(),
                amount = x.Amount,
                machineId = x.MachineId,
                issuedUtc = x.IssuedUtc.ToString("O"),
                expiresUtc = x.ExpiresUtc == null ? null : x.ExpiresUtc.Value.ToString("O"),
                reconciledUtc = x.ReconciledUtc == null ? null : x.ReconciledUtc.Value.ToString("O"),
                consumed = x.Consumed
            })
            .ToListAsync();

        return Results.Ok(new { blocks });
    }

    private static async Task<IResult> GetProductsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
    {
        var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null)
            return denied;

        var products = await db.Products.OrderBy(p => p.Name).ToListAsync();
        var tiers = await db.ProductTiers.ToListAsync();
        var nowP = DateTime.UtcNow;

        // Grouping runs in the database; products with no licenses get no dictionary entry.
        var counts = (await db.Licenses
                .GroupBy(l => l.Product)
                .Select(g => new { Product = g.Key, C = g.Count() })
                .ToListAsync())
            .ToDictionary(x => x.Product, x => x.C);

        // A license counts as active when it is not revoked and either has no expiry or expires
        // after nowP, which is captured once for the whole query.
        var activeCounts = (await db.Licenses
                .Where(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > nowP))
                .GroupBy(l => l.Product)
                .Select(g => new { Product = g.Key, C = g.Count() })
                .ToListAsync())
            .ToDictionary(x => x.Product, x => x.C);

        return Results.Ok(products.Select(p => ToProductView(p, counts, activeCounts, tiers)));
    }
}
