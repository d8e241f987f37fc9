using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Valvoria.IssuingService.Data;

/// <summary>A shippable product under a tenant; licences belong to a product.</summary>
public sealed class Product
{
    /// <summary>
    /// Dashless 32-character GUID by default, like the other entities' string ids.
    /// </summary>
    [Key, MaxLength(64)] public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    [Required, MaxLength(120)] public string Slug { get; set; } = "";

    [Required, MaxLength(200)] public string Name { get; set; } = "";

    [MaxLength(2000)] public string? Description { get; set; }

    /// <summary>
    /// UTC creation time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Length of a self-serve trial in days.</summary>
    public int TrialDays { get; set; }

    /// <summary>Tier a trial licence is issued at.</summary>
    [MaxLength(200)] public string? TrialTier { get; set; }

    /// <summary>Seats on a trial licence.</summary>
    public int TrialSeats { get; set; } = 1;

    /// <summary>Encrypted per-product signing key; null when the product has none.</summary>
    [Column(TypeName = "text")] public string? SigningKeyEnc { get; set; }

    /// <summary>Public half of the product signing key.</summary>
    [Column(TypeName = "text")] public string? SigningPublicKey { get; set; }

    /// <summary>JSON array of previously used public keys, kept for verification across a key rotation.</summary>
    [MaxLength(8192)] public string? PreviousSigningPublicKeysJson { get; set; }

    /// <summary>
    /// Initialized empty so it is never null on a new instance; EF Core only fills it when the
    /// licences are loaded.
    /// </summary>
    public List<License> Licenses { get; set; } = new();
}
