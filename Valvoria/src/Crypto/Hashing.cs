using System;
using System.Security.Cryptography;
using System.Text;

namespace Valvoria.Crypto;

/// <summary>Hash and text-encoding helpers for fingerprints and display ids.</summary>
public static class Hashing
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"; // RFC 4648

    /// <summary>SHA-256 of the UTF-8 bytes of <paramref name="text"/>.</summary>
    public static byte[] Sha256(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));

    /// <summary>RFC 4648 base32 (no padding) of <paramref name="data"/>, cut to the first <paramref name="chars"/> characters.</summary>
    public static string Base32(byte[] data, int chars)
    {
        if (chars < 0) throw new ArgumentOutOfRangeException(nameof(chars));
        var sb = new StringBuilder(chars);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5 && sb.Length < chars)
            {
                sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
            if (sb.Length >= chars) return sb.ToString();
        }
        if (bits > 0 && sb.Length < chars) sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>Split <paramref name="text"/> into groups of <paramref name="size"/> joined by '-', e.g. "ABCD-EFGH".</summary>
    public static string Group(string text, int size)
    {
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
        var sb = new StringBuilder(text.Length + text.Length / size);
        for (var i = 0; i < text.Length; i++)
        {
            if (i > 0 && i % size == 0) sb.Append('-');
            sb.Append(text[i]);
        }
        return sb.ToString();
    }
}
