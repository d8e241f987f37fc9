namespace Valvoria.IssuingService.Data;

/// A tenant is a workspace that owns its own products, licences and webhooks.
public sealed class Tenant
{
    /// <summary>
    /// A new tenant gets a 32-character hex id with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string? Plan { get; set; }
    /// <summary>
    /// Separate from EventWebhookSecret, which is the only secret the delivery runner signs with.
    /// </summary>
    public string? WebhookSecret { get; set; }
    // Outbound signed credit events for this tenant. The EventWebhookSecret signs the body as X-Valvoria-Signature;
    // a null URL disables delivery.
    public string? EventWebhookUrl { get; set; }
    /// <summary>
    /// Null or empty sends events without an X-Valvoria-Signature header.
    /// </summary>
    public string? EventWebhookSecret { get; set; }
    public string? SigningKeyEnc { get; set; }
    public string? SigningPublicKey { get; set; }
    public string? LogoUrl { get; set; }
    public bool Onboarded { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool Enabled { get; set; } = true;
    public DateTime? SubscriptionRenewsUtc { get; set; }
    public string? SubscriptionStatus { get; set; }
}

/// A locally-issuable product with its own signing key.
public sealed class Product
{
    /// <summary>
    /// Rows made without a tenant fall under "default".
    /// </summary>
    public string TenantId { get; set; } = "default";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int TrialDays { get; set; }
    /// <summary>
    /// Trial seats start at 1 while TrialDays starts at 0.
    /// </summary>
    public int TrialSeats { get; set; } = 1;
    public string? TrialTier { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? SigningKeyEnc { get; set; }
    public string? SigningPublicKey { get; set; }
    public string? PreviousSigningPublicKeysJson { get; set; }
    public List<License> Licenses { get; set; } = new();
}

public sealed class License
{
    /// <summary>
    /// Rows made without a tenant fall under "default", as with Product.
    /// </summary>
    public string TenantId { get; set; } = "default";
    public string Id { get; set; } = "";
    public string Product { get; set; } = "";
    public string Licensee { get; set; } = "";
    /// <summary>
    /// Licences are "pro" with one seat unless set otherwise.
    /// </summary>
    public string Tier { get; set; } = "pro";
    public int Seats { get; set; } = 1;
    /// <summary>
    /// Null stores no expiry date.
    /// </summary>
    public DateTime? ExpiryUtc { get; set; }
    public bool Revoked { get; set; }
    public bool Trial { get; set; }
    public string? Notes { get; set; }
    public string? ContactEmail { get; set; }
    public string? EntitlementsJson { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? ResellerId { get; set; }
    public string? OrderRef { get; set; }

    public long? CoverageSeq { get; set; }

    public string? CoverageMode { get; set; }
    public bool? CoverageConfigured { get; set; }
    public DateTime? CoverageSupportUntilUtc { get; set; }
    public List<Activation> Activations { get; set; } = new();
}
