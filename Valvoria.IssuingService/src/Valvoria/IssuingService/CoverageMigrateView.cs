namespace Valvoria.IssuingService;

/// <summary>Result of the lapsed-coverage migration (<c>POST /v1/coverage/migrate</c>).</summary>
public sealed record CoverageMigrateView(int Total, int CoveredBefore, int CoveredAfter, int Gain, bool Applied);
