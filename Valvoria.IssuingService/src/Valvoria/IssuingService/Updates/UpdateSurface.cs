using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Valvoria.IssuingService.Updates;

/// <summary>Outcome of a manual check.</summary>
public sealed record UpdateCheckResult
{
    public required string Current { get; init; }
    /// <summary>Latest version on the feed, or null when unreachable.</summary>
    public string? Latest { get; init; }
    public bool UpdateAvailable { get; init; }
    /// <summary>Every note newer than <see cref="Current"/>, oldest first.
    /// Never null.</summary>
    public IReadOnlyList<UpdateNote> Notes { get; init; } = Array.Empty<UpdateNote>();
    public string? Url { get; init; }
    /// <summary>False when the feed could not be reached or was malformed.</summary>
    public bool Reachable { get; init; }
}

/// <summary>
/// Answers "is there a newer version?" for a manual check, consulted on demand
/// so that a check reports now.
/// </summary>
public sealed class UpdateChecker
{
    public const string HttpClientName = "valvoria-update-check";
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _factory;
    private readonly ILogger<UpdateChecker> _log;
    private readonly string _feedUrl;

    public UpdateChecker(IHttpClientFactory factory, ILogger<UpdateChecker> log,
        string feedUrl)
    {
        _factory = factory;
        _log = log;
        _feedUrl = feedUrl;
    }

    public string FeedUrl => _feedUrl;

    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct)
    {
        VersionFeed? feed;
        // Any of the listed exceptions, including cancellation through ct, becomes an unreachable
        // result instead of being thrown; other exceptions still propagate.
        try
        {
            var client = _factory.CreateClient(HttpClientName);
            feed = await client.GetFromJsonAsync<VersionFeed>(_feedUrl, JsonOpts, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or OperationCanceledException or JsonException or NotSupportedException
            or UriFormatException or InvalidOperationException)
        {
            _log.LogInformation("Manual update check could not reach the update server: {Error}", ex.Message);
            return new UpdateCheckResult { Current = currentVersion, Reachable = false };
        }

        var latest = feed?.Latest?.Version;
        // A reachable feed that names no latest version is reported the same way as an unreachable
        // one.
        if (string.IsNullOrEmpty(latest))
            return new UpdateCheckResult { Current = currentVersion, Reachable = false };

        // Equal versions, or a current version ahead of the feed, give false.
        var newer = Compare(latest, currentVersion) > 0;

        // Everything in the feed newer than what this install runs — walking
        // down the ladder rather than naming one target, so an install that
        // is two releases behind gets both.
        var notes = new List<UpdateNote>();
        // feed cannot be null here, because a non-empty latest version came from it.
        foreach (var release in feed!.Releases ?? new List<VersionFeedRelease>())
        {
            var version = release.Version;
            // Releases without a version are skipped, and missing titles or summaries become empty
            // strings.
            if (string.IsNullOrEmpty(version)) continue;
            if (Compare(version, currentVersion) <= 0) continue;
            foreach (var item in release.Items ?? new List<VersionFeedItem>())
                notes.Add(new UpdateNote(item.Title ?? string.Empty, item.Summary ?? string.Empty, version));
        }

        return new UpdateCheckResult
        {
            Current = currentVersion,
            Latest = latest,
            UpdateAvailable = newer,
            Notes = notes,
            Url = feed.Latest?.Url,
            Reachable = true,
        };
    }

    public static int Compare(string a, string b)
    {
        var pa = Parse(a);
        var pb = Parse(b);
        // Parse always returns exactly three numbers, so indexing is safe.
        for (var i = 0; i < 3; i++)
        {
            var c = pa[i].CompareTo(pb[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// Positional major.minor.patch; a pre-release tag or build suffix is dropped,
    /// and a missing segment counts as 0 (so "8.2" and "8.2.0" agree).
    /// </summary>
    private static int[] Parse(string v)
    {
        var core = (v ?? string.Empty).Trim();
        // The suffix is cut before splitting, so "8.3.0-beta" compares equal to "8.3.0".
        var cut = core.IndexOfAny(new[] { '-', '+' });
        if (cut >= 0) core = core[..cut];

        var parts = core.Split('.');
        var nums = new[] { 0, 0, 0 };
        for (var i = 0; i < 3 && i < parts.Length; i++)
            int.TryParse(parts[i], out nums[i]);
        return nums;
    }
}
