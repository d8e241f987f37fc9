namespace Valvoria.IssuingService.Services;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Shared provider webhook signature primitive. Provider routes verify the same way —
/// HMAC-SHA256 of the raw body, lowercase-hex, compared in constant time — so it lives here
/// rather than duplicated per route.
/// </summary>
public static class WebhookSignature
{
    /// <summary>HMAC-SHA256 over the raw body as UTF-8, lowercase-hex encoded.</summary>
    public static string Compute(string secret, string body)
    {
        // The secret's UTF-8 bytes are the key, and the body must be the exact raw text;
        // re-serialized JSON produces a different hash.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var digest = h.ComputeHash(Encoding.UTF8.GetBytes(body));
        var sb = new StringBuilder(digest.Length * 2);
        foreach (var b in digest) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>Compare the provided hex signature against the expected one in constant time.</summary>
    public static bool Verify(string secret, string body, string providedHex)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(providedHex)) return false;
        byte[] sig = Encoding.UTF8.GetBytes(Compute(secret, body));
        // Trimming and lower-casing lets uppercase hex from the provider match.
        byte[] got = Encoding.UTF8.GetBytes(providedHex.Trim().ToLowerInvariant());
        // The hex text is compared, not the raw digest. An expected value is always 64 bytes, so
        // the length check reveals nothing beyond that.
        return sig.Length == got.Length && CryptographicOperations.FixedTimeEquals(sig, got);
    }
}
