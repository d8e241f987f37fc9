/*
 * Holds a build's coverage metadata: version, entitlement date, channel, build expiry and whether
 * coverage is required. Values come from Of or from AssemblyMetadata attributes whose keys start
 * with KeyPrefix. FromAssembly looks up each key and leaves any absent or unparseable value null.
 * A null assembly, like None, gives an instance with nothing set.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace Valvoria.Coverage;

/// <summary>
/// Build-time constants stamped into every build for coverage-aware apps.
/// <see cref="None"/> = none configured. Stamped via assembly metadata on the host:
/// <c>&lt;ItemGroup&gt;&lt;AssemblyMetadata Include="Valvoria.Coverage.EntitlementDate" Value="2026-06-16" /&gt;&lt;/ItemGroup&gt;</c>.
/// </summary>
public sealed class CoverageBuildInfo
{
    public const string KeyPrefix = "Valvoria.Coverage.";

    public string? Version { get; }
    public CalendarDate? EntitlementDate { get; }
    public string? Channel { get; }
    public DateTime? BuildExpiryUtc { get; }
    public bool RequireCoverage { get; }
    /// <summary>
    /// True when any value is set; RequireCoverage counts only when true.
    /// </summary>
    public bool HasMetadata => Version is not null || EntitlementDate is not null || Channel is not null || BuildExpiryUtc is not null || RequireCoverage;

    private CoverageBuildInfo(string? version, CalendarDate? entitlementDate, string? channel, DateTime? buildExpiryUtc, bool requireCoverage)
    {
        Version = version; EntitlementDate = entitlementDate; Channel = channel;
        BuildExpiryUtc = buildExpiryUtc; RequireCoverage = requireCoverage;
    }

    public static CoverageBuildInfo Of(
        string? version,
        string? entitlementDate = null,
        string? channel = null,
        bool requireCoverage = false,
        DateTime? buildExpiryUtc = null)
        => new(version,
               CalendarDate.TryParse(entitlementDate, out var d) ? d : (CalendarDate?)null,
               channel, buildExpiryUtc, requireCoverage);

    /// <summary>Read the stamped metadata from an assembly (null assembly → <see cref="None"/>).</summary>
    public static CoverageBuildInfo FromAssembly(Assembly? assembly)
    {
        if (assembly is null) return None;
        // Returns the first attribute whose key matches exactly and whose value is not blank, so
        // an empty or whitespace value is treated as absent.
        string? At(string key)
        {
            var name = KeyPrefix + key;
            foreach (var a in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (string.Equals(a.Key, name, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(a.Value))
                    return a.Value;
            return null;
        }

        var v = At("Version");
        var channel = At("Channel");
        var ed = CalendarDate.TryParse(At("EntitlementDate"), out var d) ? d : (CalendarDate?)null;
        // A timestamp without an offset is read as UTC, one with an offset is converted to UTC,
        // and invalid text gives null.
        var expiry = DateTime.TryParse(At("BuildExpiryUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var x) ? x : (DateTime?)null;
        // Only the text "true", in any casing, enables it; any other value, or none, leaves it
        // false.
        var require = string.Equals(At("RequireCoverage"), "true", StringComparison.OrdinalIgnoreCase);
        return new CoverageBuildInfo(v, ed, channel, expiry, require);
    }

    /// <summary>The running app's own build metadata (entry assembly, else calling assembly).</summary>
    public static CoverageBuildInfo Current
        => FromAssembly(Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());

    public static CoverageBuildInfo None { get; } = new(null, null, null, null, false);
}
