/*
 * Generates and checks six-digit time-based codes from a base32 secret. NewSecret and
 * ProvisioningUri produce what an authenticator app scans. Verify decodes the secret and compares
 * Compute's output for neighbouring 30-second counters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// TOTP RFC 6238 (secret base32, 30s, 6 dígitos, SHA1, janela ±1) para apps TOTP padrão
/// (Google Authenticator etc.). Sem dependência opaca.
/// </summary>
public static class Totp
{
    private const int Step = 30;
    private const int Digits = 6;
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>20 bytes aleatórios codificados em base32.</summary>
    public static string NewSecret() => Base32Encode(RandomNumberGenerator.GetBytes(20));

    public static string ProvisioningUri(string secret, string issuer, string account)
    {
        string i = Uri.EscapeDataString(issuer);
        string a = Uri.EscapeDataString(account);
        return $"otpauth://totp/{i}:{a}?secret={secret}&issuer={i}&algorithm=SHA1" +
               $"&digits={Digits}&period={Step}";
    }

    public static bool Verify(string secret, string code, DateTime nowUtc, int window = 1)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(code)) return false;
        code = code.Trim();
        // The cast applies to the seconds before the integer division, so 59 seconds after the
        // epoch gives counter 1. nowUtc must be UTC, because DateTime subtraction ignores Kind.
        long counter = (long)(nowUtc - DateTime.UnixEpoch).TotalSeconds / Step;
        byte[] key;
        try
        {
            key = Base32Decode(secret);
        }
        catch
        {
            // A malformed secret is reported as a failed code rather than an exception.
            return false;
        }

        // With the default window of 1 and counter 1, this checks counters 0, 1 and 2, tolerating
        // one step of clock drift either way.
        for (long c = counter - window; c <= counter + window; c++)
        {
            if (FixedEquals(Compute(key, c), code)) return true;
        }

        return false;
    }

    public static string Compute(byte[] key, long counter)
    {
        byte[] counterBytes = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(counterBytes); // 8-byte big-endian

        using var hmac = new HMACSHA1(key);
        byte[] hash = hmac.ComputeHash(counterBytes);
        // Dynamic truncation: the low 4 bits of the last of the 20 HMAC-SHA1 bytes pick an offset
        // from 0 to 15. Masking the top bit keeps the 31-bit value non-negative.
        int offset = hash[^1] & 0xf;
        int bin =
            ((hash[offset] & 0x7f) << 24)
            | ((hash[offset + 1] & 0xff) << 16)
            | ((hash[offset + 2] & 0xff) << 8)
            | (hash[offset + 3] & 0xff);
        int otp = bin % (int)Math.Pow(10, Digits);
        // Leading zeros are kept, so 42 becomes "000042".
        return otp.ToString().PadLeft(Digits, '0');
    }

    // Comparação em tempo constante (rejeita comprimentos distintos antes).
    private static bool FixedEquals(string a, string b)
    {
        byte[] ba = Encoding.ASCII.GetBytes(a);
        byte[] bb = Encoding.ASCII.GetBytes(b);
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    /// <summary>
    /// Emits no '=' padding. 20 bytes are 160 bits and give exactly 32 characters.
    /// </summary>
    public static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int value = 0;
        int bits = 0;
        foreach (byte b in data)
        {
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(value >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // Leftover bits are shifted left and zero-filled to form the last character.
        if (bits > 0) sb.Append(Alphabet[(value << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] Base32Decode(string s)
    {
        // Padding, lowercase and spaces are tolerated, but any other character outside the
        // alphabet throws FormatException. Trailing bits that don't fill a byte are dropped.
        s = s.TrimEnd('=').ToUpperInvariant().Replace(" ", "");
        int value = 0;
        int bits = 0;
        var output = new List<byte>(s.Length * 5 / 8);
        foreach (char ch in s)
        {
            int idx = Alphabet.IndexOf(ch);
            if (idx < 0) throw new FormatException("invalid base32");
            value = (value << 5) | idx;
            bits += 5;
            if (bits >= 8)
            {
                output.Add((byte)((value >> (bits - 8)) & 255));
                bits -= 8;
            }
        }

        return output.ToArray();
    }
}
