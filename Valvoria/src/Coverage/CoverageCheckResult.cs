/*
 * Holds the immutable outcome of a coverage check, created only through the static factories so
 * each status comes with a matching reason and newest-covered version. Only NotCovered takes a
 * caller-supplied reason; the others fix it at None.
 */
namespace Valvoria.Coverage;

public sealed class CoverageCheckResult
{
    public CoverageCheckStatus Status { get; }
    public NotCoveredReason Reason { get; }
    /// <summary>
    /// Always null for NotConfigured and offline results; Covered and NotCovered pass the caller's
    /// value through.
    /// </summary>
    public SemVer? NewestCovered { get; }
    /// <summary>
    /// Defaults to false in Covered and NotConfigured; NotCovered and UnavailableOffline require
    /// the caller to pass it.
    /// </summary>
    public bool Refreshed { get; }
    /// <summary>
    /// NotConfigured counts as covered, so an unconfigured licence never blocks an update.
    /// </summary>
    public bool IsCovered => Status == CoverageCheckStatus.Covered || Status == CoverageCheckStatus.NotConfigured;

    /// <summary>
    /// Private, so a result can only come from the factories below.
    /// </summary>
    private CoverageCheckResult(CoverageCheckStatus status, NotCoveredReason reason, SemVer? newestCovered, bool refreshed)
    { Status = status; Reason = reason; NewestCovered = newestCovered; Refreshed = refreshed; }

    public static CoverageCheckResult Covered(SemVer? newestCovered, bool refreshed = false)
        => new(CoverageCheckStatus.Covered, NotCoveredReason.None, newestCovered, refreshed);
    public static CoverageCheckResult NotConfigured(bool refreshed = false)
        => new(CoverageCheckStatus.NotConfigured, NotCoveredReason.None, null, refreshed);
    public static CoverageCheckResult NotCovered(NotCoveredReason reason, SemVer? newestCovered, bool refreshed)
        => new(CoverageCheckStatus.NotCovered, reason, newestCovered, refreshed);
    /// <summary>
    /// Offline carries no reason and no newest-covered version.
    /// </summary>
    public static CoverageCheckResult UnavailableOffline(bool refreshed)
        => new(CoverageCheckStatus.UnavailableOffline, NotCoveredReason.None, null, refreshed);
}
