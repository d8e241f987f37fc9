/*
 * Immutable records holding per-period usage totals and timestamped anomaly entries.
 */
namespace Valvoria.IssuingService.Services;

public sealed record UsageBucket(string Period, long Granted, long Consumed, long Balance);
public sealed record UsageAnomaly(string Type, string Detail, DateTime At);
