using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvoria.Crypto;

namespace Valvoria.Licensing;

/// <summary>
/// A signed list of revoked license ids for one product (empty product: every product).
/// JSON is the wire format; the signature covers <see cref="RevocationListPayload.Build"/>.
/// </summary>
public sealed class RevocationList
{
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("issuedUtc")] public string IssuedUtc { get; set; } = "";
    [JsonPropertyName("revokedIds")] public string[] RevokedIds { get; set; } = Array.Empty<string>();
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>Deserialize a list from JSON (unknown properties ignored); throws on malformed JSON.</summary>
    public static RevocationList Parse(string json)
    {
        var list = JsonSerializer.Deserialize<RevocationList>(json, ReadOptions)
                   ?? throw new FormatException("Revocation list JSON deserialized to null.");
        list.RevokedIds ??= Array.Empty<string>();
        return list;
    }

    public string ToJson() => JsonSerializer.Serialize(this, WriteOptions);

    /// <summary>True when any of <paramref name="publicKeys"/> verifies the signature.</summary>
    public bool Verify(IReadOnlyList<RsaPublicKey> publicKeys)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(Signature ?? ""); }
        catch (FormatException) { return false; }
        try
        {
            var payload = RevocationListPayload.Build(this);
            foreach (var pk in publicKeys)
                if (pk.VerifySha256(payload, sig)) return true;
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>The revoked ids as an ordinal set.</summary>
    public HashSet<string> ToSet() => new(RevokedIds ?? Array.Empty<string>(), StringComparer.Ordinal);
}

/// <summary>
/// Canonical signed bytes of a <see cref="RevocationList"/>:
/// <c>krrev1|&lt;product&gt;|&lt;issuedUtc&gt;|&lt;id&gt;,&lt;id&gt;…</c> (ids in list order), UTF-8.
/// </summary>
public static class RevocationListPayload
{
    public const string Version = "krrev1";

    public static byte[] Build(RevocationList list)
    {
        var sb = new StringBuilder();
        sb.Append(Version).Append('|')
          .Append(list.Product).Append('|')
          .Append(list.IssuedUtc).Append('|')
          .Append(string.Join(",", list.RevokedIds ?? Array.Empty<string>()));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
