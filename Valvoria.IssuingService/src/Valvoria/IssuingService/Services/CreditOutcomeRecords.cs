/*
 * Immutable results of credit operations and credit reporting. Deduct, top-up, transfer and
 * consume outcomes each carry a status string, the resulting balances and an Idempotent flag,
 * while the pool line, bucket, anomaly and report records shape credit reports.
 */
namespace Valvoria.IssuingService.Services;

public sealed record DeductOutcome(string Status, long Balance, long Deducted, bool Idempotent, bool Overage = false);

public sealed record TopUpOutcome(string Status, long Balance, long Granted, bool Idempotent);

/// <summary>
/// A transfer reports both the source and destination balances from a single operation.
/// </summary>
public sealed record TransferOutcome(string Status, long SourceBalance, long DestinationBalance,
    long Transferred, bool Idempotent);

/// <summary>Per-pool spend/balance line for tenant-wide credit reporting.</summary>
public record PoolUsageLine(Guid PoolId, string LicenseId, string Product, string Name, string? Unit,
    long Granted, long Consumed, long Balance);

public sealed record ConsumeOutcome(string Status, Guid? PoolId, string Action, long Credits, long Quantity,
    long Total, long Balance, bool Idempotent, string? Unit = null);

/// <summary>One period of an owner-only credit report.</summary>
public sealed record UsageBucket(string Period, long Granted, long Consumed, long Net);

public sealed record UsageAnomaly(string Kind, string Detail, DateTime At);

/// <summary>
/// The report pairs overall totals and the balance with per-period buckets, a RangeNet figure, and
/// any anomalies found within the From–To range.
/// </summary>
public sealed record UsageReport(long Granted, long Consumed, long Net, long Balance, long RangeNet,
    DateTime From, DateTime To, string Bucket, List<UsageBucket> Buckets, List<UsageAnomaly> Anomalies);
