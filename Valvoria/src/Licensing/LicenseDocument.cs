using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvoria.Licensing;

namespace Valvoria.Licensing;

/// <summary>
/// A signed license. JSON is the wire format; unknown properties are ignored so older
/// clients tolerate additive extensions.
///
/// <para>Mutable (settable) props so System.Text.Json round-trips it without a custom
/// constructor converter.</para>
/// </summary>
public sealed class LicenseDocument
{
    [JsonPropertyName("licensee")] public string Licensee { get; set; } = "";
    [JsonPropertyName("expiryUtc")] public string? ExpiryUtc { get; set; }
    /// <summary>
    /// A null or empty tier is signed as "pro" by CanonicalPayload.Build.
    /// </summary>
    [JsonPropertyName("tier")] public string? Tier { get; set; }
    [JsonPropertyName("trial")] public bool Trial { get; set; }
    /// <summary>Nullable: a non-trial license has no trialDays.</summary>
    [JsonPropertyName("trialDays")] public int? TrialDays { get; set; }
    /// <summary>Product scoping; null/empty when the license is not scoped to a product.</summary>
    [JsonPropertyName("product")] public string? Product { get; set; }
    /// <summary>License id.</summary>
    [JsonPropertyName("licenseId")] public string? LicenseId { get; set; }
    /// <summary>Node lock: a machine fingerprint, or null for a portable license.</summary>
    [JsonPropertyName("machineId")] public string? MachineId { get; set; }
    [JsonPropertyName("entitlements")] public Dictionary<string, string>? Entitlements { get; set; }
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Nulls are omitted, so a field-less license serializes without the optional keys.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Deserialize a <see cref="LicenseDocument"/> from a JSON string (unknown properties ignored).</summary>
    public static LicenseDocument Parse(string json)
    {
        var doc = JsonSerializer.Deserialize<LicenseDocument>(json, ReadOptions);
        return doc ?? throw new FormatException("License JSON deserialized to null.");
    }

    /// <summary>Serialize this license to a JSON string.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, WriteOptions);
}
