/*
 * Manages resellers: creating them with a one-time plaintext token, authenticating tokens by hash
 * lookup, adjusting allocations, and issuing or revoking seat-limited licenses. CreateAsync
 * returns the only copy of the raw token, since only its SHA-256 hex is stored and
 * AuthenticateAsync hashes incoming tokens the same way to find a match. UsedSeatsAsync feeds both
 * ListAsync's usage report and IssueAsync's allocation check, so revoking a license through
 * RevokeAsync frees its seats for later issues. All state lives in the injected database context,
 * and every mutating method saves before returning.
 */
using System.Security.Cryptography;
using System.Text;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

// Multi-reseller support. A reseller holds an API token, a seat allocation, and an optional product scope;
// each customer license it issues is tagged with its ResellerId. Seat usage is live: the sum of the seats
// of the reseller's non-revoked licenses.
public sealed class ResellerService
{
    private readonly ValvoriaDbContext _db;
    public ResellerService(ValvoriaDbContext db) => _db = db;

    /// <summary>
    /// Produces lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters, so stored and
    /// computed hashes match by plain string equality.
    /// </summary>
    public static string HashToken(string token)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(token);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// The 24 random bytes become 48 hex characters, so tokens are 52 characters including the
    /// "rsk_" prefix.
    /// </summary>
    public static string NewToken() => "rsk_" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// Negative allocations are clamped to 0, and a blank product is stored as null, which
    /// IssueAsync treats as no product restriction.
    /// </summary>
    public async Task<(Reseller Reseller, string Token)> CreateAsync(string tenantId, string name, int seatAllocation, string? product)
    {
        var token = NewToken();
        var reseller = new Reseller
        {
            TenantId = tenantId,
            Name = name,
            TokenHash = HashToken(token),
            SeatAllocation = seatAllocation < 0 ? 0 : seatAllocation,
            Product = string.IsNullOrWhiteSpace(product) ? null : product,
            Enabled = true
        };
        _db.Resellers.Add(reseller);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return (reseller, token);
    }

    public async Task<List<ResellerUsage>> ListAsync()
    {
        var list = await _db.Resellers.OrderBy(r => r.CreatedAt).ToListAsync().ConfigureAwait(false);
        var result = new List<ResellerUsage>();
        foreach (var r in list)
        {
            var used = await UsedSeatsAsync(r.Id).ConfigureAwait(false);
            // This total counts revoked licenses too, unlike the used figure, which excludes them.
            var total = await _db.Licenses.CountAsync(l => l.ResellerId == r.Id).ConfigureAwait(false);
            result.Add(new ResellerUsage(r.Id, r.Name, r.Product, r.SeatAllocation, used, total, r.Enabled, r.CreatedAt.ToString("O")));
        }
        return result;
    }

    public async Task<Reseller?> UpdateAsync(string id, int? seatAllocation, bool? enabled)
    {
        var r = await _db.Resellers.FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
        if (r is null) return null;
        // A null argument leaves that field unchanged; a negative allocation becomes 0.
        if (seatAllocation is not null) r.SeatAllocation = seatAllocation.Value < 0 ? 0 : seatAllocation.Value;
        if (enabled is not null) r.Enabled = enabled.Value;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return r;
    }

    public async Task<Reseller?> AuthenticateAsync(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var hash = HashToken(token);
        // Query filters are bypassed for this lookup; a disabled reseller returns null just as an
        // unknown token does.
        var r = await _db.Resellers.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TokenHash == hash).ConfigureAwait(false);
        return r is not null && r.Enabled ? r : null;
    }

    public async Task<int> UsedSeatsAsync(string resellerId)
    {
        // Sum of non-revoked licenses' seat counts.
        var seats = await _db.Licenses.Where(l => l.ResellerId == resellerId && !l.Revoked)
            .SumAsync(l => (int?)l.Seats).ConfigureAwait(false);
        // Summing nullable seats yields null when no licenses match, which is reported as 0 used.
        return seats ?? 0;
    }

    public async Task<ResellerIssueResult> IssueAsync(Reseller reseller, string id, string licensee, string product, string tier, int seats, DateTime? expiryUtc, bool trial)
    {
        // Seat counts below 1 are raised to 1 before the allocation check.
        if (seats < 1) seats = 1;
        // Checks run as product scope, duplicate id, then allocation, and the first failure
        // returns its code with nothing saved. With allocation 10 and 8 used, 3 seats gives 11 >
        // 10 and "over_allocation", while 2 seats gives 10 and passes.
        if (!string.IsNullOrEmpty(reseller.Product) && !string.Equals(reseller.Product, product, StringComparison.OrdinalIgnoreCase))
            return new ResellerIssueResult("product_not_allowed", null);
        var dup = await _db.Licenses.IgnoreQueryFilters().AnyAsync(l => l.Id == id).ConfigureAwait(false);
        if (dup) return new ResellerIssueResult("duplicate", null);
        var used = await UsedSeatsAsync(reseller.Id).ConfigureAwait(false);
        if (used + seats > reseller.SeatAllocation) return new ResellerIssueResult("over_allocation", null);
        var productExists = await _db.Products.IgnoreQueryFilters().AnyAsync(p => p.TenantId == reseller.TenantId && p.Slug == product).ConfigureAwait(false);
        // A missing product row is added here and saved together with the license by the single
        // SaveChangesAsync below.
        if (!productExists) _db.Products.Add(new Product { TenantId = reseller.TenantId, Slug = product, Name = product });
        var license = new License
        {
            Id = id, TenantId = reseller.TenantId, Licensee = licensee, Product = product,
            Tier = string.IsNullOrEmpty(tier) ? "pro" : tier, Seats = seats, ExpiryUtc = expiryUtc, Trial = trial,
            ResellerId = reseller.Id, CreatedAt = DateTime.UtcNow
        };
        _db.Licenses.Add(license);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return new ResellerIssueResult("ok", license);
    }

    public Task<List<License>> ListLicensesAsync(string resellerId)
        => _db.Licenses.Where(l => l.ResellerId == resellerId).OrderByDescending(l => l.CreatedAt).ToListAsync();

    public async Task<string> RevokeAsync(Reseller reseller, string licenseId)
    {
        // Only licenses tagged with this reseller match, so another reseller's id yields
        // "not_found"; revoking an already revoked license returns "ok" again.
        var lic = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == licenseId && l.ResellerId == reseller.Id).ConfigureAwait(false);
        if (lic is null) return "not_found";
        lic.Revoked = true;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return "ok";
    }
}
