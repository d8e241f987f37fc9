using System;

namespace Valvoria.Licensing;

/// <summary>Maps a signed tier name onto an <see cref="Edition"/>.</summary>
public static class LicenseTier
{
    /// <summary>"enterprise…" → Enterprise, "free" → Free, anything else (including empty, signed as "pro") → Licensed.</summary>
    public static Edition ToEdition(string? tier)
    {
        var t = (tier ?? "").Trim();
        if (t.StartsWith("enterprise", StringComparison.OrdinalIgnoreCase)) return Edition.Enterprise;
        if (string.Equals(t, "free", StringComparison.OrdinalIgnoreCase)) return Edition.Free;
        return Edition.Licensed;
    }
}
