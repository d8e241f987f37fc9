namespace Valvoria.IssuingService;

/// <summary>One backfill row — <c>SupportUntil</c> null ⇒ rule mode (derived from paidThrough).</summary>
public sealed record CoverageBackfillRow(string LicenseId, string? SupportUntil = null);
