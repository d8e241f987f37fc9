/*
 * Converts bytes to and from unpadded URL-safe Base64, using '-' and '_' for '+' and '/' and
 * restoring the stripped '=' padding before decoding.
 */
using System;

namespace Valvoria.Coverage;

internal static class Base64Url
{
    public static string Encode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
        }
        return Convert.FromBase64String(t);
    }
}
