using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A self-license issued from a self-trial redemption, self-contained rather than mirrored into the licenses table.
/// </summary>
public sealed class SelfLicenseRecord
{
    /// <summary>
    /// Row key, separate from LicenseId, which is the id signed into the token.
    /// </summary>
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The signed licence's id claim.</summary>
    [Required, MaxLength(64)] public string LicenseId { get; set; } = "";

    [MaxLength(200)] public string Licensee { get; set; } = "";

    [Required, MaxLength(64)] public string Edition { get; set; } = "";

    /// <summary>Entitlements signed into the token; "{}" for none.</summary>
    [Required, MaxLength(8000)] public string EntitlementsJson { get; set; } = "{}";

    /// <summary>
    /// Optional here, unlike License.Tier, which defaults to "pro".
    /// </summary>
    [MaxLength(64)] public string? Tier { get; set; }

    public DateTime IssuedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// UTC expiry of the self-license.
    /// </summary>
    public DateTime? ExpiryUtc { get; set; }

    [MaxLength(320)] public string? ContactEmail { get; set; }

    /// <summary>Marks the row as a self-trial.</summary>
    public bool Trial { get; set; }
}
