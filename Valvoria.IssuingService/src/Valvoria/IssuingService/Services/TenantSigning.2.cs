using System.Security.Cryptography;
using System.Text;
using Valvoria.Signing;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Chave de assinatura POR TENANT, cifrada em repouso com a KEK mestre e BACKWARD-COMPATIBLE:
/// valores sem prefixo seguem inalterados. O que o tenant registra passa a carregar a chave de assinatura.
/// Formato (texto opaco, não usado em igualdade no storage): <c>enc:</c> + base64(nonce||ct||tag),
/// AES-GCM sem AAD; ou <c>raw:</c> + base64 (só sem KEK configurada).
/// </summary>
public static class TenantSigning
{
    private const string EncPrefix = "enc:";
    private const string RawPrefix = "raw:";

    /// <summary>KEK de 32 bytes (base64). Null se a variável está ausente — sem fallback.</summary>
    public static byte[]? ParseKek(string? kekBase64)
    {
        if (string.IsNullOrWhiteSpace(kekBase64)) return null;
        var kek = Convert.FromBase64String(kekBase64);
        if (kek.Length != 32) throw new ArgumentException("VALVORIA_KEK must be 32 bytes (base64).");
        return kek;
    }

    public static string Protect(string privateKeyPkcs8Base64, byte[]? kek)
    {
        // Without a KEK the key is stored readable behind the raw prefix; a later KEK does not
        // re-encrypt it.
        if (kek is null) return RawPrefix + privateKeyPkcs8Base64;
        // A fresh 12-byte nonce per call; reusing one under the same KEK would break AES-GCM.
        var iv = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(privateKeyPkcs8Base64);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(kek, 16))
        {
            aes.Encrypt(iv, plain, ct, tag);
        }

        // Layout is nonce(12) then ciphertext then tag(16); Unprotect slices by these fixed sizes,
        // so both must change together.
        var blob = new byte[iv.Length + ct.Length + tag.Length];
        Buffer.BlockCopy(iv, 0, blob, 0, iv.Length);
        Buffer.BlockCopy(ct, 0, blob, iv.Length, ct.Length);
        Buffer.BlockCopy(tag, 0, blob, iv.Length + ct.Length, tag.Length);
        return EncPrefix + Convert.ToBase64String(blob);
    }

    public static string Unprotect(string stored, byte[]? kek)
    {
        // Raw values are returned even when a KEK is configured.
        if (stored.StartsWith(RawPrefix, StringComparison.Ordinal)) return stored[RawPrefix.Length..];
        // Values without either prefix are treated as legacy plaintext and returned unchanged.
        if (!stored.StartsWith(EncPrefix, StringComparison.Ordinal)) return stored;
        if (kek is null)
        {
            throw new InvalidOperationException(
                "Tenant signing key is encrypted but VALVORIA_KEK is not configured.");
        }

        var blob = Convert.FromBase64String(stored[EncPrefix.Length..]);
        var iv = new byte[12];
        Buffer.BlockCopy(blob, 0, iv, 0, 12);
        var tag = new byte[16];
        Buffer.BlockCopy(blob, blob.Length - 16, tag, 0, 16);
        // A blob shorter than 28 bytes makes this length negative and throws.
        var ct = new byte[blob.Length - 12 - 16];
        Buffer.BlockCopy(blob, 12, ct, 0, ct.Length);
        var plain = new byte[ct.Length];
        using (var aes = new AesGcm(kek, 16))
        {
            // Throws if the tag does not match, i.e. wrong KEK or altered data.
            aes.Decrypt(iv, ct, tag, plain);
        }

        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>Um par tenant: (<c>publicKey</c> base64 em claro, <c>signingKey</c> cifrado em repouso).</summary>
    public static (string Public, string Signing) Generate(byte[]? kek)
    {
        SigningKeyPair kp = LicenseSigner.GenerateKeyPair(2048);
        return (kp.PublicKeyBase64, Protect(kp.PrivateKeyPkcs8Base64, kek));
    }

    /// <summary>Chave pública SPKI (base64) a partir do PKCS8-DER de uma chave decifrada.</summary>
    public static string PublicFromPrivate(string privateKeyPkcs8Base64)
    {
        using var rsa = RSA.Create();
        // Only RSA keys in PKCS#8 are accepted.
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }
}
