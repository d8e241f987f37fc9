using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Valvoria.IssuingService.Services;

/// <summary>RSA sign/verify for credit blocks. The canonical form is shared by the issuer (signs) and every
/// verifying machine (verifies with the public key) — both sides must build the canonical string identically.
/// The public key verifies offline, so a tampered block is detectable without contacting the issuer.</summary>
public static class CreditBlockSigner
{
    /// <summary>
    /// Fields are pipe-joined with no escaping, so a tenant or machine id containing '|' could
    /// shift field boundaries. Null machine and expiry become empty fields. Dates use the
    /// round-trip "O" format, which includes the DateTimeKind, so issuer and verifier must pass the
    /// same kind.
    /// </summary>
    public static string Canonical(Guid blockId, string tenantId, Guid poolId, long amount, string? machineId,
        DateTime issuedUtc, DateTime? expiresUtc)
        => string.Join('|',
            "block", blockId.ToString("N"), tenantId, poolId.ToString("N"), amount.ToString(CultureInfo.InvariantCulture),
            machineId ?? "", issuedUtc.ToString("O"), expiresUtc?.ToString("O") ?? "");

    public static string Sign(string canonical, string privateKeyPkcs8Base64)
    {
        // Key material is imported per call and the RSA instance is disposed afterwards.
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        // SHA-256 with PKCS#1 v1.5 padding; Verify must use exactly the same pair.
        return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public static bool Verify(string canonical, string signatureBase64, string publicKeyBase64)
    {
        // Malformed base64 or key bytes make this return false instead of throwing.
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(signatureBase64),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
