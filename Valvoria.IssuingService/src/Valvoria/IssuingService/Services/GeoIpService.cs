namespace Valvoria.IssuingService.Services;

using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

/// <summary>
/// Best-effort IP→country/city enrichment for the console views. Optional: when no lookup
/// template is configured every call returns null and no request is made — no surprise
/// outbound traffic. Results are cached per IP for the process lifetime.
/// </summary>
public sealed class GeoIpService
{
    // HTTP client with a hard timeout — lookups are page-enrichment and must never stall a view.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Entries are never evicted. Failed lookups are not cached, so an IP that fails is retried on
    /// every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string? Country, string? City)> Cache = new();

    private readonly string? _template;
    /// <param name="urlTemplate">URL with a {ip} placeholder; null/empty disables lookups. The JSON
    /// response must expose a country name under "country_name", "country" or "countryName" and a city under "city".</param>
    public GeoIpService(string? urlTemplate) => _template = string.IsNullOrWhiteSpace(urlTemplate) ? null : urlTemplate;

    /// <summary>True when an enrichment lookup template is configured.</summary>
    public bool Enabled => _template is not null;

    /// <summary>Resolve country/city for an IP; (null, null) when disabled, private, or unknown.</summary>
    public async Task<(string? Country, string? City)> LookupAsync(string? ip)
    {
        if (_template is null || string.IsNullOrWhiteSpace(ip)) return (null, null);
        // Private addresses are rejected before the cache or the network is touched.
        if (IsPrivate(ip)) return (null, null);
        if (Cache.TryGetValue(ip, out var cached)) return cached;
        try
        {
            // EscapeDataString percent-encodes the colons of an IPv6 address, so "2001:db8::1"
            // becomes "2001%3Adb8%3A%3A1" in the URL.
            string json = await Http.GetStringAsync(_template.Replace("{ip}", Uri.EscapeDataString(ip))).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The first key holding a string wins; a key with a non-string value is skipped.
            string? country = Str(root, "country_name") ?? Str(root, "country") ?? Str(root, "countryName");
            string? city = Str(root, "city");
            var result = (country, city);
            Cache[ip] = result;
            return result;
        }
        catch { return (null, null); }   // enrichment is best-effort; never throw into a view
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// These are plain prefix checks on the text; the address is not parsed.
    /// </summary>
    private static bool IsPrivate(string ip) =>
        ip.StartsWith("10.") || ip.StartsWith("192.168.") || ip.StartsWith("127.") || ip == "::1"
        || IsPrivate172(ip) || ip.StartsWith("fc") || ip.StartsWith("fd");

    // 172.16.0.0/12 spans second octets 16 through 31.
    private static bool IsPrivate172(string ip)
    {
        if (!ip.StartsWith("172.")) return false;
        int dot = ip.IndexOf('.', 4);
        return dot > 4 && int.TryParse(ip.AsSpan(4, dot - 4), out int second) && second is >= 16 and <= 31;
    }
}
