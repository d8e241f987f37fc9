using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A tenant billing tier: prices, quotas and capability flags, plus the fields the pricing page renders from.
/// </summary>
public sealed class Plan
{
    /// <summary>Stable plan key.</summary>
    [Key] [MaxLength(32)] public string Key { get; set; } = "";

    /// <summary>
    /// Display name; Tenant.Plan stores the Key, not this.
    /// </summary>
    [Required, MaxLength(120)] public string Name { get; set; } = "";

    /// <summary>ISO currency code the monthly/annual prices are denominated in.</summary>
    [MaxLength(8)] public string Currency { get; set; } = "USD";

    /// <summary>Per-month list price.</summary>
    public decimal? PriceMonthly { get; set; }

    /// <summary>
    /// Per-year list price in Currency; decimal keeps amounts exact to the cent.
    /// </summary>
    public decimal? PriceAnnual { get; set; }

    /// <summary>Max active licences the tenant may hold.</summary>
    public long? MaxActiveLicenses { get; set; }

    /// <summary>
    /// Device cap, the counterpart of MaxActiveLicenses.
    /// </summary>
    public long? MaxActiveDevices { get; set; }

    public int? MaxProducts { get; set; }

    public bool CoreTypesOnly { get; set; }

    /// <summary>Gates the per-tenant event-webhook settings.</summary>
    public bool EventWebhooksEnabled { get; set; } = true;

    public bool Sso { get; set; }

    public bool Sla { get; set; }

    public bool WhiteLabel { get; set; }

    /// <summary>Days usage history is retained.</summary>
    public int? UsageHistoryRetentionDays { get; set; }

    /// <summary>Per-block credit ceiling.</summary>
    public long? MaxCreditBlockAmount { get; set; }

    /// <summary>Minimum hours between credit block syncs.</summary>
    public int? CreditBlockSyncIntervalHours { get; set; }

    /// <summary>Pricing-page ordering (ascending).</summary>
    public int SortOrder { get; set; }

    /// <summary>Featured tier on the pricing page.</summary>
    public bool Highlight { get; set; }

    /// <summary>Short benefit line for the page.</summary>
    [MaxLength(200)] public string? Tagline { get; set; }

    /// <summary>Human limit line for the page.</summary>
    [MaxLength(200)] public string? LimitLabel { get; set; }

    /// <summary>JSON array of page bullets; null = none.</summary>
    [MaxLength(4000)] public string? FeaturesJson { get; set; }

    /// <summary>Lemon Squeezy variant id for the monthly price.</summary>
    [MaxLength(32)] public string? LsVariantMonthly { get; set; }

    /// <summary>
    /// Variant id for the annual price.
    /// </summary>
    [MaxLength(32)] public string? LsVariantAnnual { get; set; }

    /// <summary>Offered for self-serve signup.</summary>
    public bool SelfServe { get; set; } = true;

    /// <summary>Listed on the public pricing page.</summary>
    public bool IsPublic { get; set; } = true;

    /// <summary>
    /// UTC time of the last update.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
