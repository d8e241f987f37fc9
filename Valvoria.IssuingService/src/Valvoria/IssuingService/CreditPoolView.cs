namespace Valvoria.IssuingService;

/// <summary>Read model of a credit pool, its rules and its current balance.</summary>
public sealed record CreditPoolView(
    string Id, string LicenseId, string Product, string Name, string Unit,
    bool Toppable, bool Rollover, string? ResetCadence, string? ExpiryUtc,
    bool LicenseExpiryInvalidates, string OveragePolicy, long? LowThreshold,
    long Balance, string CreatedAt, string? BurnOrder = null);
