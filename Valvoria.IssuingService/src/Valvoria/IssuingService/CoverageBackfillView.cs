namespace Valvoria.IssuingService;

/// <summary>Result of the auto-rule backfill (<c>POST /v1/coverage/backfill</c>).</summary>
public sealed record CoverageBackfillView(int Backfilled);
