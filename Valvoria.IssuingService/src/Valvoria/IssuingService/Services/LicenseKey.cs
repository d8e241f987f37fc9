using System.Security.Cryptography;

namespace Valvoria.Licensing;

/// <summary>Random licence keys: the prefix followed by upper-case hex, e.g. Generate("LIC-", 10) → "LIC-" + 20 hex digits.</summary>
public static class LicenseKey
{
    public static string Generate(string prefix, int bytes) =>
        prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
}
