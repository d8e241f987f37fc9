using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// Server-set credit cost per action, product-scoped.
/// </summary>
public sealed class ActionCost
{
    /// <summary>Owning tenant; product slugs may legitimately collide across tenants.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>
    /// Lookups need TenantId as well as Product, since slugs may repeat across tenants.
    /// </summary>
    [Required, MaxLength(64)] public string Product { get; set; } = "";

    /// <summary>The host's action name.</summary>
    [Required, MaxLength(64)] public string Action { get; set; } = "";

    /// <summary>Credits one action consumes.</summary>
    public long Credits { get; set; }

    /// <summary>
    /// Pool name the draw charges; null when not targeted.
    /// </summary>
    [MaxLength(64)] public string? PoolName { get; set; }

    /// <summary>
    /// UTC time of the last cost change.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
