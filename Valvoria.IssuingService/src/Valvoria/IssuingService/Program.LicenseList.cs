/*
 * Lists licenses, optionally for one product, with seat usage per license and overall totals, for
 * callers holding read capability. The capability check runs first; license rows come from one
 * projected query and are totaled in memory.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Valvoria.Coverage;

using Valvoria.IssuingService;

public partial class Program
{
    public static async Task<Microsoft.AspNetCore.Http.IResult> ListLicensesAsync(string? product, HttpContext ctx, TeamService team, ValvoriaDbContext db)
    {
        // Any non-null error result is returned to the caller unchanged.
        var (err, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (err != null) return err;

        var query = db.Licenses.AsQueryable();
        // A null or empty product lists every license.
        if (!string.IsNullOrEmpty(product))
            query = query.Where(l => l.Product == product);

        var rows = await query.Select(l => new
        {
            licenseId = l.Id,
            l.Product,
            l.Licensee,
            l.Tier,
            l.Seats,
            used = l.Activations.Count,
            l.Revoked,
            expiryUtc = l.ExpiryUtc.HasValue ? l.ExpiryUtc.Value.ToString("O") : null
        }).ToListAsync();

        // Totals cover only the fetched rows, e.g. seats 5 and 3 with 2 and 1 activations give
        // seats 8, used 3.
        var totals = new { licenses = rows.Count, seats = rows.Sum(r => r.Seats), used = rows.Sum(r => r.used) };
        return Results.Ok(new { generatedUtc = DateTime.UtcNow.ToString("O"), totals, licenses = rows });
    }
}
