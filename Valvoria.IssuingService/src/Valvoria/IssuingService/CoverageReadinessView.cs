namespace Valvoria.IssuingService;

/// <summary>Auto-rule rollout readiness: how many publishers carry the <c>coverage-block</c> vs. would fall back to "active".</summary>
public sealed record CoverageReadinessView(int Total, int Configured, int Missing);
