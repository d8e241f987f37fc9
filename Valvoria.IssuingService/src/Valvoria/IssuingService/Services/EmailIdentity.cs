namespace Valvoria.IssuingService.Services;

/// <summary>
/// Case-insensitive, with the plus-tag stripped. Gmail treats the +tag as part of the same inbox: without this you can mint
/// unlimited evaluations by appending +1, +2… to one address — and the cap keys on this email.
/// </summary>
public static class EmailIdentity
{
    public static string Canonical(string raw)
    {
        var e = (raw ?? string.Empty).Trim().ToLowerInvariant();
        var at = e.LastIndexOf('@');
        // With no '@', or '@' first, the trimmed lowercase input is returned unchanged.
        if (at <= 0) return e;
        var local = e[..at];
        var plus = local.IndexOf('+');
        if (plus <= 0) return e;
        return local[..plus] + e[at..];
    }
}
