using System;
using System.Security.Cryptography;

namespace Valvoria.Crypto;

/// <summary>
/// An issuer public key that verifies SHA-256 / RSA PKCS#1 v1.5 signatures, the scheme every
/// signer in <c>Valvoria.Signing</c> uses.
/// </summary>
public sealed class RsaPublicKey : IDisposable
{
    private readonly RSA _rsa;

    private RsaPublicKey(RSA rsa) { _rsa = rsa; }

    /// <summary>Import a base64 SubjectPublicKeyInfo (DER). Throws on bad base64 or a bad key.</summary>
    public static RsaPublicKey FromSubjectPublicKeyInfoBase64(string spkiBase64)
    {
        if (string.IsNullOrWhiteSpace(spkiBase64)) throw new ArgumentException("Public key is empty.", nameof(spkiBase64));
        var rsa = RSA.Create();
        try
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64.Trim()), out _);
            return new RsaPublicKey(rsa);
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }

    /// <summary>True when <paramref name="signature"/> is a valid signature over <paramref name="data"/>.</summary>
    public bool VerifySha256(byte[] data, byte[] signature)
    {
        if (data == null || signature == null || signature.Length == 0) return false;
        return _rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public void Dispose() => _rsa.Dispose();
}
