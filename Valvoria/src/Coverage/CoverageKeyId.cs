/*
 * Derives a block's key id from a base64 SPKI key; invalid base64 throws FormatException.
 */
using System;
using System.Security.Cryptography;

namespace Valvoria.Coverage;

public static class CoverageKeyId
{
    /// <summary>
    /// kid = base64url(first 16 bytes of SHA-256(SPKI DER)).
    /// </summary>
    public static string FromSpkiBase64(string spkiBase64)
    {
        var der = Convert.FromBase64String(spkiBase64);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(der);
        var truncated = new byte[16];
        Array.Copy(hash, truncated, 16);
        // Sixteen bytes encode to 24 Base64 characters ending in "==", so trimming leaves a
        // 22-character kid.
        return Base64Url.Encode(truncated);
    }
}
