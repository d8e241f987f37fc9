using System;
using System.Security.Cryptography;
using Valvoria.Licensing;

namespace Valvoria.Signing;

/// <summary>
/// Offline license issuing: generates the issuer key pair and signs a <see cref="LicenseDocument"/>.
/// The signature is SHA-256 over the <see cref="CanonicalPayload"/> bytes with PKCS#1 v1.5.
/// </summary>
public static class LicenseSigner
{
    /// <summary>
    /// Used when the caller gives no size; RSA.Create throws for a size the platform does not
    /// support.
    /// </summary>
    public const int DefaultKeySizeBits = 2048;

    /// <summary>Generate an RSA key pair (SubjectPublicKeyInfo pub + PKCS#8 priv, base64).</summary>
    public static SigningKeyPair GenerateKeyPair(int keySizeBits = DefaultKeySizeBits)
    {
        // Both halves come from one key, so the pair always matches.
        using var rsa = RSA.Create(keySizeBits);
        var pub = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var priv = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey());
        return new SigningKeyPair(pub, priv);
    }

    /// <summary>
    /// Sign <paramref name="doc"/> with the PKCS#8 private key; sets and returns
    /// <see cref="LicenseDocument.Signature"/>.
    /// </summary>
    public static LicenseDocument Sign(LicenseDocument doc, string privateKeyPkcs8Base64)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));
        if (string.IsNullOrWhiteSpace(privateKeyPkcs8Base64))
            throw new ArgumentException("Private key is empty.", nameof(privateKeyPkcs8Base64));

        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        // Any field changed on doc after this call invalidates the signature, since only these
        // bytes are signed.
        var payload = CanonicalPayload.Build(doc);
        var sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The document is changed in place; the return value is the same instance that was passed
        // in.
        doc.Signature = Convert.ToBase64String(sig);
        return doc;
    }
}

/// <summary>SubjectPublicKeyInfo + PKCS#8 private key, both base64-encoded DER.</summary>
public sealed class SigningKeyPair
{
    public string PublicKeyBase64 { get; }
    public string PrivateKeyPkcs8Base64 { get; }
    public SigningKeyPair(string publicKeyBase64, string privateKeyPkcs8Base64)
    {
        PublicKeyBase64 = publicKeyBase64;
        PrivateKeyPkcs8Base64 = privateKeyPkcs8Base64;
    }
}
