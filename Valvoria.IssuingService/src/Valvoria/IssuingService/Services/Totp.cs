/*
 * Generates and checks six-digit time-based one-time codes. NewSecret returns a random 20-byte key
 * as Base32, and ProvisioningUri wraps it in an otpauth link for an authenticator app. Verify
 * decodes the stored secret and compares the submitted code with Compute for each 30-second
 * counter near the current time. Compute applies HMAC-SHA1 to the counter and truncates the hash
 * to six digits.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// RFC 6238 TOTP (SHA-1, 6 digits, 30 s) — for the owner's 2FA.
/// </summary>
public static class Totp
{
    private const int Step = 30;
    private const int Digits = 6;
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"; // RFC 4648 Base32

    /// <summary>A fresh 160-bit secret, as a Base32 string your authenticator app can use directly.</summary>
    public static string NewSecret() => Base32Encode(RandomNumberGenerator.GetBytes(20));

    /// <summary>The otpauth:// URI the authenticator app auto-reads from a QR code.</summary>
    public static string ProvisioningUri(string secret, string issuer, string account)
    {
        var label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={Step}";
    }

    /// <summary>True if <paramref name="code"/> matches now (± <paramref name="window"/> 30 s steps of drift).</summary>
    public static bool Verify(string secret, string code, DateTime nowUtc, int window = 1)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(code)) return false;
        code = code.Trim();
        // Whole seconds since the Unix epoch divided by 30; for example, 95 s gives counter 3. The
        // subtraction ignores DateTime.Kind, so a local time shifts the counter.
        long counter = (long)(nowUtc - DateTime.UnixEpoch).TotalSeconds / Step;
        byte[] key;
        // A malformed secret makes Verify return false instead of throwing.
        try { key = Base32Decode(secret); } catch { return false; }
        // With window 1, counters counter-1, counter and counter+1 are tried, covering about ±30 s
        // of clock drift.
        for (long i = counter - window; i <= counter + window; i++)
            if (FixedEquals(Compute(key, i), code)) return true;
        return false;
    }

    public static string Compute(byte[] key, long counter)
    {
        var counterBytes = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(counterBytes); // RFC 4226: big-endian counter
        using var hmac = new HMACSHA1(key);
        var h = hmac.ComputeHash(counterBytes);
        // The low four bits of the last hash byte give an offset of 0 to 15, so offset+3 stays
        // inside the 20-byte SHA-1 hash.
        int offset = h[^1] & 0x0f;
        // Clearing the top bit keeps the 31-bit value non-negative before the modulo.
        int binary = ((h[offset] & 0x7f) << 24) | ((h[offset + 1] & 0xff) << 16)
                   | ((h[offset + 2] & 0xff) << 8) | (h[offset + 3] & 0xff);
        // Keeps the last six decimal digits; for example, 1234567 gives 234567, and PadLeft turns
        // 42 into "000042".
        int code = binary % (int)Math.Pow(10, Digits);
        return code.ToString().PadLeft(Digits, '0');
    }

    private static bool FixedEquals(string a, string b)
    {
        var ba = Encoding.ASCII.GetBytes(a);
        var bb = Encoding.ASCII.GetBytes(b);
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    public static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            // Emits 5-bit groups from the top of the buffer. Shifting left may wrap the int, but
            // only the low bits still needed are read. Twenty bytes give exactly 32 characters.
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        // Leftover bits are zero-filled on the right, and no '=' padding is added.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] Base32Decode(string s)
    {
        s = s.TrimEnd('=').ToUpperInvariant().Replace(" ", "");
        int buffer = 0, bits = 0;
        var output = new List<byte>(s.Length * 5 / 8);
        foreach (var c in s)
        {
            int v = Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("invalid base32");
            buffer = (buffer << 5) | v;
            bits += 5;
            // Leftover bits fewer than eight at the end are dropped.
            if (bits >= 8) { output.Add((byte)((buffer >> (bits - 8)) & 0xff)); bits -= 8; }
        }
        return output.ToArray();
    }
}
