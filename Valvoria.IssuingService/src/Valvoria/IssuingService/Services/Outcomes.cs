namespace Valvoria.IssuingService.Services;

/// <summary>Result of a consume.</summary>
public sealed record ConsumeOutcome(
    string Status,
    Guid? PoolId,
    string Action,
    long UnitCost,
    long Quantity,
    long TotalCost,
    long Balance,
    bool Idempotent,
    string? Unit = null);

/// <summary>Result of a block issue.</summary>
public sealed record BlockIssueOutcome(
    string Status,
    Guid BlockId,
    long Amount,
    string Canonical,
    string Signature,
    long PoolBalance);

/// <summary>Result of a block reconcile.</summary>
public sealed record BlockReconcileOutcome(
    string Status,
    Guid BlockId,
    long Consumed,
    long Returned,
    long PoolBalance);
