using System;
using System.Collections.Generic;

namespace Valvoria.Coverage;

/// <summary>In-memory read of a coverage block with update-eligibility evaluation. Thread-safe (immutable).</summary>
public sealed class CoverageInfo
{
    private readonly CoverageSet? _set;

    /// <summary>
    /// Shared instance with no set: Available is false, Mode reads Unenforced and Grants is empty.
    /// </summary>
    public static CoverageInfo Unavailable { get; } = new();
    public bool Available => _set is not null;
    public bool IsNotConfigured => _set?.IsNotConfigured ?? false;
    public CoverageMode Mode => _set?.Mode ?? CoverageMode.Unenforced;
    public IReadOnlyList<Grant> Grants => _set?.Grants ?? Array.Empty<Grant>();
    public long Seq { get; }

    /// <summary>
    /// Latest end date (UTC midnight) of the grants' date intervals; <c>null</c> when no grant has dates
    /// or any date interval is open-ended. Informational only — use <see cref="Decide"/> with the app's
    /// actual entitlement date to check coverage.
    /// </summary>
    public DateTime? SupportUntilUtc { get; }

    private CoverageInfo()
    {
    }

    private CoverageInfo(CoverageSet set, long seq)
    {
        _set = set;
        Seq = seq;
        SupportUntilUtc = DeriveSupportUntil(set);
    }

    public static CoverageInfo From(CoverageBlockContent content) => new(content.Coverage, content.Seq);

    /// <summary>Decide whether the release with the given (SemVer Major.Minor.Patch) version and release <paramref name="entitlementDate"/> is covered (see <see cref="CoverageEvaluator.Evaluate"/>).</summary>
    public CoverageDecision Decide(SemVer version, CalendarDate entitlementDate, string? channel = null)
        => CoverageEvaluator.Evaluate(_set, version, entitlementDate, channel);

    /// <summary>
    /// Any open-ended interval means no end date, even if others have one; e.g. ends 2026-03-31 and
    /// 2027-06-30 give 2027-06-30 00:00 UTC.
    /// </summary>
    private static DateTime? DeriveSupportUntil(CoverageSet set)
    {
        CalendarDate? maxTo = null;
        var anyDates = false;
        var anyOpen = false;
        foreach (var g in set.Grants)
            foreach (var di in g.Dates)
            {
                anyDates = true;
                if (di.ToInclusive is null) { anyOpen = true; continue; }
                if (maxTo is null || di.ToInclusive.Value > maxTo.Value) maxTo = di.ToInclusive.Value;
            }
        if (!anyDates || anyOpen || maxTo is null) return null;
        var d = maxTo.Value;
        return new DateTime(d.Year, d.Month, d.Day, 0, 0, 0, DateTimeKind.Utc);
    }
}
