/*
 * Audit row for one licence ownership change, keeping the licensee names before and after, an
 * optional actor and note, and a UTC timestamp.
 */
using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>Transfer record — one row per licence ownership change.</summary>
public sealed class LicenseTransfer
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(64)] public string LicenseId { get; set; } = "";

    [MaxLength(200)] public string FromLicensee { get; set; } = "";

    [MaxLength(200)] public string ToLicensee { get; set; } = "";

    /// <summary>Who performed it.</summary>
    [MaxLength(64)] public string? Actor { get; set; }

    [MaxLength(2000)] public string? Note { get; set; }

    public DateTime At { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Optional navigation to the transferred licence, linked through LicenseId by Entity Framework
    /// convention.
    /// </summary>
    public License? License { get; set; }
}
