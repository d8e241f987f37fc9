using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A tier inside a product, carrying the entitlements signed into its licences and an optional credit allowance.
/// </summary>
public sealed class ProductTier
{
    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>
    /// Product slug. Licences name a tier by this slug plus Name.
    /// </summary>
    [Required, MaxLength(64)] public string Product { get; set; } = "";

    /// <summary>Tier key — referenced by licences.</summary>
    [Required, MaxLength(64)] public string Name { get; set; } = "";

    /// <summary>
    /// Seat count for licences on this tier, one unless set.
    /// </summary>
    public int Seats { get; set; } = 1;

    /// <summary>Tier entitlements signed into the claims.</summary>
    [MaxLength(8000)] public string? EntitlementsJson { get; set; }

    /// <summary>
    /// UTC creation time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Credits the tier grants; null = no credit grant.</summary>
    public long? CreditAllowance { get; set; }

    /// <summary>Counted unit of the credit grant.</summary>
    public string? CreditUnit { get; set; }

    /// <summary>Reset cadence of the credit grant.</summary>
    public string? CreditCadence { get; set; }

    /// <summary>Overage policy of the credit grant.</summary>
    public string? CreditOveragePolicy { get; set; }

    /// <summary>
    /// Coverage policy bundle as JSON; null = none.
    /// </summary>
    [MaxLength(1024)] public string? CoveragePolicyJson { get; set; }
}
