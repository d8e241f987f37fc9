using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// Credit threshold / exhausted notification event, with delivery retry state.
/// </summary>
public sealed class CreditEvent
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>
    /// Licence whose pool raised the event.
    /// </summary>
    [Required, MaxLength(64)] public string LicenseId { get; set; } = "";

    public Guid PoolId { get; set; }

    /// <summary>Event type.</summary>
    [Required, MaxLength(32)] public string Type { get; set; } = "";

    /// <summary>Balance at the time of the event.</summary>
    public long Balance { get; set; }

    /// <summary>
    /// Top-up amount proposed with the event; null when none.
    /// </summary>
    public long? SuggestedTopUp { get; set; }

    public DateTime At { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null while the event is undelivered; Attempts, NextAttemptUtc and LastError carry the retry
    /// state meanwhile.
    /// </summary>
    public DateTime? DeliveredUtc { get; set; }

    /// <summary>Delivery attempts so far.</summary>
    public int Attempts { get; set; }

    /// <summary>Earliest time of the next delivery attempt; null = first attempt is due.</summary>
    public DateTime? NextAttemptUtc { get; set; }

    /// <summary>Last delivery-attempt failure reason.</summary>
    [MaxLength(500)] public string? LastError { get; set; }
}
