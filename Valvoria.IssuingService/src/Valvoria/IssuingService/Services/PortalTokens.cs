/*
 * Signs and checks short-lived portal tokens that bind a lower-cased email and a tenant id to an
 * expiry time, using HMAC-SHA256 under a caller-supplied secret. Issue and TryVerify must be given
 * the same secret. A token verifies only while its expiry is later than the nowUtc passed in.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valvoria.IssuingService.Services;

/// <summary>End-user portal tokens/cookies: "&lt;base64url(email|tenantId|expiryUnix)&gt;.&lt;hmac-hex&gt;".</summary>
public static class PortalTokens
{
    public static string Issue(string email, string tenantId, string secret, DateTime nowUtc, int ttlMinutes = 30)
    {
        // nowUtc should have Kind Utc. With the default 30 minutes, 12:00 UTC gives the Unix
        // seconds for 12:30 UTC.
        var exp = new DateTimeOffset(nowUtc.AddMinutes(ttlMinutes)).ToUnixTimeSeconds();
        // The email is normalized, so " Bob@X " and "bob@x" give identical tokens. A '|' inside
        // either field would break the three-part split in TryVerify.
        var raw = email.Trim().ToLowerInvariant() + "|" + tenantId + "|" + exp;
        var body = Base64Url(Encoding.UTF8.GetBytes(raw));
        return body + "." + Hmac(secret, body);
    }

    public static bool TryVerify(string? token, string secret, DateTime nowUtc, out string email, out string tenantId)
    {
        email = ""; tenantId = "";
        if (string.IsNullOrEmpty(token)) return false;
        var dot = token.IndexOf('.');
        // Rejects a token with no dot, with a leading dot (empty body), or with a trailing dot
        // (empty signature).
        if (dot <= 0 || dot == token.Length - 1) return false;
        var body = token[..dot];
        var sig = token[(dot + 1)..];
        var want = Hmac(secret, body);
        var a = Encoding.UTF8.GetBytes(sig);
        var b = Encoding.UTF8.GetBytes(want);
        // The signature is compared before the body is decoded. The expected value is lower-case
        // hex, so an upper-cased signature fails.
        if (a.Length != b.Length || !CryptographicOperations.FixedTimeEquals(a, b)) return false;
        string raw;
        try { raw = Encoding.UTF8.GetString(FromBase64Url(body)); } catch { return false; }
        var p = raw.Split('|');
        if (p.Length != 3 || !long.TryParse(p[2], out var exp)) return false;
        // Expiry is exclusive: a token whose expiry equals nowUtc is already rejected.
        if (DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime <= nowUtc) return false;
        email = p[0]; tenantId = p[1];
        return true;
    }

    private static string Hmac(string secret, string data)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The result is always 64 lower-case hex characters.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    }

    private static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        t = (t.Length % 4) switch { 2 => t + "==", 3 => t + "=", _ => t };
        return Convert.FromBase64String(t);
    }
}
