namespace Valvoria.IssuingService;

/// <summary>Result of the paid-sub-ended fallback reconciliation (<c>POST /v1/coverage/reconcile-fallback</c>).</summary>
public sealed record CoverageFallbackReconcileView(int Lapsed, int Reconciled, int SkippedShortSub, int AlreadyHadFallback, bool Applied);
