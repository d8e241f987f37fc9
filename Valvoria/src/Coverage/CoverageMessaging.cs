/*
 * Turns a coverage check outcome into user-facing text and a suggested action, and sums up a
 * licence's grants in one sentence. Build picks a template key from the status, the reason and
 * whether a newest covered version is known. It prefers a caller override to the built-in text,
 * fills the placeholders from Context and the options, and adds the action's URL and label.
 * StatusSentence works from the grants alone, splitting them into version lines and a release-date
 * horizon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valvoria.Coverage;

/// <summary>
/// Turning a coverage outcome into a short human message shown above the update prompt.
/// Pure computation; nothing here touches IO or UI.
/// </summary>
public static class CoverageMessaging
{
    /// <summary>
    /// Per-message placeholder values; anything left unset renders as empty text, or as major 0 in
    /// the {line} text.
    /// </summary>
    public sealed class Context
    {
        public string Version { get; set; } = "";
        /// <summary>Major version of the version line the release belongs to (e.g. 18 for "Product 18").</summary>
        public int? LineMajor { get; set; }
        public DateTime? BoundaryDate { get; set; }
        public string? NewestCovered { get; set; }
    }

    /// <summary>
    /// These keys select the templates below and are also the keys callers use in
    /// TemplateOverrides.
    /// </summary>
    public const string KeyWindowLapsedRegistry = "window-lapsed-registry";
    public const string KeyWindowLapsed = "window-lapsed";
    public const string KeyOutsideRangeRegistry = "outside-range-registry";
    public const string KeyOutsideRange = "outside-range";
    public const string KeyOffline = "offline";

    private static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        [KeyWindowLapsedRegistry] = "This version ({version}) was released after your {updatesTerm} ended on {date}. You can keep using {newestCovered}. Renew to use {version}.",
        [KeyWindowLapsed] = "This version ({version}) was released after your {updatesTerm} ended on {date}. Renew to use {version}.",
        [KeyOutsideRangeRegistry] = "This version ({version}) isn't included in your {line} license. You can keep using {newestCovered}. Upgrade to use {version}.",
        [KeyOutsideRange] = "This version ({version}) isn't included in your {line} license. Upgrade to use {version}.",
        [KeyOffline] = "{product} couldn't confirm that your license includes this version while offline. Connect to the internet, or import an updated license file from {vendor}.",
    };

    public static CoverageMessage Build(CoverageCheckStatus status, NotCoveredReason reason, Context? ctx, CoverageMessageOptions? opts)
    {
        opts ??= new CoverageMessageOptions();
        ctx ??= new Context();
        // A known newest covered version switches to the Registry templates, which add that the
        // user can keep using it.
        var hasRegistryVersion = !string.IsNullOrEmpty(ctx.NewestCovered);

        string key;
        CoverageAction action;
        switch (status)
        {
            case CoverageCheckStatus.NotCovered:
                // Any NotCovered reason other than WindowLapsed is treated as outside the licensed
                // range and offers an upgrade.
                if (reason == NotCoveredReason.WindowLapsed)
                {
                    key = hasRegistryVersion ? KeyWindowLapsedRegistry : KeyWindowLapsed;
                    action = CoverageAction.Renew;
                }
                else
                {
                    key = hasRegistryVersion ? KeyOutsideRangeRegistry : KeyOutsideRange;
                    action = CoverageAction.Upgrade;
                }
                break;
            case CoverageCheckStatus.UnavailableOffline:
                key = KeyOffline;
                action = CoverageAction.ImportLicenseFile;
                break;
            // Other statuses need no message: empty text and no action.
            default:
                return new CoverageMessage("", CoverageAction.None, null, null);
        }

        // For WindowLapsed with Version 19.0.0, NewestCovered 18.4.2 and default options, the text
        // begins "This version (19.0.0) was released after your updates ended on".
        var text = Substitute(
            opts.TemplateOverrides.TryGetValue(key, out var over) && !string.IsNullOrEmpty(over) ? over! : Defaults[key],
            ctx, opts);
        var (url, label) = Resolve(action, opts);
        return new CoverageMessage(text, action, url, label);
    }

    /// <summary>One-line description of what the license covers.</summary>
    /// <remarks>
    /// Date-less grants with a minimum version are reported as version lines; grants with dates are grouped and reported as a time horizon.
    /// If both kinds are present we combine them into a single sentence, e.g.:
    ///   <c>Your license covers all Product 17 and Product 18 versions, plus any version released through 31 Dec 2027.</c>
    /// </remarks>
    public static string StatusSentence(IReadOnlyList<Grant> grants, bool isNotConfigured, CoverageMessageOptions? opts)
    {
        opts ??= new CoverageMessageOptions();
        // A not-configured licence or an empty grant list has nothing to describe, so the result
        // is the empty string.
        if (isNotConfigured || grants is null || grants.Count == 0) return "";
        // A grant with neither a version range nor dates is unrestricted, so it decides the whole
        // sentence.
        foreach (var g in grants) if (g.Versions is null && g.Dates.Count == 0) return "Your license covers every version.";

        // Only date-less grants with a minimum version add a line, keyed by that minimum's major;
        // the sorted set keeps lines ascending and drops duplicate majors.
        var lines = new SortedSet<int>();
        foreach (var g in grants)
            if (g.Dates.Count == 0 && g.Versions?.MinInclusive is { } minVer)
                lines.Add(minVer.Major);

        // One open-ended interval makes the horizon "every version released so far" whatever the
        // other end dates are; otherwise the latest end date is used.
        var anyTimebox = false; var anyOpenTimebox = false; CalendarDate? maxTimeboxTo = null;
        foreach (var g in grants)
            foreach (var di in g.Dates)
            {
                anyTimebox = true;
                if (di.ToInclusive is null) { anyOpenTimebox = true; continue; }
                if (maxTimeboxTo is null || di.ToInclusive.Value > maxTimeboxTo.Value)
                    maxTimeboxTo = di.ToInclusive.Value;
            }

        string vers = "";
        var verList = new List<string>();
        foreach (var l in lines) verList.Add(LineForMajor(l, opts));
        vers = string.Join(" and ", verList);

        var timeHorizon = anyOpenTimebox
            ? "every version released so far"
            : maxTimeboxTo is { } d ? "any version released through " + opts.FormatDate(new DateTime(d.Year, d.Month, d.Day)) : "";

        // With one date-less grant from 17.0.0 and default options, this gives "Your license
        // covers all This app 17 versions."
        if (lines.Count > 0 && !anyTimebox) return $"Your license covers all {vers} versions.";
        if (lines.Count == 0 && anyTimebox)
        {
            return anyOpenTimebox
                ? "Your license covers every version released so far."
                : $"Your license covers {timeHorizon}.";
        }
        if (lines.Count > 0 && anyTimebox)
        {
            return $"Your license covers all {vers} versions, plus {timeHorizon}.";
        }
        // Reached when no grant has dates and none has a minimum version, for example grants with
        // only an upper bound.
        return "";
    }

    private static string LineForMajor(int major, CoverageMessageOptions opts)
        => opts.LineTemplate.Replace("{product}", opts.Product).Replace("{major}", major.ToString(CultureInfo.InvariantCulture));

    private static string Line(Context ctx, CoverageMessageOptions opts)
    {
        var major = ctx.LineMajor ?? 0;
        return opts.LineTemplate.Replace("{product}", opts.Product).Replace("{major}", major.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// {date} is formatted with FormatDate only when BoundaryDate is set, and is replaced by empty
    /// text otherwise.
    /// </summary>
    private static string Substitute(string template, Context ctx, CoverageMessageOptions opts)
        => template
            .Replace("{product}", opts.Product)
            .Replace("{vendor}", opts.Vendor)
            .Replace("{updatesTerm}", opts.UpdatesTerm)
            .Replace("{version}", ctx.Version)
            .Replace("{newestCovered}", ctx.NewestCovered ?? "")
            .Replace("{date}", ctx.BoundaryDate is { } d ? opts.FormatDate(d) : "")
            .Replace("{line}", Line(ctx, opts));

    /// <summary>
    /// The two download actions carry a URL but no label, and None gives neither.
    /// </summary>
    private static (string? Url, string? Label) Resolve(CoverageAction action, CoverageMessageOptions opts) => action switch
    {
        CoverageAction.Renew => (opts.RenewUrl, opts.RenewLabel),
        CoverageAction.Upgrade => (opts.UpgradeUrl, opts.UpgradeLabel),
        CoverageAction.DownloadCovered => (opts.DownloadCoveredUrl, null),
        CoverageAction.DownloadCurrent => (opts.DownloadCurrentUrl, null),
        CoverageAction.ImportLicenseFile => (opts.ImportLicenseFileUrl, opts.ImportLicenseFileLabel),
        _ => (null, null),
    };
}
