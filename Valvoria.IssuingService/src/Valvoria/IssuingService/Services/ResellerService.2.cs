/*
 * Manages reseller accounts that issue licences from a fixed seat pool. Access uses a random
 * bearer token, and only its lowercase hex SHA-256 hash is stored. CreateAsync hands back the
 * plain token once, and AuthenticateAsync later hashes an incoming token and matches it against
 * the stored hashes. UsedSeatsAsync sums the seats of a reseller's unrevoked licences and feeds
 * both ListAsync and IssueAsync, so revoking a licence frees its seats for later issues. All
 * methods share one database context, and each change is committed with a single SaveChangesAsync
 * call.
 */
using System.Security.Cryptography;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Usage summary for a given reseller: seats allocated, seats used, licence count.
/// </summary>
public sealed record ResellerUsage(
    string Id,
    string Name,
    string? Product,
    int SeatAllocation,
    int UsedSeats,
    int LicenseCount,
    bool Enabled,
    string CreatedAt);

/// <summary>
/// Result of a reseller-scoped issue attempt: Ok on success; named failure reasons otherwise.
/// </summary>
public sealed record ResellerIssueResult(
    string Status,
    License? License)
{
    /// <summary>
    /// Any status other than the Ok constant counts as failure, and IssueAsync sets License only on
    /// Ok.
    /// </summary>
    public bool IsOk => Status == Ok;
    public const string Ok = "ok";
    public const string OverAllocation = "over_allocation";
    public const string ProductNotAllowed = "product_not_allowed";
    public const string Duplicate = "duplicate";
}

/// <summary>
/// Reseller account management and seat pool enforcement.
/// </summary>
public sealed class ResellerService
{
    private readonly ValvoriaDbContext _db;

    public ResellerService(ValvoriaDbContext db) { _db = db; }

    public static string HashToken(string token)
    {
        using var sha = SHA256.Create();
        // Creation and authentication must produce the hash the same way, lowercase hex included,
        // or a valid token will never match its stored hash.
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
    }

    /// <summary>
    /// The 24 random bytes become 48 hex characters, so every token is the four-character prefix
    /// plus 48 characters, 52 in all.
    /// </summary>
    public static string NewToken() => "rsk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// The plain token is returned with the entity because only its hash is persisted, so the
    /// caller cannot recover it later. A negative allocation is stored as 0, and a blank product is
    /// stored as null, which lets the reseller issue any product.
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
        // ListAsync runs two extra queries per reseller, so n resellers cost 2n+1 round trips.
        // LicenseCount includes revoked licences but UsedSeats does not: two 3-seat licences with
        // one revoked give UsedSeats 3 and LicenseCount 2.
        var rows = await _db.Resellers.OrderBy(r => r.CreatedAt).ToListAsync().ConfigureAwait(false);
        var result = new List<ResellerUsage>();
        foreach (var r in rows)
        {
            var used = await UsedSeatsAsync(r.Id).ConfigureAwait(false);
            var count = await _db.Licenses.CountAsync(l => l.ResellerId == r.Id).ConfigureAwait(false);
            result.Add(new ResellerUsage(r.Id, r.Name, r.Product, r.SeatAllocation, used, count, r.Enabled, r.CreatedAt.ToString("O")));
        }
        return result;
    }

    /// <summary>
    /// A null argument leaves that field unchanged, and the method returns null when no reseller
    /// has the id. An allocation below current usage is accepted and only blocks further issues.
    /// </summary>
    public async Task<Reseller?> UpdateAsync(string id, int? seatAllocation, bool? enabled)
    {
        var r = await _db.Resellers.FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
        if (r is null) return null;
        if (seatAllocation.HasValue) r.SeatAllocation = seatAllocation.Value < 0 ? 0 : seatAllocation.Value;
        if (enabled.HasValue) r.Enabled = enabled.Value;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return r;
    }

    /// <summary>Authenticate a bearer token. Returns the matched reseller or null.
    /// Query filters are global; we look up directly to avoid them blocking the auth path.</summary>
    public async Task<Reseller?> AuthenticateAsync(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var hash = HashToken(token);
        // A disabled reseller is found but rejected, so it gets the same null as an unknown token.
        var r = await _db.Resellers.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TokenHash == hash).ConfigureAwait(false);
        return r is not null && r.Enabled ? r : null;
    }

    public async Task<int> UsedSeatsAsync(string resellerId)
    {
        // The cast to int? makes the sum null when no rows match, and that null is turned into 0
        // below.
        var n = await _db.Licenses
            .Where(l => l.ResellerId == resellerId && !l.Revoked)
            .SumAsync(l => (int?)l.Seats)
            .ConfigureAwait(false);
        return n ?? 0;
    }

    public async Task<ResellerIssueResult> IssueAsync(
        Reseller reseller, string id, string licensee, string product, string tier,
        int seats, DateTime? expiryUtc, bool trial)
    {
        // Seat counts below 1 are raised to 1 before the pool check.
        if (seats < 1) seats = 1;

        // A reseller restricted to a product may issue only that product, compared
        // case-insensitively.
        if (!string.IsNullOrEmpty(reseller.Product) &&
            !string.Equals(reseller.Product, product, StringComparison.OrdinalIgnoreCase))
        {
            return new ResellerIssueResult(ResellerIssueResult.ProductNotAllowed, null);
        }

        // Query filters are ignored, so an id already used under any tenant is reported as a
        // duplicate.
        var dup = await _db.Licenses.IgnoreQueryFilters().AnyAsync(l => l.Id == id).ConfigureAwait(false);
        if (dup) return new ResellerIssueResult(ResellerIssueResult.Duplicate, null);

        var used = await UsedSeatsAsync(reseller.Id).ConfigureAwait(false);
        // With an allocation of 10 and 8 seats used, a request for 2 seats passes and a request
        // for 3 fails.
        if (used + seats > reseller.SeatAllocation)
            return new ResellerIssueResult(ResellerIssueResult.OverAllocation, null);

        // The slug is matched exactly here. A missing product row is added in the same save as the
        // licence.
        var productExists = await _db.Products.IgnoreQueryFilters()
            .AnyAsync(p => p.TenantId == reseller.TenantId && p.Slug == product).ConfigureAwait(false);
        if (!productExists)
            _db.Products.Add(new Product { TenantId = reseller.TenantId, Slug = product, Name = product });

        // An empty tier defaults to "pro".
        var license = new License
        {
            Id = id,
            TenantId = reseller.TenantId,
            Licensee = licensee,
            Product = product,
            Tier = string.IsNullOrEmpty(tier) ? "pro" : tier,
            Seats = seats,
            ExpiryUtc = expiryUtc,
            Trial = trial,
            ResellerId = reseller.Id,
            CreatedAt = DateTime.UtcNow
        };
        _db.Licenses.Add(license);

        await _db.SaveChangesAsync().ConfigureAwait(false);
        return new ResellerIssueResult(ResellerIssueResult.Ok, license);
    }

    public Task<List<License>> ListLicensesAsync(string resellerId) =>
        _db.Licenses.Include(l => l.Activations).Where(l => l.ResellerId == resellerId).OrderByDescending(l => l.CreatedAt).ToListAsync();

    /// <summary>
    /// A licence owned by another reseller returns "not_found", and revoking an already revoked
    /// licence returns "ok" again.
    /// </summary>
    public async Task<string> RevokeAsync(Reseller reseller, string licenseId)
    {
        // Scope revoke to this reseller's own licences only — no cross-tenant ID guess.
        var license = await _db.Licenses
            .FirstOrDefaultAsync(l => l.Id == licenseId && l.ResellerId == reseller.Id)
            .ConfigureAwait(false);
        if (license is null) return "not_found";
        license.Revoked = true;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return "ok";
    }
}
