/*
 * Immutable record of a license's contact, expiry, revocation, seat counts and trial flag.
 */
namespace Valvoria.IssuingService.Services;

public sealed record LicenseSnapshot(string Id, string ContactEmail, DateTime? ExpiryUtc, bool Revoked, int Seats, int Used, bool Trial = false);
