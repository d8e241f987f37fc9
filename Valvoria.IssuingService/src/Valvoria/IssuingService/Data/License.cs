using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// An issued per-product licence. `Product` is the product slug; `Tier` names that product's tier bundle.
/// </summary>
public sealed class License
{
    /// <summary>
    /// No generated default, unlike Product or Reseller. The id must be assigned before saving, or
    /// new licences would share the empty key.
    /// </summary>
    [Key, MaxLength(64)] public string Id { get; set; } = "";

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    [Required, MaxLength(64)] public string Product { get; set; } = "";

    /// <summary>
    /// 200 characters, the same cap as FromLicensee and ToLicensee in LicenseTransfer.
    /// </summary>
    [Required, MaxLength(200)] public string Licensee { get; set; } = "";

    /// <summary>Free-form notes.</summary>
    [MaxLength(2000)] public string? Notes { get; set; }

    /// <summary>The buyer's email, distinct from Licensee; null when none was recorded.</summary>
    [MaxLength(320)] public string? ContactEmail { get; set; }

    /// <summary>Tier key naming a tier bundle in the product's tier set.</summary>
    [Required, MaxLength(64)] public string Tier { get; set; } = "pro";

    /// <summary>
    /// One seat by default, the same default as ProductTier.Seats and Product.TrialSeats.
    /// </summary>
    public int Seats { get; set; } = 1;

    public DateTime? ExpiryUtc { get; set; }

    public bool Revoked { get; set; }

    /// <summary>
    /// UTC creation time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>A trial licence.</summary>
    public bool Trial { get; set; }

    /// <summary>Entitlements JSON for this licence.</summary>
    [MaxLength(2000)] public string? EntitlementsJson { get; set; }

    /// <summary>Resend cap: UTC day the per-day counter applies to.</summary>
    public DateTime? ResendDayUtc { get; set; }

    /// <summary>Resends used on <see cref="ResendDayUtc"/>.</summary>
    public int ResendCount { get; set; }

    /// <summary>Reseller that sold this licence; null when issued by the tenant's own admin.</summary>
    [MaxLength(64)] public string? ResellerId { get; set; }

    /// <summary>Order/receipt reference, deduplicating fulfillment retries.</summary>
    [MaxLength(120)] public string? OrderRef { get; set; }

    /// <summary>Coverage ledger sequence this licence consumed; null when none.</summary>
    public long? CoverageSeq { get; set; }

    /// <summary>The service coverage mode; null when not set.</summary>
    public string? CoverageMode { get; set; }

    /// <summary>Whether a coverage window was configured; null when not a service grant.</summary>
    public bool? CoverageConfigured { get; set; }

    /// <summary>End of the support coverage window; null when none.</summary>
    public DateTime? CoverageSupportUntilUtc { get; set; }

    /// <summary>
    /// Activations point back here through LicenseId. The list starts empty and is only filled when
    /// EF Core loads it.
    /// </summary>
    public List<Activation> Activations { get; set; } = new();
}
