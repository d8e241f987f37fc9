using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvoria.Licensing;

namespace Valvoria.Licensing;

/// <summary>
/// A signed activation lease, the artifact a licensing server hands a client after
/// activation so the client re-verifies offline on every launch until it goes stale.
/// JSON is the wire format; unknown properties are ignored so older clients tolerate
/// new lease fields.
///
/// <para>Mutable (settable) props so System.Text.Json round-trips it without a custom
/// constructor converter.</para>
/// </summary>
public sealed class LeaseDocument
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("machineId")] public string MachineId { get; set; } = "";
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("licensee")] public string Licensee { get; set; } = "";
    /// <summary>
    /// The default "pro" applies when the JSON has no tier; the signer stores "pro" for an empty
    /// tier.
    /// </summary>
    [JsonPropertyName("tier")] public string Tier { get; set; } = "pro";
    /// <summary>The underlying license's own expiry (may be longer than the lease); nullable.</summary>
    [JsonPropertyName("licenseExpiryUtc")] public string? LicenseExpiryUtc { get; set; }
    [JsonPropertyName("leaseExpiresUtc")] public string LeaseExpiresUtc { get; set; } = "";
    [JsonPropertyName("entitlements")] public Dictionary<string, string>? Entitlements { get; set; }
    [JsonPropertyName("trial")] public bool Trial { get; set; }
    /// <summary>
    /// Serialized alongside the fields, but left out of the canonical payload.
    /// </summary>
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    /// <summary>
    /// Case-insensitive names let differently cased JSON keys still bind to these properties.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// No null-ignore rule is set, so null fields are written out as explicit JSON nulls.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>Deserialize a <see cref="LeaseDocument"/> from a JSON string (unknown properties ignored).</summary>
    public static LeaseDocument Parse(string json)
    {
        var doc = JsonSerializer.Deserialize<LeaseDocument>(json, ReadOptions);
        return doc ?? throw new FormatException("Lease JSON deserialized to null.");
    }

    /// <summary>Serialize this lease to a JSON string.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, WriteOptions);
}
