using System.Collections.Generic;

namespace Valvoria.IssuingService;

// Admin request body for creating or updating a subscription plan.
public sealed record UpsertPlanRequest(
    string Name,
    string Currency,
    decimal? PriceMonthly,
    decimal? PriceAnnual,
    long? MaxActiveLicenses,
    long? MaxActiveDevices,
    int? MaxProducts,
    bool CoreTypesOnly = false,
    bool Sso = false,
    bool Sla = false,
    bool WhiteLabel = false,
    bool SelfServe = true,
    bool IsPublic = true,
    bool Highlight = false,
    string? Tagline = null,
    string? LimitLabel = null,
    List<string>? Features = null,
    string? LsVariantMonthly = null,
    string? LsVariantAnnual = null,
    int SortOrder = 0,
    bool EventWebhooksEnabled = true,
    int? UsageHistoryRetentionDays = null,
    long? MaxCreditBlockAmount = null,
    int? CreditBlockSyncIntervalHours = null);

// Reseller request body for issuing a license to a licensee.
public sealed record ResellerIssueRequest(
    string Licensee,
    string Product,
    string Tier,
    int? Seats,
    string ExpiryUtc,
    bool Trial);

// Request body for revoking several licenses at once.
public sealed record BulkRevokeRequest(string[] Ids);
