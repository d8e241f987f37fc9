using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Valvoria.Coverage;

namespace Valvoria.Signing;

/// <summary>
/// Offline signer for <see cref="CoverageBlock"/>. Signs the canonical payload bytes with
/// SHA-256 / RSA-PKCS1.
/// </summary>
public static class CoverageBlockSigner
{
    /// <summary>
    /// Build the canonical payload (block version 1) for the supplied fields, sign it with
    /// the PKCS#8 base64 private key, and return the envelope string a kernel can verify
    /// with the matching public key.
    /// </summary>
    public static string Sign(long seq, CoverageMode mode, bool notConfigured,
        string? licenseId, string? product, DateTime issuedUtc,
        IReadOnlyList<Grant> grants, string privateKeyPkcs8Base64)
    {
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        // The key id comes from the public half of the signing key itself, so it always names the
        // key that made the signature and can never disagree with it.
        var keyId = CoverageKeyId.FromSpkiBase64(Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        // The block version is fixed at 1 here; a different payload layout has to go through
        // SignRaw.
        var payload = CoverageBlock.BuildPayload(
            CoverageBlock.CurrentVersion, keyId, seq, mode, notConfigured,
            licenseId, product, issuedUtc, grants);
        // The same RSA instance that yielded the key id also signs, so key id and signature come
        // from one imported key.
        return SignBytes(payload, rsa);
    }

    /// <summary>
    /// Raw-bytes signing surface: signs caller-supplied canonical bytes and wraps them in an
    /// envelope.
    /// </summary>
    public static string SignRaw(byte[] payloadBytes, string privateKeyPkcs8Base64)
    {
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return SignBytes(payloadBytes, rsa);
    }

    /// <summary>
    /// Every coverage envelope is SHA-256 with PKCS#1 v1.5; a verifier must use the same hash and
    /// padding or no signature will check.
    /// </summary>
    private static string SignBytes(byte[] payload, RSA rsa)
    {
        var sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return CoverageBlock.BuildEnvelope(payload, sig);
    }
}
