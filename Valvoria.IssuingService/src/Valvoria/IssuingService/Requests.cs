/*
 * Immutable request records carrying inputs for seat changes, transfers, credit pools, credit
 * grants and licence issue, with no logic of their own.
 */
namespace Valvoria.IssuingService;

/// <summary>
/// BulkSeatsRequest keeps these entries as an array, so duplicates and order stay as sent.
/// </summary>
public sealed record SeatChange(string Id, int Seats);
public sealed record BulkSeatsRequest(SeatChange[] Items);

public sealed record TransferRequest(string ToLicensee, string? Actor, string? Note);

/// <summary>
/// Unset options stay null, which tells them apart from an explicit false or zero.
/// </summary>
public sealed record CreatePoolRequest(
    string LicenseId, string Product, string Name,
    string? Unit = null, bool? Toppable = null, bool? Rollover = null,
    string? ResetCadence = null,
    string? ExpiryUtc = null, bool? LicenseExpiryInvalidates = null,
    string? OveragePolicy = null, long? LowThreshold = null,
    string? BurnOrder = null);

/// <summary>
/// Only Amount is required, and nothing here checks its sign or range.
/// </summary>
public sealed record GrantCreditsRequest(
    long Amount, string? Source = null, string? Reason = null,
    string? IdempotencyKey = null, string? ExpiresUtc = null);

/// <summary>Admin licence issue: Tier defaults to the product's first tier, ExpiryUtc null = perpetual.</summary>
public sealed record CreateLicenseRequest(string Product, string Licensee, string? Tier = null, int? Seats = null,
    string? ExpiryUtc = null, string? ContactEmail = null, string? Notes = null, string? OrderRef = null,
    Dictionary<string, string>? Entitlements = null, bool Trial = false);
