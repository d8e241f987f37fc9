namespace Valvoria.IssuingService;

/// <summary>The optional body for <c>POST /v1/coverage/backfill</c> — DefaultRule +/- discrete Rows. Empty body ⇒ all-rule.</summary>
public sealed record CoverageBackfillRequest(string? DefaultRule = null, CoverageBackfillRow[]? Rows = null);
