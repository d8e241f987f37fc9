using System.Security.Cryptography;

namespace Valvoria.IssuingService.Services;

/// <summary>Workspace-login passwords: PBKDF2-SHA256, per-user random salt, stored base64.</summary>
public static class PasswordHasher
{
    /// <summary>
    /// Hash and Verify must use the same count. Changing it makes every stored hash fail to verify,
    /// because the count is not stored with the row.
    /// </summary>
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int KeyBytes = 32;

    /// <summary>Returns (hash, salt) both base64-encoded, for the DB row.</summary>
    public static (string Hash, string Salt) Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeyBytes);
        return (Convert.ToBase64String(key), Convert.ToBase64String(salt));
    }

    /// <summary>Constant-time check of <paramref name="password"/> against the stored hash + salt.</summary>
    public static bool Verify(string password, string? hashB64, string? saltB64)
    {
        // A row with no hash or salt never verifies, whatever password is given.
        if (string.IsNullOrEmpty(hashB64) || string.IsNullOrEmpty(saltB64)) return false;
        byte[] salt, hash;
        try { salt = Convert.FromBase64String(saltB64); hash = Convert.FromBase64String(hashB64); }
        catch { return false; }
        // The derived length follows the stored hash, so FixedTimeEquals always compares arrays of
        // equal length.
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, hash.Length);
        return CryptographicOperations.FixedTimeEquals(key, hash);
    }
}
