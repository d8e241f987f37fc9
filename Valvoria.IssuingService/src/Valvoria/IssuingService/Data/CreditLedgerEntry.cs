using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// Append-only balance movement of a credit pool.
/// </summary>
public sealed class CreditLedgerEntry
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>
    /// References CreditPool.Id.
    /// </summary>
    public Guid PoolId { get; set; }

    /// <summary>Signed balance movement.</summary>
    public long Delta { get; set; }

    /// <summary>Kind of movement.</summary>
    [MaxLength(32)] public string? Source { get; set; }

    /// <summary>
    /// Required with a 200-character cap; an empty string still satisfies the not-null column.
    /// </summary>
    [Required, MaxLength(200)] public string Reason { get; set; } = "";

    /// <summary>Client idempotency key; null for admin movements.</summary>
    [MaxLength(200)] public string? IdempotencyKey { get; set; }

    /// <summary>The lot the entry refers to; null when none.</summary>
    public Guid? LotId { get; set; }

    /// <summary>The lot's expiry at execution time.</summary>
    public DateTime? ExpiresUtc { get; set; }

    /// <summary>Operation id of the movement; null when none.</summary>
    public Guid? OpId { get; set; }

    /// <summary>
    /// UTC time of the movement. Rows are only appended, so this orders the pool's history.
    /// </summary>
    public DateTime At { get; set; } = DateTime.UtcNow;
}
