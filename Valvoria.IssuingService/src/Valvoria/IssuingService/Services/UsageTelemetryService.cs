using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Daily usage telemetry — but ONLY while the instance is an unlicensed evaluation.
/// The moment a paid licence is seen, a permanent latch stops all telemetry for good
/// (row <c>telemetry_paid_latched</c>). While evaluating, each cycle enqueues one launch
/// summary plus a session record carrying a per-deployment id and the running version,
/// OS and license status, then flushes the buffer to the collector
/// (header <c>x-usage-key</c>).
/// </summary>
public sealed class UsageTelemetryService : BackgroundService
{
    private const string Product = "valvoria-self-hosted";
    private const string IngestKey = "<usage-ingest-key>";
    private const string LatchKey = "telemetry_paid_latched";

    // Default collector endpoint.
    public const string DefaultEndpoint = "https://telemetry.example/ingest";

    // Named HttpClient.
    public const string HttpClientName = "valvoria-telemetry";

    // Visitor id format accepted from the environment or the d1_vid files.
    private static readonly Regex VisitorIdRe = new(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<UsageTelemetryService> _log;
    private readonly IHttpClientFactory _httpFactory;
    private readonly OutboundGate _gate;
    private readonly TelemetryBuffer _buffer;
    private readonly Func<(bool paid, string holder)> _evalLicence; // (is a paid licence present?, edition label)
    private readonly string _endpoint;
    private readonly TimeSpan _interval;
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public UsageTelemetryService(
        IServiceScopeFactory scopes,
        ILogger<UsageTelemetryService> log,
        IHttpClientFactory httpFactory,
        OutboundGate gate,
        TelemetryBuffer buffer,
        Func<(bool paid, string holder)> evalLicence,
        string endpoint,
        TimeSpan interval)
    {
        _scopes = scopes;
        _log = log;
        _httpFactory = httpFactory;
        _gate = gate;
        _buffer = buffer;
        _evalLicence = evalLicence;
        _endpoint = endpoint;
        _interval = interval;
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Outbound lockdown overrides this: exit before touching the DB or the network.
        if (_gate.IsBlocked)
        {
            _log.LogDebug("Valvoria telemetry: outbound is disabled on this instance — evaluation telemetry will not run.");
            return;
        }

        // Read the paid-licence latch and ensure the meta table. If that fails the database
        // is unusable, so there is nothing to report — and this must NOT crash the whole
        // service, so it is caught here.
        bool latched;
        // The latch is checked before the deployment id is created, so a latched instance never
        // writes an id.
        try { latched = await GetPaidLatchAsync(stop); }
        catch { return; }

        // Only an exact stored value of "1" counts as latched.
        if (latched) return;

        // Per-deployment id: a random UUID generated ONCE on first run and persisted
        // in the local DB (the installId).
        string installId;
        try { installId = await GetOrCreateDeploymentIdAsync(stop); }
        catch { return; }

        // A stored value that is not a GUID stops the service for this run rather than being sent.
        if (!Guid.TryParse(installId, out _)) return; // malformed id — never sent
        // Resolved once per process, so files written later are not picked up until restart.
        var d1Vid = ResolveVisitorId(_buffer.DirectoryPath);

        while (!stop.IsCancellationRequested)
        {
            // Re-read the licence state each cycle.
            bool paid;
            string holder;
            // A throwing licence check is treated as unpaid with edition "unlicensed".
            try { (paid, holder) = _evalLicence(); }
            catch { paid = false; holder = "unlicensed"; }

            if (paid)
            {
                // A paid licence was just seen: latch it off for good and stop for the life
                // of this process (and every future start).
                try { await SetPaidLatchAsync(stop); } catch { }
                _log.LogDebug("Valvoria telemetry: paid licence detected — stopping evaluation telemetry permanently.");
                return;
            }

            // Enqueue the launch summary + session record, then flush the buffer.
            try
            {
                foreach (var record in BuildHeartbeat(installId, Version(), Os(), holder, _startedUtc, DateTime.UtcNow, d1Vid))
                    _buffer.Enqueue(JsonSerializer.Serialize(record));
            }
            catch { }

            // Enqueue happens before the drain, so this cycle's records are part of the same
            // flush.
            try { await _buffer.DrainAsync(PostLineAsync, stop); } catch { }

            try { await Task.Delay(_interval, stop); }
            catch { break; }
        }
    }

    /// <summary>
    /// Build the launch summary + session record (per-deployment installId, running
    /// version, OS, license status, d1_vid stamp).
    /// </summary>
    public static IReadOnlyList<Dictionary<string, object>> BuildHeartbeat(
        string installId, string version, string os, string editionRaw,
        DateTime startedUtc, DateTime now, string d1Vid = "")
    {
        var edition = Clean(editionRaw);
        // Both records share one new sessionId per cycle, which links the pair.
        var sessionId = Guid.NewGuid().ToString();
        var launch = new Dictionary<string, object>
        {
            ["type"] = "launch",
            ["installId"] = installId,
            ["product"] = Product,
            ["version"] = version,
            ["os"] = os,
            ["sessionId"] = sessionId,
            ["ts"] = now.ToString("O"),
        };
        var session = new Dictionary<string, object>
        {
            ["type"] = "session",
            ["installId"] = installId,
            ["product"] = Product,
            ["version"] = version,
            ["os"] = os,
            ["sessionId"] = sessionId,
            ["startedAt"] = now.ToString("O"),
            ["endedAt"] = now.ToString("O"),
            ["durationSec"] = (int)Math.Max(0, (now - startedUtc).TotalSeconds),
            ["reason"] = "timeout",
            ["events"] = new Dictionary<string, int> { ["heartbeat"] = 1, ["edition:" + edition] = 1 },
        };
        // Omitted when no visitor id is resolvable.
        if (!string.IsNullOrEmpty(d1Vid))
        {
            launch["d1_vid"] = d1Vid;
            session["d1_vid"] = d1Vid;
        }

        return new[] { launch, session };
    }

    // --- Local DB helpers (fail-safe: any exception is swallowed by the caller) ---------

    private async Task EnsureMetaAsync(ValvoriaDbContext db, CancellationToken ct)
        => await db.Database.ExecuteSqlRawAsync(
            "create table if not exists valvoria_meta (key text primary key, value text not null)", ct);

    private async Task<string> GetOrCreateDeploymentIdAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
        await EnsureMetaAsync(db, ct);

        // Insert-if-absent followed by a read means the first stored id wins. Concurrent first
        // starts converge on one id, and later runs discard the fresh GUID.
        var generated = Guid.NewGuid().ToString();
        await db.Database.ExecuteSqlRawAsync(
            "insert into valvoria_meta(key, value) values ('deployment_id', {0}) on conflict (key) do nothing",
            new object[] { generated }, ct);

        // EF Core maps a scalar query through a column named Value. The quotes stop PostgreSQL
        // from folding it to lowercase.
        var rows = await db.Database.SqlQueryRaw<string>(
            "select value as \"Value\" from valvoria_meta where key = 'deployment_id'").ToListAsync(ct);
        // The fresh GUID is returned only if the read finds no row.
        return rows.FirstOrDefault() ?? generated;
    }

    private async Task<bool> GetPaidLatchAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
        await EnsureMetaAsync(db, ct);

        var rows = await db.Database.SqlQueryRaw<string>(
            "select value as \"Value\" from valvoria_meta where key = 'telemetry_paid_latched'").ToListAsync(ct);
        return rows.FirstOrDefault() == "1";
    }

    private async Task SetPaidLatchAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
        await EnsureMetaAsync(db, ct);
        // Upsert, so any earlier value for the key is overwritten with '1'.
        await db.Database.ExecuteSqlRawAsync(
            "insert into valvoria_meta(key, value) values ('telemetry_paid_latched', '1') on conflict (key) do update set value = '1'", ct);
    }

    /// <summary>
    /// POST one line to the collector with the <c>x-usage-key</c> header. Returns
    /// whether the collector accepted it (HTTP 2xx). Any transport error, timeout or
    /// non-2xx status returns <c>false</c>, never crashing the host.
    /// </summary>
    private async Task<bool> PostLineAsync(string line)
    {
        try
        {
            var http = _httpFactory.CreateClient(HttpClientName);
            using var msg = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            msg.Content = new StringContent(line, Encoding.UTF8, "application/json");
            msg.Headers.TryAddWithoutValidation("x-usage-key", IngestKey);

            // A non-2xx response returns false without throwing, so the caller can tell rejection
            // from acceptance.
            using var resp = await http.SendAsync(msg).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static string Version()
    {
        // Three components, for example "1.2.3". A missing version reports "unknown".
        try { return typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "unknown"; }
        catch { return "unknown"; }
    }

    private static string Os()
    {
        try { return $"{RuntimeInformation.OSDescription} / {RuntimeInformation.OSArchitecture}"; }
        catch { return ""; }
    }

    /// <summary>
    /// Resolves the visitor id. Order: the <c>D1_VID</c> env variable → the
    /// <c>%LOCALAPPDATA%\RenneRix\d1_vid</c> file → the <c>d1_vid</c> file in the
    /// telemetry directory. Returns <c>""</c> when nothing resolves.
    /// </summary>
    internal static string ResolveVisitorId(string telemetryDir)
    {
        try
        {
            var env = Environment.GetEnvironmentVariable("D1_VID");
            // An env value that fails the pattern falls through to the files instead of being
            // sent.
            if (!string.IsNullOrWhiteSpace(env) && VisitorIdRe.IsMatch(env.Trim()))
                return env.Trim().ToLowerInvariant();

            var candidateFiles = new List<string>
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenneRix", "d1_vid")
            };
            // The telemetry-directory file is tried only after the local application data file.
            if (!string.IsNullOrEmpty(telemetryDir)) candidateFiles.Add(Path.Combine(telemetryDir, "d1_vid"));
            foreach (var f in candidateFiles)
            {
                try
                {
                    if (File.Exists(f))
                    {
                        var v = File.ReadAllText(f).Trim();
                        if (VisitorIdRe.IsMatch(v)) return v.ToLowerInvariant();
                    }
                }
                catch { /* unreadable file → next candidate */ }
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Sanitize an edition value to a short lowercase [a-z0-9._-]&lt;=40 string.
    /// </summary>
    private static string Clean(string s)
    {
        var sb = new StringBuilder((s ?? "").Length);
        var input = (s ?? "").Trim();
        for (int i = 0; i < input.Length; i++)
        {
            char ch = input[i];
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_')
                sb.Append(char.ToLowerInvariant(ch));
            // Checked after appending, so the result is at most 40 characters.
            if (sb.Length >= 40) break;
        }
        // Input with no allowed characters, including null, reports "unlicensed".
        return sb.Length == 0 ? "unlicensed" : sb.ToString();
    }
}
