/*
 * Parses and orders plain three-part release versions. TryParse is the strict gate: it accepts
 * only text like "2.5.0" and otherwise returns false with default (0.0.0). Parse wraps TryParse
 * into a nullable result. Comparison runs Major, then Minor, then Patch as integers. Every
 * relational operator goes through CompareTo, so equality and ordering always agree.
 */
using System;
using System.Globalization;

namespace Valvoria.Coverage;

/// <summary>A release version <c>Major.Minor.Patch</c> (no pre-release or build part), ordered numerically.</summary>
public readonly struct SemVer : IEquatable<SemVer>, IComparable<SemVer>
{
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    public SemVer(int major, int minor, int patch)
    {
        if (major < 0 || minor < 0 || patch < 0) throw new ArgumentOutOfRangeException(nameof(major), "Version parts must be non-negative.");
        Major = major; Minor = minor; Patch = patch;
    }

    /// <summary>Strict parse: exactly three dot-separated decimal numbers, no leading zeros, no whitespace or prefix.</summary>
    public static bool TryParse(string? text, out SemVer version)
    {
        version = default;
        if (string.IsNullOrEmpty(text)) return false;
        var parts = text.Split('.');
        if (parts.Length != 3) return false;
        var n = new int[3];
        for (var i = 0; i < 3; i++)
        {
            var p = parts[i];
            // Empty parts such as "1..2" fail. A leading zero fails only when more digits follow,
            // so "0" passes and "01" does not.
            if (p.Length == 0 || (p.Length > 1 && p[0] == '0')) return false;
            // Only ASCII 0–9 pass this loop, so signs, spaces and other digit characters are
            // refused before int.TryParse sees them.
            foreach (var c in p) if (c < '0' || c > '9') return false;
            // Digit strings beyond int range, such as "2147483648", fail here, so the result is
            // false rather than an exception.
            if (!int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
        }
        version = new SemVer(n[0], n[1], n[2]);
        return true;
    }

    /// <summary>The parsed version, or null when <paramref name="text"/> is not a strict version.</summary>
    public static SemVer? Parse(string? text) => TryParse(text, out var v) ? v : null;

    public int CompareTo(SemVer other)
    {
        // This is numeric order, not text order: 1.10.0 compares above 1.9.0 because Minor 10 is
        // greater than 9.
        var c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        return c != 0 ? c : Patch.CompareTo(other.Patch);
    }

    public bool Equals(SemVer other) => Major == other.Major && Minor == other.Minor && Patch == other.Patch;
    public override bool Equals(object? obj) => obj is SemVer v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");

    public static bool operator ==(SemVer a, SemVer b) => a.Equals(b);
    public static bool operator !=(SemVer a, SemVer b) => !a.Equals(b);
    public static bool operator <(SemVer a, SemVer b) => a.CompareTo(b) < 0;
    public static bool operator >(SemVer a, SemVer b) => a.CompareTo(b) > 0;
    public static bool operator <=(SemVer a, SemVer b) => a.CompareTo(b) <= 0;
    public static bool operator >=(SemVer a, SemVer b) => a.CompareTo(b) >= 0;
}
