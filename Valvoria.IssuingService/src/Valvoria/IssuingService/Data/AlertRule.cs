/*
 * Per-tenant rule deciding whether an event raises an alert and who receives it; new rules start
 * enabled.
 */
namespace Valvoria.IssuingService.Data;

/// <summary>Which recipients get an alert for an event.</summary>
public sealed class AlertRule
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string TenantId { get; set; } = "default";

    public string Event { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// All recipients are held in one string.
    /// </summary>
    public string Recipients { get; set; } = "";

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
