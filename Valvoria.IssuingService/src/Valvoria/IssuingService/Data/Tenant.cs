using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A tenant. When `SigningKeyEnc` is set, this tenant signs licenses with their own key (encrypted at rest);
/// when null they fall through to the platform signer.
/// </summary>
public sealed class Tenant
{
    /// <summary>
    /// Defaults to a dashless GUID, 32 hex characters, well inside the 64-character key.
    /// </summary>
    [Key, MaxLength(64)] public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [Required, MaxLength(200)] public string Name { get; set; } = "";

    /// <summary>
    /// Same 120-character cap as Product.Slug.
    /// </summary>
    [Required, MaxLength(120)] public string Slug { get; set; } = "";

    /// <summary>The tenant's plan key.</summary>
    [MaxLength(32)] public string? Plan { get; set; }

    /// <summary>Shared secret for verifying incoming webhooks.</summary>
    [MaxLength(256)] public string? WebhookSecret { get; set; }

    /// <summary>Optional URL lifecycle events are posted to.</summary>
    [MaxLength(500)] public string? EventWebhookUrl { get; set; }

    /// <summary>Secret for signing outbound event deliveries.</summary>
    [MaxLength(256)] public string? EventWebhookSecret { get; set; }

    /// <summary>Encrypted private signing key; null if the tenant uses the platform signer.</summary>
    [Column(TypeName = "text")] public string? SigningKeyEnc { get; set; }

    /// <summary>The tenant key's matching public key.</summary>
    [Column(TypeName = "text")] public string? SigningPublicKey { get; set; }

    /// <summary>Optional logo/icon URL for the tenant's branding.</summary>
    [Column(TypeName = "text")] public string? LogoUrl { get; set; }

    public bool Enabled { get; set; } = true;

    /// <summary>Set once the tenant completes onboarding.</summary>
    public bool Onboarded { get; set; }

    /// <summary>
    /// Set to UTC construction time; a row loaded by EF Core carries its stored value instead.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Renewal date of the tenant's subscription; null when not subscription-managed.</summary>
    public DateTime? SubscriptionRenewsUtc { get; set; }

    /// <summary>Subscription status as last reported.</summary>
    [MaxLength(40)] public string? SubscriptionStatus { get; set; }
}
