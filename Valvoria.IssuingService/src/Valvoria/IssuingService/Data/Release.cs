using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A product release: version, channel, release date and the date licences become entitled to it.
/// </summary>
public sealed class Release
{
    /// <summary>
    /// Guid key generated at construction.
    /// </summary>
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>Product slug.</summary>
    [Required, MaxLength(64)] public string Product { get; set; } = "";

    /// <summary>Release version (e.g. "1.2.0").</summary>
    [Required, MaxLength(64)] public string Version { get; set; } = "";

    /// <summary>Release channel (stable/preview/...).</summary>
    [Required, MaxLength(64)] public string Channel { get; set; } = "stable";

    /// <summary>
    /// No default; unless set explicitly it stays DateTime.MinValue.
    /// </summary>
    public DateTime ReleaseDate { get; set; }

    /// <summary>
    /// The day licences become entitled to this release.
    /// </summary>
    public DateTime EntitlementDate { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
