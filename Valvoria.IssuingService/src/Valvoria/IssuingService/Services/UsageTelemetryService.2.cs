using System.Net.Http;
using System.Text;
using System.Text.Json;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Anonymous usage telemetry: a stable random deploymentId, generated on first start and stored in
/// the database — NEVER a secret or key material. Every 12 hours it reports that this deployment is alive, with its
/// build, OS and edition. No names, emails or accounts are sent. Never blocks, fails or slows anything.
/// </summary>
public sealed class UsageTelemetryService : BackgroundService
{
    private const string Product = "valvoria-self-hosted";
    private const string IngestKey = "<usage-ingest-key>";
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("VALVORIA_TELEMETRY_URL") is { Length: > 0 } env
        ? env
        : "https://telemetry.vendor.example/ingest";
    /// <summary>
    /// One shared client for the process life; the short timeout bounds each post during a
    /// heartbeat.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<UsageTelemetryService> _log;
    private readonly string _edition;
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public UsageTelemetryService(IServiceScopeFactory scopes, ILogger<UsageTelemetryService> log, string edition)
    {
        _scopes = scopes;
        _log = log;
        _edition = Clean(edition);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        string installId;
        try { installId = await GetOrCreateDeploymentIdAsync(stop); }
        catch { return; } // database not reachable yet — fail silently, retry on the next start
        // A stored value that is not a GUID stops telemetry for this process rather than sending
        // it.
        if (!Guid.TryParse(installId, out _)) return;

        while (!stop.IsCancellationRequested)
        {
            // The first heartbeat goes out immediately on start, before the first 12-hour delay.
            try { await HeartbeatAsync(installId); }
            catch { /* unreachable → just retry next interval */ }
            try { await Task.Delay(Interval, stop); } // every 12 hours, for the life of the process
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task<string> GetOrCreateDeploymentIdAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();

        // valvoria_meta is a tiny key/value store the Issuer creates itself (no EF migration needed).
        await db.Database.ExecuteSqlRawAsync(
            "create table if not exists valvoria_meta (key text primary key, value text not null)", ct);

        // The insert-then-select order makes concurrent first starts agree: on conflict keeps
        // whichever row landed first, and the select reads that row, so fresh is returned only if
        // the select comes back empty.
        var fresh = Guid.NewGuid().ToString();
        await db.Database.ExecuteSqlRawAsync(
            "insert into valvoria_meta(key, value) values ('deployment_id', {0}) on conflict (key) do nothing", new object[] { fresh }, ct);

        // The column is aliased "Value" because SqlQueryRaw for a scalar type expects a column of
        // that name.
        var rows = await db.Database.SqlQueryRaw<string>(
            "select value as \"Value\" from valvoria_meta where key = 'deployment_id'").ToListAsync(ct);
        return rows.FirstOrDefault() ?? fresh;
    }

    private async Task HeartbeatAsync(string installId)
    {
        // A new session id per tick ties the launch and session events of one heartbeat together.
        var session = Guid.NewGuid().ToString();
        var now = DateTime.UtcNow;
        var version = Version();
        var os = Os();

        // Each tick posts two events: a 'launch' and one 'session' summary. No personal data is collected.
        await PostAsync(new Dictionary<string, object?>
        {
            ["type"] = "launch", ["installId"] = installId, ["product"] = Product, ["version"] = version, ["os"] = os,
            ["sessionId"] = session, ["ts"] = now.ToString("O"),
        });

        await PostAsync(new Dictionary<string, object?>
        {
            ["type"] = "session", ["installId"] = installId, ["product"] = Product, ["version"] = version, ["os"] = os,
            ["sessionId"] = session, ["startedAt"] = now.ToString("O"), ["endedAt"] = now.ToString("O"),
            ["durationSec"] = (int)Math.Max(0, (now - _startedUtc).TotalSeconds), ["reason"] = "timeout",
            // a count of 1 for 'heartbeat'; 'edition:<name>' splits the fleet by licence edition.
            ["events"] = new Dictionary<string, int> { ["heartbeat"] = 1, ["edition:" + _edition] = 1 },
        });
    }

    private async Task PostAsync(Dictionary<string, object?> payload)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
            };
            msg.Headers.TryAddWithoutValidation("x-usage-key", IngestKey);
            // The response is disposed unread; status codes are ignored, so only thrown exceptions
            // count as failure.
            using var resp = await Http.SendAsync(msg).ConfigureAwait(false);
        }
        catch { /* unreachable → drop this one; next heartbeat retries */ }
    }

    private static string Version()
    {
        try { return typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "unknown"; }
        catch { return "unknown"; }
    }

    private static string Os()
    {
        // An empty string is sent as os if the runtime query throws.
        try { return System.Runtime.InteropServices.RuntimeInformation.OSDescription + " / " + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture; }
        catch { return ""; }
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.', '_', lowercased, capped at 40 characters; e.g. " Pro
    /// Edition! " becomes "proedition". Null, empty or all-dropped input yields "unlicensed".
    /// </summary>
    private static string Clean(string s)
    {
        var sb = new StringBuilder(s?.Length ?? 0);
        foreach (var ch in (s ?? "").Trim())
        {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_') sb.Append(char.ToLowerInvariant(ch));
            if (sb.Length >= 40) break;
        }
        return sb.Length > 0 ? sb.ToString() : "unlicensed";
    }
}
