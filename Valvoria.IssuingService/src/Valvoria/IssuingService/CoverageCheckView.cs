/*
 * Immutable record carrying a coverage check's status, reason and newest covered value, compared
 * by value.
 */
namespace Valvoria.IssuingService;

public sealed record CoverageCheckView(string Status, string Reason, string NewestCovered);
