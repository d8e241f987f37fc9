using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A reseller — an external agent with restricted access to mint licences against their seat allocation. Token is stored as a SHA-256 hash (shown once on create).
/// </summary>
public sealed class Reseller
{
    /// <summary>
    /// Generated as a dashless 32-character GUID hex string.
    /// </summary>
    [Key, MaxLength(64)] public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    [Required, MaxLength(200)] public string Name { get; set; } = "";

    /// <summary>
    /// SHA-256 hex of the reseller's key; the cleartext is returned once and never stored.
    /// </summary>
    [MaxLength(200)] public string TokenHash { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// UTC creation time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Seat cap.</summary>
    public int SeatAllocation { get; set; }

    /// <summary>The product the reseller sells.</summary>
    [MaxLength(64)] public string? Product { get; set; }
}
