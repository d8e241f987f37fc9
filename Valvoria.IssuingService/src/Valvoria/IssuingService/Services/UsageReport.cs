/*
 * Holds usage totals for a From–To window, plus trend buckets and anomalies.
 */
namespace Valvoria.IssuingService.Services;

/// <summary>
/// Record equality compares the two lists by reference, not by contents.
/// </summary>
public sealed record UsageReport(long Entitled, long Consumed, long Delta, long Balance, long Forfeited, DateTime From, DateTime To, string Bucket, List<UsageBucket> Trend, List<UsageAnomaly> Anomalies);
