using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// Audit log entry. <see cref="ActorId"/> identifies who acted; <see cref="Action"/> is a short verb;
/// <see cref="Target"/> / <see cref="Detail"/> are free-form context.
/// </summary>
public sealed class AuditEvent
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>
    /// The actor's id and display name are both stored, so an entry still shows a name without
    /// looking the actor up.
    /// </summary>
    [MaxLength(64)] public string ActorId { get; set; } = "";

    [MaxLength(200)] public string ActorName { get; set; } = "";

    [MaxLength(64)] public string Action { get; set; } = "";

    [MaxLength(500)] public string? Target { get; set; }

    [MaxLength(4000)] public string? Detail { get; set; }

    /// <summary>
    /// UTC time of the action.
    /// </summary>
    public DateTime At { get; set; } = DateTime.UtcNow;
}
