/*
 * Immutable record with value equality, holding a license id, kind, email and optional day count.
 */
namespace Valvoria.IssuingService.Services;

/// <summary>
/// DaysLeft is nullable, so an instance may carry no day count.
/// </summary>
public sealed record DueNotification(
    string LicenseId,
    string Kind,
    string Email,
    int? DaysLeft);
