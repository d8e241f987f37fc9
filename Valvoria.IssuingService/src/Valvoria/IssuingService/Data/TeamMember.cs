using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A named team member with a role. A member authenticates with their own per-member key (stored only as a hash)
/// or with an account login.
/// </summary>
public sealed class TeamMember
{
    /// <summary>
    /// Dashless GUID by default; AuthSession.MemberId (64 characters) refers to it.
    /// </summary>
    [Key, MaxLength(64)] public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    [Required, MaxLength(200)] public string Name { get; set; } = "";

    /// <summary>Login email; null for token-only members.</summary>
    [MaxLength(254)] public string? Email { get; set; }

    /// <summary>Password hash; null until one is set.</summary>
    [Column(TypeName = "text")] public string? PasswordHash { get; set; }

    /// <summary>
    /// Salt for PasswordHash, kept in its own column; null by default, like the hash.
    /// </summary>
    [Column(TypeName = "text")] public string? PasswordSalt { get; set; }

    /// <summary>TOTP secret.</summary>
    [Column(TypeName = "text")] public string? TotpSecret { get; set; }

    /// <summary>Whether MFA has been confirmed active.</summary>
    public bool MfaEnrolled { get; set; }

    /// <summary>viewer | admin | developer</summary>
    [Required, MaxLength(20)] public string Role { get; set; } = "viewer";

    /// <summary>SHA-256 hex of the bearer token; the token itself is shown to the admin only once at invite time.</summary>
    [Required, MaxLength(200)] public string TokenHash { get; set; } = "";

    /// <summary>
    /// A new member starts enabled with the viewer role.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
