/*
 * Request and view records for coverage grants: a nullable request with version bounds, dates,
 * channel and provenance, plus per-grant and per-licence views listing active grants and the
 * ledger.
 */
namespace Valvoria.IssuingService;

public sealed record CoverageGrantRequest(
    string? MinVersion,
    string? MaxExclVersion,
    CoverageDateInput[]? Dates,
    string? Channel,
    string? Reason,
    string? SourceRef);

public sealed record CoverageGrantView(string Id, string Min, string MaxExcl, CoverageDateInput[] Dates, string Channel, string Reason, string SourceRef, string CreatedUtc, bool Active);

public sealed record CoverageStateView(bool Configured, string Mode, long Seq, string SupportUntilUtc, CoverageGrantView[] ActiveGrants, CoverageGrantView[] Ledger);
