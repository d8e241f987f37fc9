using System;
using System.Collections.Generic;
using Valvoria.Coverage;

namespace Valvoria.IssuingService.Coverage
{
    /// <summary>
    /// A coverage policy: a <see cref="CoveragePreset"/> plus its parameters.
    /// Expanded into concrete grants at issuance by <see cref="CoveragePresets.Expand"/>.
    /// </summary>
    public sealed record CoveragePolicy(
        CoveragePreset Preset,
        int? Major = null,
        int? PeriodMonths = null,
        string? Channel = null);


    /// <summary>
    /// Expands a <see cref="CoveragePolicy"/> into the concrete grants it names at issuance time.
    /// The expansion is done on the ISSUER,
    /// which signs real grants into the signed manifest — what the client verifies is those grants,
    /// never the preset name.
    /// </summary>
    public static class CoveragePresets
    {
        /// <summary>
        /// Expands the policy using the issue date (UTC) for any calendar window. Each window runs
        /// from the issue date inclusive to issueDate + periodMonths — a period's END doubles as the
        /// ledger's derived supportUntil.
        /// </summary>
        public static IReadOnlyList<CoverageService.GrantInput> Expand(CoveragePolicy policy, DateTime issueDateUtc)
        {
            // Only the UTC calendar day is kept. An issue at 23:30 UTC on 31 Jan still starts the
            // window on 31 Jan.
            var issue = new CalendarDate(issueDateUtc.Year, issueDateUtc.Month, issueDateUtc.Day);
            // The channel is normalized the same way as in GrantFromRequest, so a blank value
            // means no channel restriction.
            var channel = string.IsNullOrWhiteSpace(policy.Channel) ? null : policy.Channel!.Trim();
            switch (policy.Preset)
            {
                case CoveragePreset.Lifetime:
                    // A Lifetime grant has no version range, no dates and no channel restriction
                    // beyond the optional one.
                    return new[] { Grant(null, null, null, channel) };
                case CoveragePreset.UpdatesForPeriod:
                    return new[] { Grant(null, null, Window(issue, RequirePeriod(policy)), channel) };
                case CoveragePreset.OneMajor:
                {
                    var major = RequireMajor(policy);
                    // The upper bound is exclusive, so major 3 gives [3.0.0, 4.0.0), which covers
                    // every 3.x.y and excludes 4.0.0.
                    return new[] { Grant($"{major}.0.0", $"{major + 1}.0.0", null, channel) };
                }
                case CoveragePreset.OneMajorPlusUpgradeProtection:
                {
                    var major = RequireMajor(policy);
                    var period = RequirePeriod(policy);
                    // Two independent grants are needed here. The major grant has no dates and
                    // stays forever. The period grant covers any version until the window closes.
                    return new[]
                    {
                        Grant($"{major}.0.0", $"{major + 1}.0.0", null, channel),
                        Grant(null, null, Window(issue, period), channel),
                    };
                }
                case CoveragePreset.Subscription:
                // The fallback variant yields the same grants as Subscription. The grants carry no
                // fallback flag.
                case CoveragePreset.SubscriptionWithFallback:
                    return new[] { Grant(null, null, Window(issue, RequirePeriod(policy)), channel) };
                default:
                    // This is reached only for a preset value outside the declared enum members,
                    // for example one cast from an int.
                    throw new ArgumentOutOfRangeException(nameof(policy), $"unknown coverage preset {policy.Preset}");
            }
        }

        private static CoverageService.GrantInput Grant(string? min, string? maxExcl, IReadOnlyList<DateInterval>? dates, string? channel)
            => new(min, maxExcl, dates, channel, GrantReason.Other, null);

        private static IReadOnlyList<DateInterval> Window(CalendarDate from, int months)
        {
            // AddMonths clamps to the end of the month. For example, 31 Jan plus 1 month ends on
            // 28 or 29 Feb, and 15 Mar plus 12 months ends on 15 Mar of the next year.
            var end = new DateTime(from.Year, from.Month, from.Day, 0, 0, 0, DateTimeKind.Utc).AddMonths(months);
            // The end is stored as toInclusive, so the anniversary day itself is still covered.
            return new[] { new DateInterval(from, new CalendarDate(end.Year, end.Month, end.Day)) };
        }

        /// <summary>
        /// Zero is accepted, so major 0 gives [0.0.0, 1.0.0). A negative major is rejected.
        /// </summary>
        private static int RequireMajor(CoveragePolicy p)
            => p.Major is { } m && m >= 0 ? m
                : throw new ArgumentException($"preset {p.Preset} requires a major version");

        /// <summary>
        /// A period of zero or less is rejected, because it would produce a window that ends on or
        /// before its start.
        /// </summary>
        private static int RequirePeriod(CoveragePolicy p)
            => p.PeriodMonths is { } m && m > 0 ? m
                : throw new ArgumentException($"preset {p.Preset} requires a positive periodMonths");
    }

    /// <summary>
    /// A coverage error that carries its wire error code (see <see cref="CoverageError"/>), so the
    /// issuing API maps a policy violation to a 400 <c>{ error, message }</c> rejection.
    /// </summary>
    public sealed class CoverageException(CoverageError error, string message) : Exception(message)
    {
        public CoverageError Error { get; } = error;
    }
}
