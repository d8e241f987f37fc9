using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// Credit pool attached to a licence.
/// </summary>
public sealed class CreditPool
{
    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>
    /// Guid key; ledger entries, blocks and credit events refer to it through PoolId.
    /// </summary>
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The licence this pool funds.</summary>
    [Required, MaxLength(64)] public string LicenseId { get; set; } = "";

    /// <summary>Denormalized product slug.</summary>
    [Required, MaxLength(64)] public string Product { get; set; } = "";

    /// <summary>Pool name.</summary>
    [Required, MaxLength(64)] public string Name { get; set; } = "";

    /// <summary>Human-facing counted unit.</summary>
    [MaxLength(32)] public string Unit { get; set; } = "credits";

    /// <summary>Whether the pool may be topped up.</summary>
    public bool Toppable { get; set; } = true;

    /// <summary>Reset cadence of the pool.</summary>
    [Required, MaxLength(32)] public string ResetCadence { get; set; } = "never";

    /// <summary>Whether credits expire with the licence.</summary>
    public bool LicenseExpiryInvalidates { get; set; } = true;

    /// <summary>Overage policy of the pool.</summary>
    public string OveragePolicy { get; set; } = "hard_stop";

    /// <summary>
    /// Whether unused balance rolls over.
    /// </summary>
    public bool Rollover { get; set; }

    /// <summary>Lifetime expiry of the pool.</summary>
    public DateTime? ExpiryUtc { get; set; }

    /// <summary>Low-balance alert threshold.</summary>
    public long? LowThreshold { get; set; }

    /// <summary>
    /// Burn order of the pool's lots.
    /// </summary>
    public string? BurnOrder { get; set; }

    /// <summary>
    /// Other defaults for a new pool: unit "credits", toppable, reset cadence "never", overage
    /// "hard_stop", and credits lapse when the licence expires.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
