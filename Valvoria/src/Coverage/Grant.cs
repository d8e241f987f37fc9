using System;
using System.Collections.Generic;

namespace Valvoria.Coverage;

/// <summary>Versions <c>[MinInclusive, MaxExclusive)</c>; a null end is open.</summary>
public sealed class VersionRange
{
    public SemVer? MinInclusive { get; }
    public SemVer? MaxExclusive { get; }
    public VersionRange(SemVer? minInclusive, SemVer? maxExclusive) { MinInclusive = minInclusive; MaxExclusive = maxExclusive; }

    public bool Contains(SemVer v) =>
        (MinInclusive is not { } min || v >= min) && (MaxExclusive is not { } max || v < max);
}

/// <summary>Days <c>[FromInclusive, ToInclusive]</c>; a null end is open.</summary>
public sealed class DateInterval
{
    public CalendarDate? FromInclusive { get; }
    public CalendarDate? ToInclusive { get; }
    public DateInterval(CalendarDate? fromInclusive, CalendarDate? toInclusive) { FromInclusive = fromInclusive; ToInclusive = toInclusive; }

    public bool Contains(CalendarDate d) =>
        (FromInclusive is not { } from || d >= from) && (ToInclusive is not { } to || d <= to);
}

/// <summary>
/// One coverage grant: the versions (null: any), the entitlement dates (empty: any) and the channel
/// (null: any) it covers. A grant that is not <see cref="Recognised"/> covers nothing.
/// </summary>
public sealed class Grant
{
    public VersionRange? Versions { get; }
    public IReadOnlyList<DateInterval> Dates { get; }
    public string? Channel { get; }
    public GrantReason Reason { get; }
    public string? SourceRef { get; }
    public bool Recognised { get; }

    public Grant(VersionRange? versions, IReadOnlyList<DateInterval>? dates, string? channel,
        GrantReason reason, string? sourceRef, bool recognised)
    {
        Versions = versions;
        Dates = dates ?? Array.Empty<DateInterval>();
        Channel = channel;
        Reason = reason;
        SourceRef = sourceRef;
        Recognised = recognised;
    }

    /// <summary>A grant of a kind this engine does not know; kept for round-trips, never covers.</summary>
    public static Grant Unknown() => new(null, null, null, GrantReason.Other, null, recognised: false);
}
