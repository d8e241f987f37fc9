using System.Net.Mail;

namespace Valvoria.IssuingService.Services;

/// <summary>Canonicalizes an email for LICENSE IDENTITY: lowercase, trimmed, and "+tag" stripping on the LOCAL PART only.
/// Used for trial-duplicate detection, NEVER to alter the address a message is delivered to.</summary>
public static class EmailIdentity
{
    public static string Canonical(string raw)
    {
        var e = (raw ?? string.Empty).Trim().ToLowerInvariant();
        int at = e.LastIndexOf('@');
        // With several '@', the last one splits, so everything before it counts as the local part.
        if (at <= 0) return e; // no local part or no '@' → leave as-is.
        var local = e[..at];
        int plus = local.IndexOf('+');
        if (plus > 0) local = local[..plus]; // strip "+tag" (user.name+x@gmail → user.name@gmail).
        return local + e[at..];              // (Gmail dot-drop skipped: issuer also serves corporate/custom domains).
    }
}
