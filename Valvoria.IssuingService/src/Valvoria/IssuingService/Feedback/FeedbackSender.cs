using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valvoria.IssuingService.Feedback;

/// <summary>App feedback / bug reports, posted as JSON to a relay endpoint. The caller is told
/// exactly whether the report was forwarded or needs the mailto fallback.</summary>
public sealed class FeedbackSender
{
    /// <summary>
    /// Must match the name the HttpClient is registered under; with any other name the factory
    /// hands back a client without that configuration.
    /// </summary>
    public const string HttpClientName = "valvoria-feedback";

    /// <summary>Valvoria's own product id.</summary>
    public const string ProductId = "valvoria-self-hosted";

    /// <summary>
    /// Web defaults give camelCase property names. Nulls are left out, so a report without an email
    /// sends no email field.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IHttpClientFactory _factory;
    private readonly ILogger<FeedbackSender> _log;
    private readonly string _endpoint;

    /// <summary>
    /// The endpoint is stored as given and only parsed at send time. A malformed or unusable one
    /// then surfaces as one of the exceptions SendAsync turns into Forwarded=false.
    /// </summary>
    public FeedbackSender(IHttpClientFactory factory, ILogger<FeedbackSender> log, string endpoint)
    {
        _factory = factory;
        _log = log;
        _endpoint = endpoint;
    }

    public string Endpoint => _endpoint;

    /// <summary>Normalize the category to `bug` or `feedback`. Anything else is coerced —
    /// never an arbitrary string.</summary>
    public static string NormalizeCategory(string? raw) =>
        string.Equals(raw?.Trim(), "bug", StringComparison.OrdinalIgnoreCase) ? "bug" : "feedback";

    /// <summary>Coarse OS name and architecture only — never a hostname or username.</summary>
    public static string CoarseOs()
    {
        // The first matching platform wins; any other OS is reported as "Unknown".
        string name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS"
            : "Unknown";
        // Example: "Linux (X64)" or "Windows (Arm64)".
        return $"{name} ({RuntimeInformation.OSArchitecture})";
    }

    /// <summary>Forward `payload` to the relay. Fails fast and quiet — a transport
    /// failure on an offline/air-gapped box isn't an error, it's the expected
    /// fallback trigger, so it logs at Information and reports Forwarded=false.</summary>
    public async Task<FeedbackResult> SendAsync(FeedbackPayload payload, CancellationToken ct)
    {
        // Only the listed exception types are caught; anything else still reaches the caller. A
        // cancellation through ct is caught too, so it also yields Forwarded=false rather than
        // throwing.
        try
        {
            var client = _factory.CreateClient(HttpClientName);
            // Only the status code is read; the response body is ignored and disposed with the
            // response.
            using var resp = await client.PostAsJsonAsync(_endpoint, payload, JsonOpts, ct).ConfigureAwait(false);
            // A non-2xx reply is reported as not forwarded but is not logged.
            return new FeedbackResult(resp.IsSuccessStatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
            or JsonException or NotSupportedException or UriFormatException or InvalidOperationException)
        {
            // Only the exception message is logged, never the payload, so the report text and
            // email stay out of the log.
            _log.LogInformation(
                "Feedback could not be forwarded (offline/air-gapped?): {Error}. The admin can use the mailto fallback.",
                ex.Message);
            return new FeedbackResult(false);
        }
    }
}
