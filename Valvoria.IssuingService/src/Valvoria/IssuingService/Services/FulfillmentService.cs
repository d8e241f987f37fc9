namespace Valvoria.IssuingService.Services;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Valvoria.Licensing;
using Microsoft.EntityFrameworkCore;
using Data;

/// <summary>A normalized commerce event — produced by a provider adapter from its native webhook payload.</summary>
public sealed record FulfillEvent(string Type, string Licensee, string Product, string Tier,
                                  int? Seats, string? ExpiryUtc, string? OrderRef, string Email,
                                  string? Tenant = null);

public sealed record FulfillResult(string Status, License? License);   // issued|exists|revoked|not_found|ignored|invalid

/// <summary>
/// Provider-agnostic entitlement fulfillment, shared by the provider webhook routes.
/// Idempotent on (tenant, orderRef). Currency-free.
/// </summary>
public sealed class FulfillmentService
{
    private readonly ValvoriaDbContext _db;
    public FulfillmentService(ValvoriaDbContext db) => _db = db;

    /// <summary>
    /// Type is trimmed and matched case-insensitively. A null or unrecognised type yields
    /// "ignored", not "invalid", so unknown provider events are acknowledged without side effects.
    /// </summary>
    public Task<FulfillResult> HandleAsync(FulfillEvent e) =>
        (e.Type ?? "").Trim().ToLowerInvariant() switch
        {
            "issue" or "paid" or "order.paid" or "order.completed" or "checkout.completed" => IssueAsync(e),
            "refund" or "cancel" or "revoke" or "refunded" or "canceled" or "cancelled" => RevokeAsync(e),
            _ => Task.FromResult(new FulfillResult("ignored", null)),
        };

    private async Task<FulfillResult> IssueAsync(FulfillEvent e)
    {
        if (string.IsNullOrWhiteSpace(e.Licensee) || string.IsNullOrWhiteSpace(e.Product))
            return new FulfillResult("invalid", null);

        string tenantId = string.IsNullOrWhiteSpace(e.Tenant) ? "default" : e.Tenant!;

        // Idempotency key = (tenant, orderRef). The same commerce event always carries the same
        // orderRef, so a provider redelivery resolves to the existing license instead of minting a
        // duplicate. When the payload lacks an order id, derive a stable one from the event
        // content so a replay of the SAME payload still de-dupes while a different order stays distinct.
        string orderRef = string.IsNullOrWhiteSpace(e.OrderRef) ? DeriveOrderRef(e, tenantId) : e.OrderRef!.Trim();
        // IgnoreQueryFilters keeps global filters from hiding an existing row, which would let a
        // duplicate license be minted for the same order.
        License? existing = await _db.Licenses.IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.TenantId == tenantId && l.OrderRef == orderRef)
            .ConfigureAwait(false);
        // A redelivery returns the stored license even when it has been revoked, so a revoked
        // order is never reissued.
        if (existing is not null) return new FulfillResult("exists", existing);

        DateTime? expiry = null;
        if (!string.IsNullOrEmpty(e.ExpiryUtc))
        {
            // A value with no offset is taken as UTC, and one with an offset is shifted to UTC;
            // for example, a "+02:00" time lands two hours earlier. An unparseable expiry is
            // rejected before anything is written.
            if (!DateTime.TryParse(e.ExpiryUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return new FulfillResult("invalid", null);
            expiry = parsed;
        }

        bool productExists = await _db.Products.IgnoreQueryFilters()
            .AnyAsync(p => p.TenantId == tenantId && p.Slug == e.Product)
            .ConfigureAwait(false);
        // The new product row is saved in the same SaveChanges call as the license.
        if (!productExists) _db.Products.Add(new Product { TenantId = tenantId, Slug = e.Product, Name = e.Product });

        License license = new()
        {
            Id = LicenseKey.Generate("LIC-", 10),
            TenantId = tenantId,
            Licensee = e.Licensee,
            Product = e.Product,
            Tier = string.IsNullOrWhiteSpace(e.Tier) ? "pro" : e.Tier,
            Seats = e.Seats is > 0 ? e.Seats.Value : 1,
            ExpiryUtc = expiry,
            OrderRef = orderRef,
            Notes = string.IsNullOrWhiteSpace(e.Email) ? null : "fulfilled for " + e.Email,
            ContactEmail = string.IsNullOrWhiteSpace(e.Email) ? null : e.Email.Trim().ToLowerInvariant(),
            CreatedAt = DateTime.UtcNow,
        };
        _db.Licenses.Add(license);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return new FulfillResult("issued", license);
    }

    /// <summary>
    /// Stable dedupe reference for commerce events that carry no order id. The reference is derived
    /// from the event content — tenant, licensee, product, tier, seats, expiry, and buyer
    /// email — so an identical webhook redelivery computes the same reference and de-dupes to the
    /// existing license, while any change (a different order, seat count, tier, or expiry) yields a
    /// distinct reference. Prefixed "evt:" so an event-derived reference is distinguishable from a
    /// provider-supplied order id.
    /// </summary>
    private static string DeriveOrderRef(FulfillEvent e, string tenantId)
    {
        // Fields are newline-separated so adjacent values cannot merge; "ab"+"c" and "a"+"bc" hash
        // differently. Email is lower-cased but licensee is not, so licensee case changes the
        // reference.
        string basis = string.Join("\n",
            tenantId,
            e.Licensee?.Trim() ?? "",
            e.Product?.Trim() ?? "",
            e.Tier?.Trim() ?? "",
            e.Seats?.ToString(CultureInfo.InvariantCulture) ?? "",
            e.ExpiryUtc?.Trim() ?? "",
            e.Email?.Trim().ToLowerInvariant() ?? "");
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        // The result is "evt:" plus 64 hex characters, 68 in total.
        var sb = new StringBuilder(4 + hash.Length * 2).Append("evt:");
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private async Task<FulfillResult> RevokeAsync(FulfillEvent e)
    {
        // Revocation needs an explicit order reference. A license issued under a derived "evt:"
        // reference is only found when that exact reference is sent.
        if (string.IsNullOrWhiteSpace(e.OrderRef)) return new FulfillResult("invalid", null);
        string tenantId = string.IsNullOrWhiteSpace(e.Tenant) ? "default" : e.Tenant!;
        License? lic = await _db.Licenses.IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.TenantId == tenantId && l.OrderRef == e.OrderRef)
            .ConfigureAwait(false);
        if (lic is null) return new FulfillResult("not_found", null);
        // An already-revoked license skips the write but still reports "revoked", so replayed
        // refunds are harmless.
        if (!lic.Revoked)
        {
            lic.Revoked = true;
            await _db.SaveChangesAsync().ConfigureAwait(false);
        }
        return new FulfillResult("revoked", lic);
    }
}
