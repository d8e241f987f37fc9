using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A reusable tier-entitlements template for creating product tiers.
/// </summary>
public sealed class TierTemplate
{
    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>Tier name the template stamps onto the new product.</summary>
    [Required, MaxLength(64)] public string Name { get; set; } = "";

    /// <summary>Entitlements JSON.</summary>
    [MaxLength(8000)] public string? EntitlementsJson { get; set; }
}
