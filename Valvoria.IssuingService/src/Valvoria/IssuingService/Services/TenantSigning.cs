using System.Security.Cryptography;
using Valvoria.Signing;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// At-rest protection for per-tenant signing keys. Private keys are stored with the <c>enc:</c> prefix
/// (AES-256-GCM, key = the 32-byte <c>VALVORIA_KEK</c>, stored nonce||cipher||tag, base64). Values without the
/// prefix are plaintext (<c>raw:</c> marker or a legacy bare key) and are accepted as-is. Public keys stay plain.
/// </summary>
public static class TenantSigning
{
    private const string EncPrefix = "enc:";
    private const string RawPrefix = "raw:";

    public static byte[]? ParseKek(string? kekBase64)
    {
        if (string.IsNullOrWhiteSpace(kekBase64)) return null;
        var kek = Convert.FromBase64String(kekBase64);
        // Exactly 32 bytes selects AES-256. Input that is not base64 throws FormatException from
        // Convert.
        if (kek.Length != 32) throw new ArgumentException("VALVORIA_KEK must be 32 bytes (base64).");
        return kek;
    }

    public static string Protect(string privateKeyPkcs8Base64, byte[]? kek)
    {
        // Without a KEK the key is stored under raw:, which lets Unprotect tell it apart from a
        // legacy bare value.
        if (kek == null) return RawPrefix + privateKeyPkcs8Base64;
        var plain = System.Text.Encoding.UTF8.GetBytes(privateKeyPkcs8Base64);
        // A fresh 12-byte nonce is drawn on every call, since GCM must never reuse a nonce under
        // one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(kek, 16);
        gcm.Encrypt(nonce, plain, cipher, tag);
        // The layout is nonce(12)|cipher|tag(16). For a 1,600-byte input the blob is 1,628 bytes,
        // and base64 makes it 2,172 characters after enc:.
        var blob = new byte[nonce.Length + cipher.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
        Buffer.BlockCopy(cipher, 0, blob, nonce.Length, cipher.Length);
        Buffer.BlockCopy(tag, 0, blob, nonce.Length + cipher.Length, tag.Length);
        return EncPrefix + Convert.ToBase64String(blob);
    }

    public static string Unprotect(string stored, byte[]? kek)
    {
        // The prefix checks run before the KEK check, so raw: and bare values load even without a
        // KEK.
        if (stored.StartsWith(RawPrefix, StringComparison.Ordinal)) return stored[RawPrefix.Length..];
        if (!stored.StartsWith(EncPrefix, StringComparison.Ordinal)) return stored;  // legacy plaintext
        if (kek == null) throw new InvalidOperationException("Tenant signing key is encrypted but VALVORIA_KEK is not configured.");
        var blob = Convert.FromBase64String(stored[EncPrefix.Length..]);
        var nonce = new byte[12];
        var tag = new byte[16];
        // 28 is the 12-byte nonce plus the 16-byte tag. The ciphertext is the bytes between them.
        var cipher = new byte[blob.Length - 28];
        Buffer.BlockCopy(blob, 0, nonce, 0, 12);
        Buffer.BlockCopy(blob, blob.Length - 16, tag, 0, 16);
        Buffer.BlockCopy(blob, 12, cipher, 0, cipher.Length);
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(kek, 16);
        // Decrypt throws when the tag fails to verify, for example under a different KEK or with
        // altered data.
        gcm.Decrypt(nonce, cipher, tag, plain);
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    /// <summary>Generate a per-tenant RSA-2048 keypair; returns (publicBase64, protectedPrivateForStorage).</summary>
    public static (string PublicB64, string Protected) Generate(byte[]? kek)
    {
        var kp = LicenseSigner.GenerateKeyPair(2048);
        // Only the private half is protected. The public key is returned as generated.
        return (kp.PublicKeyBase64, Protect(kp.PrivateKeyPkcs8Base64, kek));
    }

    /// <summary>Re-derive the public key from a plain PKCS#8 private key.</summary>
    public static string PublicFromPrivate(string privateKeyPkcs8Base64)
    {
        using var rsa = RSA.Create();
        // This expects the plain key, so pass it the output of Unprotect, not the stored value.
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }
}
