using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valvoria.Entitlements;

/// <summary>
/// The signed feature map of a license or lease. Values are <c>"true"</c> (a switch), an integer
/// (a count), or <c>"unlimited"</c>. Immutable.
/// </summary>
public sealed class EntitlementSet
{
    private readonly Dictionary<string, string> _values;

    public static EntitlementSet Empty { get; } = new(null);

    public EntitlementSet(IReadOnlyDictionary<string, string>? values)
    {
        _values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (values != null)
            foreach (var kv in values) _values[kv.Key] = kv.Value ?? "";
    }

    /// <summary>The raw value of <paramref name="feature"/>, or null when absent.</summary>
    public string? GetRaw(string feature) => _values.TryGetValue(feature, out var v) ? v : null;

    /// <summary>True for "true", "unlimited" or a positive count.</summary>
    public bool IsEnabled(string feature)
    {
        var v = GetRaw(feature)?.Trim();
        if (string.IsNullOrEmpty(v)) return false;
        if (string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "unlimited", StringComparison.OrdinalIgnoreCase))
            return true;
        return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0;
    }

    /// <summary>The count for <paramref name="feature"/>; <see cref="long.MaxValue"/> for "unlimited";
    /// <paramref name="fallback"/> when absent or not a count.</summary>
    public long GetLimit(string feature, long fallback = 0)
    {
        var v = GetRaw(feature)?.Trim();
        if (string.Equals(v, "unlimited", StringComparison.OrdinalIgnoreCase)) return long.MaxValue;
        return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
    }
}
