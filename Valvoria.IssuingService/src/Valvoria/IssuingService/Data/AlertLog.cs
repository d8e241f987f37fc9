/*
 * Data row recording that an alert for a tenant's event was sent, stamped in UTC when created.
 */
namespace Valvoria.IssuingService.Data;

/// <summary>A sent alert, keyed for de-duplication.</summary>
public sealed class AlertLog
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string TenantId { get; set; } = "default";

    public string Event { get; set; } = "";

    /// <summary>
    /// Key matched to spot repeat alerts.
    /// </summary>
    public string DedupeKey { get; set; } = "";

    public DateTime SentUtc { get; set; } = DateTime.UtcNow;
}
