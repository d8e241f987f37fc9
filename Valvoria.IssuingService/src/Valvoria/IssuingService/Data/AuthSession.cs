using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A live member login session: the bearer token returned by login is SHA-256-hashed here and bound
/// (via MemberId) to a TeamMember.
/// </summary>
public sealed class AuthSession
{
    /// <summary>
    /// Guid key, unlike the string ids of TeamMember and Tenant.
    /// </summary>
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Tenant the bearer resolves into.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>The TeamMember the session is bound to.</summary>
    [MaxLength(64)] public string MemberId { get; set; } = "";

    /// <summary>SHA-256 hex of the raw bearer; the token itself is returned to the client once at login.</summary>
    [MaxLength(200)] public string TokenHash { get; set; } = "";

    /// <summary>
    /// CreatedAt defaults to now, but ExpiresAt has no default. It stays DateTime.MinValue unless
    /// the creating code sets it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>When the session expires.</summary>
    public DateTime ExpiresAt { get; set; }
}
