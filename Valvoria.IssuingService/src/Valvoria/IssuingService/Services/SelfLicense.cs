using Valvoria;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// The embedded self-license public key. Never put the private key in this file.
/// </summary>
public static class SelfLicensePublicKey
{
    /// <summary>
    /// Only the public half belongs here; replacing it means a license signed with the old private
    /// key no longer verifies, so re-signed licenses are needed.
    /// </summary>
    public const string Embedded =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAv8B5EdSh6XPlsUUJi1GGOEnEcE9I5yyX+36ZIiHRLttcO3f/N9S73LtXTLTTsl8iH+sjwP0ye4iMIv7q2OznOkRMeKpGKEtrx/olwWaDnZozyDNXnYNaRueBCNA7bVV8O+mF+anUrgPUwkLR3CLwB4Yd9oSQ79rVVh896EtMPxbnAr99YoReBqZD1TkcYKyRktg7IYoBT5+zrN+7M1dE4Q0p+YJCWwERS7cG+xro0mJIpuHDCCd9uHHwgzdYrgDyZlOE507uv1E/92x7Q8orOxx+EPfMMOX4I4in0x9EcxlrgkYtGAV7SAwcrNENM3b6ZYAok9G7PdNaSkQQ83aADQIDAQAB";
}

/// <summary>Outcome of the service's own signed self-license check (plain reasons).</summary>
public enum SelfLicenseStatus
{
    /// <summary>No usable key is configured.</summary>
    Unconfigured,
    /// <summary>A key is configured but no license was provided.</summary>
    Missing,
    /// <summary>The license failed verification.</summary>
    Invalid,
    /// <summary>The license verifies — the service is licensed.</summary>
    Valid,
    /// <summary>The license verified but has expired.</summary>
    Expired,
    /// <summary>The instance runs on its instant trial grant.</summary>
    InstantTrial,
}
