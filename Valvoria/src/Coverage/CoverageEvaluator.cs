using System;

namespace Valvoria.Coverage;

/// <summary>The answer for one version on one entitlement date.</summary>
public sealed class CoverageDecision
{
    public CoverageStatus Status { get; }
    public NotCoveredReason Reason { get; }
    /// <summary>The newest covered release when known; the SDK has no release registry, so its own evaluator leaves it null.</summary>
    public SemVer? NewestCovered { get; }
    public CoverageDecision(CoverageStatus status, NotCoveredReason reason = NotCoveredReason.None, SemVer? newestCovered = null)
    { Status = status; Reason = reason; NewestCovered = newestCovered; }
}

/// <summary>Pure coverage evaluation of a <see cref="CoverageSet"/>.</summary>
public static class CoverageEvaluator
{
    /// <summary>
    /// No set → Unavailable; not configured → NotConfigured; unenforced → Covered; a recognised grant
    /// matching channel, version and date → Covered; otherwise NotCovered, with WindowLapsed when some
    /// grant covers the version but not the date, else OutsideVersionRange.
    /// </summary>
    public static CoverageDecision Evaluate(CoverageSet? set, SemVer version, CalendarDate entitlementDate, string? channel = null)
    {
        if (set is null) return new CoverageDecision(CoverageStatus.Unavailable);
        if (set.IsNotConfigured) return new CoverageDecision(CoverageStatus.NotConfigured);
        if (set.Mode == CoverageMode.Unenforced) return new CoverageDecision(CoverageStatus.Covered);

        var versionMatched = false;
        foreach (var g in set.Grants)
        {
            if (!g.Recognised) continue;
            if (g.Channel is not null && !string.Equals(g.Channel, channel, StringComparison.OrdinalIgnoreCase)) continue;
            if (g.Versions is not null && !g.Versions.Contains(version)) continue;
            versionMatched = true;
            if (g.Dates.Count == 0) return new CoverageDecision(CoverageStatus.Covered);
            foreach (var d in g.Dates)
                if (d.Contains(entitlementDate)) return new CoverageDecision(CoverageStatus.Covered);
        }
        return new CoverageDecision(CoverageStatus.NotCovered,
            versionMatched ? NotCoveredReason.WindowLapsed : NotCoveredReason.OutsideVersionRange);
    }
}
