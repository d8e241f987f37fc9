using System;
using System.Text;
using Valvoria.Crypto;

namespace Valvoria.NodeLock;

/// <summary>
/// Node-locking machine fingerprint. Each component is SHA-256-hashed with the fixed
/// salt <c>valvoria-node|v1|</c> and Base32-encoded (16 chars), then presented two ways:
/// the bound string (all component hashes, stored in a license) and <see cref="DisplayId"/>
/// (user-facing <c>KR-XXXX-XXXX-XXXX</c>).
/// </summary>
public sealed class MachineFingerprint
{
    private const string Prefix = "KRM1";
    private const string HashSalt = "valvoria-node|v1|";

    // Per-component salted-hash Base32 hashes (16 chars each), capture order.
    private readonly string[] _componentHashes;

    private MachineFingerprint(string[] componentHashes)
    {
        _componentHashes = componentHashes;
    }

    /// <summary>
    /// Compute a fingerprint for this machine. Throws <see cref="InvalidOperationException"/>
    /// when the component source returns no components.
    /// </summary>
    public static MachineFingerprint Current(IMachineComponents? components = null)
    {
        // Real OS components are used unless a test source is injected.
        var collected = (components ?? new RealMachineComponents()).Collect();
        if (collected == null || collected.Count == 0)
        {
            throw new InvalidOperationException("Machine component source returned no components.");
        }
        var hashes = new string[collected.Count];
        for (var i = 0; i < collected.Count; i++)
        {
            var kv = collected[i];
            // The key is hashed together with the value, so identical values under different keys
            // still produce distinct hashes.
            hashes[i] = Hashing.Base32(Hashing.Sha256(HashSalt + kv.Key + "|" + kv.Value), 16);
        }
        return new MachineFingerprint(hashes);
    }

    /// <summary>The bound-string form: <c>KRM1:H1:H2:...</c> (preserved components).</summary>
    public string ToBoundString()
    {
        var b = new StringBuilder(Prefix).Append(':');
        for (var i = 0; i < _componentHashes.Length; i++)
        {
            if (i > 0) b.Append(':');
            b.Append(_componentHashes[i]);
        }
        return b.ToString();
    }

    /// <summary>Human-serial form: <c>KR-XXXX-XXXX-XXXX</c>.</summary>
    public string DisplayId
    {
        get
        {
            var hash = Hashing.Sha256(Prefix + ":" + string.Join(":", _componentHashes));
            var token = Hashing.Base32(hash, 12);
            return "KR-" + Hashing.Group(token, 4);
        }
    }

    private static string[] ParseBound(string? bound)
    {
        if (string.IsNullOrEmpty(bound))
            throw new FormatException("Empty machine fingerprint.");
        // Splits on ':', so component hashes must never contain ':'; the Base32 output satisfies
        // this.
        var parts = bound.Split(':');
        if (parts.Length < 2 || parts[0] != Prefix)
            throw new FormatException("Unrecognized machine fingerprint format.");
        var hashes = new string[parts.Length - 1];
        Array.Copy(parts, 1, hashes, 0, hashes.Length);
        return hashes;
    }

    /// <summary>
    /// Tolerance-based match: true when <paramref name="boundString"/> matches this machine within
    /// <paramref name="tolerance"/> drifted components. Component 0 is required exact; malformed
    /// input is treated as a mismatch.
    /// </summary>
    public bool Matches(string? boundString, int tolerance = 1)
    {
        string[] bound;
        try { bound = ParseBound(boundString); }
        catch (FormatException) { return false; }

        // This guards index 0 below; ParseBound always returns at least one element.
        if (bound.Length == 0 || _componentHashes.Length == 0) return false;
        // Component 0 (the machine guid) has no tolerance; a mismatch here fails regardless of
        // tolerance.
        if (!string.Equals(bound[0], _componentHashes[0], StringComparison.Ordinal)) return false;

        // Index 0 was already checked exactly, so the loop starts at 1.
        var shared = Math.Min(bound.Length, _componentHashes.Length);
        var drift = 0;
        for (var i = 1; i < shared; i++)
        {
            if (!string.Equals(bound[i], _componentHashes[i], StringComparison.Ordinal)) drift++;
        }
        drift += Math.Abs(bound.Length - _componentHashes.Length); // missing or extra components count as drift
        // Example: 3 bound components against 3 live ones with one differing gives drift 1, which
        // passes at the default tolerance of 1.
        return drift <= tolerance;
    }

    /// <summary>One-shot: does the bound machine match this machine within <paramref name="tolerance"/>?</summary>
    public static bool CurrentMatches(string? boundString, int tolerance = 1,
        IMachineComponents? components = null) =>
        Current(components).Matches(boundString, tolerance);
}
