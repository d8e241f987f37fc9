namespace Valvoria.IssuingService;

/// <summary>
/// The licence part of an activation answer; the SDK reads it as LicenseSummaryDto (same names).
/// ExpiryUtc is round-trip ("O") text, null when the licence does not expire.
/// </summary>
public sealed record LicenseSummary(
    string Licensee,
    string Product,
    string Tier,
    string? ExpiryUtc,
    bool Trial,
    bool Revoked);
