/*
 * Produces and checks RSA signatures over a pipe-joined text describing a credit block. Canonical
 * builds that text, Sign signs its UTF-8 bytes with SHA-256 and PKCS#1 v1.5 using a base64 PKCS#8
 * private key, and Verify checks it with a base64 SubjectPublicKeyInfo public key. Signer and
 * verifier must build the text from identical values, since any formatting difference changes the
 * signed bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valvoria.IssuingService.Services;

/// <summary>Signs credit-block documents with the issuing KP (RS256 / PKCS#1 v1.5).</summary>
public static class CreditBlockSigner
{
    /// <summary>Canonical string the KP signature covers.</summary>
    public static string Canonical(Guid blockId, string tenantId, Guid poolId, long amount,
                                   string? machineId, DateTime issuedUtc, DateTime? expiresUtc)
    {
        // The fields always come in the same order: GUIDs in "N" form (32 hex digits, no hyphens)
        // and dates in round-trip "O" form; a null machine id or expiry becomes an empty field, so
        // the text always has eight fields.
        return string.Join("|", new[]
        {
            "block", blockId.ToString("N"), tenantId, poolId.ToString("N"),
            amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            machineId ?? "", issuedUtc.ToString("O"),
            expiresUtc?.ToString("O") ?? ""
        });
    }

    public static string Sign(string canonical, string privateKeyPkcs8Base64)
    {
        using var rsa = RSA.Create();
        // A malformed key makes the import throw, and Sign lets that exception reach the caller.
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return Convert.ToBase64String(rsa.SignData(
            Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public static bool Verify(string canonical, string signatureBase64, string publicKeyBase64)
    {
        // Any failure, including bad base64 or a bad key, makes Verify return false instead of
        // throwing.
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(canonical),
                Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
