/*
 * Checks the service's appliance behaviour: update checks, feedback and telemetry against a local
 * outbound stub, the database status routes, the config CLI, the first-run setup wizard, and
 * embedded-database backup, export and move. In-process tests run the service through
 * ServiceFactory. WithOutbound points all three outbound URLs at an OutboundStub and clears the
 * variables afterwards. Appliance runs the built service as a separate process group, with
 * PostgreSQL binaries linked in and a setup wizard that relaunches the service. Tests poll with
 * Until, since that process restarts on its own and outbound calls happen in the background.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Npgsql;
using Valvoria.IssuingService.Services;
using Valvoria.Stubs.Outbound;

namespace Valvoria.Tests.Service;

public class ApplianceTests
{
    /// <summary>
    /// VALVORIA_TEST_DB overrides the default PostgreSQL connection string, which is also used to
    /// create throwaway databases.
    /// </summary>
    static readonly string BaseConn = Environment.GetEnvironmentVariable("VALVORIA_TEST_DB") ?? "Host=127.0.0.1;Port=55432;Database=valvoria;Username=valvoria;Password=valvoria";
    static readonly string Dll = typeof(Program).Assembly.Location;
    const string PgBin = "/usr/lib/postgresql/15/bin";
    /// <summary>
    /// A feed whose latest release is newer than the service's current version. Only the newer
    /// release's note item should be reported.
    /// </summary>
    const string Feed = """{"latest":{"version":"2.6.1"},"releases":[{"version":"2.6.1","items":[{"title":"Faster sync"}]},{"version":"2.5.0","items":[{"title":"Old"}]}]}""";

    [Fact]
    public async Task UpdateCheck_ReportsTheNewerVersionOfTheServedFeed() => await WithOutbound(new() { ["VALVORIA_NO_UPDATE_CHECK"] = null }, async (c, stub) =>
    {
        // P turns JSON booleans into "True" or "False".
        Assert.Equal("False", P(await Json(c.GetAsync("/admin/update-check")), "reachable"));   // no feed served yet
        // Setting FeedFile makes the stub start serving the feed, so the second check can reach
        // it.
        File.WriteAllText(stub.FeedFile = Path.GetTempFileName(), Feed);
        var r = await Json(c.GetAsync("/admin/update-check"));
        // The current version is compared with the feed's latest. Only notes from the newer
        // release are returned, so the item of the release equal to the current version is left
        // out.
        Assert.Equal(("2.5.0", "2.6.1", "True"), (P(r, "current"), P(r, "latest"), P(r, "updateAvailable")));
        Assert.Equal("Faster sync", P(Assert.Single(r.GetProperty("notes").EnumerateArray()), "title"));
    });

    [Fact]
    public async Task Feedback_IsForwardedToTheRelay() => await WithOutbound(new(), async (c, stub) =>
    {
        // A message of only spaces is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/admin/feedback", new { message = "  " })).StatusCode);
        Assert.Equal("True", P(await Json(c.PostAsJsonAsync("/admin/feedback", new { message = "Works", category = "BUG" })), "ok"));
        // Exactly one request reached the stub, the feedback post itself.
        var (path, _, body) = Assert.Single(stub.Received);   // VALVORIA_NO_TELEMETRY=1: nothing else went out
        var sent = JsonDocument.Parse(body).RootElement;
        // The category sent as "BUG" arrives lowercased as "bug", and the product tag is added by
        // the service.
        Assert.Equal(("/feedback", "Works", "bug", "valvoria-self-hosted"), (path, P(sent, "message"), P(sent, "category"), P(sent, "product")));
    });

    [Fact]
    public async Task Telemetry_UnlicensedInstance_SendsLaunchAndSession() => await WithOutbound(new() { ["VALVORIA_NO_TELEMETRY"] = null }, async (_, stub) =>
    {
        // Telemetry is sent in the background, so the test polls until two events have arrived.
        await Until(() => Task.FromResult(stub.Received.Count >= 2));
        var sent = stub.Received.Select(x => JsonDocument.Parse(x.Body).RootElement).ToList();
        Assert.Equal(new[] { "launch", "session" }, sent.Select(e => P(e, "type")));
        // Every event went to /ingest and carried the expected usage key.
        Assert.All(stub.Received, x => Assert.Equal(("/ingest", "<usage-ingest-key>"), (x.Path, x.UsageKey)));
    });

    [Fact]
    public async Task AirGap_BlocksUpdateCheckFeedbackAndTelemetry() => await WithOutbound(new() { ["VALVORIA_AIR_GAP"] = "1", ["VALVORIA_NO_UPDATE_CHECK"] = null, ["VALVORIA_NO_TELEMETRY"] = null }, async (c, stub) =>
    {
        File.WriteAllText(stub.FeedFile = Path.GetTempFileName(), Feed);
        // With the air-gap flag the update check reports unreachable and feedback reports not ok,
        // even though the opt-out variables are removed and a feed is served.
        Assert.Equal("False", P(await Json(c.GetAsync("/admin/update-check")), "reachable"));
        Assert.Equal("False", P(await Json(c.PostAsJsonAsync("/admin/feedback", new { message = "hi" })), "ok"));
        // Gives background telemetry time to fire, if it would, before asserting that the stub saw
        // nothing.
        await Task.Delay(1500);
        Assert.Empty(stub.Received);
    });

    [Fact]
    public async Task ExternalDatabase_StatusAndHealth_BackupRefused()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        var db = await Json(c.GetAsync("/admin/database"));
        // The host runs on an external database, and P renders the empty pending-migrations array
        // as its raw text "[]".
        Assert.Equal(("external", "True", "[]"), (P(db, "mode"), P(db, "connected"), P(db, "pendingMigrations")));
        Assert.Equal("True", P(await Json(c.GetAsync("/admin/self-diagnostics")), "database.ok"));
        Assert.Equal("ready", P(await Json(c.GetAsync("/health/ready")), "status"));
        // A backup is refused with 400 when the database is external.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("/admin/database/backup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/admin/update-check")).StatusCode);   // VALVORIA_NO_UPDATE_CHECK=1
    }

    [Fact]
    public void ConfigCli_EachVerb_OnATempConfigFile()
    {
        // A temp config file given as VALVORIA_CONFIG_FILE. Each Cli call runs the service DLL's
        // "config" verb in a child process and returns the exit code with stdout and stderr
        // joined.
        var cfg = Path.Combine(Directory.CreateTempSubdirectory("valvoria-cli").FullName, "config.json");
        (int Code, string Out) Cli(params string[] args) => Run("dotnet", new() { ["VALVORIA_CONFIG_FILE"] = cfg, ["VALVORIA_ALLOW_ROOT"] = "1" }, [Dll, "config", .. args]);
        Assert.Contains("database    : (not set)", Cli("show").Out);
        // Exit codes seen here: 2 when there is nothing to test or the input is not usable, 0 on
        // success and 1 when the server cannot be reached.
        Assert.Equal(2, Cli("test").Code);                          // nothing to test yet
        // The connection string is passed with surrounding spaces, and Load shows it saved
        // trimmed.
        Assert.Equal(0, Cli("set-db", " " + BaseConn + " ").Code);
        Assert.Equal(BaseConn, InstanceConfig.Load(cfg).Db);
        // show masks the password in the saved connection string.
        Assert.Contains("Password=***", Cli("show").Out);
        var test = Cli("test");
        Assert.True(test.Code == 0 && test.Out.Contains("Connected to PostgreSQL"), test.Out);
        var gen = Cli("gen-secrets").Out;
        var saved = InstanceConfig.Load(cfg);
        // gen-secrets prints the admin token it saved and also stores a key-encryption key and a
        // signing key.
        Assert.True(gen.Contains(saved.AdminToken!) && saved.Kek != null && saved.SigningKey != null);
        // A second run finds the secrets already set and generates nothing.
        Assert.Contains("nothing generated", Cli("gen-secrets").Out);
        // The config file itself is passed as the licence, which is rejected with code 2.
        Assert.Equal(2, Cli("set-license", "--file", cfg).Code);    // not a licence
        Cli("set-db", "Host=127.0.0.1;Port=1;Username=x;Password=y");
        Assert.Equal(1, Cli("test").Code);                          // unreachable server
    }

    [Fact]
    public async Task SetupWizard_QuickStartApply_NextStartReadsTheConfig_OnTheEmbeddedCluster()
    {
        using var a = new Appliance();
        await a.SetupModeAsync();
        Assert.Contains("/setup/quick-start", await a.Http.GetStringAsync("/setup"));
        // apply with no database chosen fails, as do a connection test against an unreachable
        // server and a licence of "{}".
        Assert.Equal("False", P(await a.Post("/setup/apply", new { }), "ok"));   // no database chosen yet
        Assert.Equal("False", P(await a.Post("/setup/test-db", new { db = "Host=127.0.0.1;Port=1;Username=x" }), "ok"));
        Assert.Equal("False", P(await a.Post("/setup/validate-license", new { license = "{}" }), "ok"));
        var token = await a.FinishAsync();
        var cfg = InstanceConfig.Load(a.Config);
        // The quick start picks the embedded database, so no connection string is saved and the
        // generated admin token is 48 characters long.
        Assert.True(cfg.IsEmbedded && cfg.Db == null && cfg.Kek != null && cfg.SigningKey != null && token.Length == 48);
        Assert.Equal(token, cfg.AdminToken);
        // The next start took the generated admin token, the built-in database and the chosen trial from the file.
        var db = await a.Get("/admin/database");
        Assert.Equal(("embedded", "True"), (P(db, "mode"), P(db, "connected")));
        Assert.Equal("True", P(await a.Get("/admin/self-diagnostics"), "license.isTrial"));
        // A fresh manager over the same app and data folders builds the embedded cluster's
        // connection string from the saved config. One Tenants row shows the service created its
        // schema there.
        var embedded = new EmbeddedPostgresManager(a.App, a.Data, (_, _) => { }).AppConnectionString(cfg);   // the cluster takes connections
        Assert.Equal(1L, await Scalar(embedded, "select count(*) from \"Tenants\""));
    }

    [Fact]
    public async Task SetupWizard_OwnDatabase_TestDbSavesIt_NextStartRunsOnIt()
    {
        var target = ServiceFactory.CreateDatabase(BaseConn);
        // Adding a table makes the target non-empty, which is what produces the warning below.
        await Scalar(target, "create table existing(x int)");
        // Clearing VALVORIA_DB makes the factory start in setup mode.
        var none = new Dictionary<string, string?> { ["VALVORIA_DB"] = null };
        using (var setup = new ServiceFactory(none))
        {
            var c = setup.CreateClient();
            // The config path in force once the setup host is up is copied into the map, so the
            // next host reads the file that test-db wrote.
            none["VALVORIA_CONFIG_FILE"] = Environment.GetEnvironmentVariable("VALVORIA_CONFIG_FILE");
            Assert.Equal("valvoria-setup", P(await Json(c.GetAsync("/health")), "service"));
            Assert.Equal("False", P(await Json(c.PostAsync("/setup/quick-start", null)), "ok"));   // no pgsql/bin beside the app
            var r = await Json(c.PostAsJsonAsync("/setup/test-db", new { db = target }));
            Assert.Equal(("True", "True"), (P(r, "ok"), P(r, "warning")));   // not empty: the page shows its warning
        }
        // The second host starts with no VALVORIA_DB either, so it can only reach the target
        // through the saved config.
        using var next = new ServiceFactory(none);
        Assert.Equal("True", P(await Json(next.Admin().GetAsync("/admin/database")), "connected"));
        Assert.Equal(1L, await Scalar(target, "select count(*) from \"Tenants\""));
    }

    [Fact]
    public async Task EmbeddedDatabase_BackupAndExportRestore_MoveKeepsTheData_WritesPausedMeanwhile()
    {
        using var a = new Appliance();
        await a.SetupModeAsync();
        await a.FinishAsync();
        await a.Post("/admin/products", new { name = "App", slug = "app" });
        var id = P(await a.Post("/admin/licenses", new { product = "app", licensee = "Acme" }), "id");

        var restored = ServiceFactory.CreateDatabase(BaseConn);
        // The backup route returns the path of a dump file, which is restored into a fresh
        // database that ends up with the one licence.
        new EmbeddedPostgresManager(a.App, a.Data, (_, _) => { }).RestoreInto(P(await a.Post("/admin/database/backup", null), "path"), restored);
        Assert.Equal(1L, await Scalar(restored, "select count(*) from \"Licenses\""));
        var export = Path.Combine(a.Dir, "export.dump");
        File.WriteAllBytes(export, await a.Http.GetByteArrayAsync("/admin/database/export"));
        // pg_restore --list shows that the exported dump includes the Licenses table data.
        Assert.Contains("TABLE DATA public Licenses", Run(PgBin + "/pg_restore", new(), "--list", export).Output);

        var target = ServiceFactory.CreateDatabase(BaseConn);
        await using (var hold = new NpgsqlConnection(target))
        {
            await hold.OpenAsync();
            await using var tx = await hold.BeginTransactionAsync();
            // Dropping the schema inside an open transaction keeps a lock on the target, so the
            // move stays in "restoring" long enough for the test to observe it.
            await new NpgsqlCommand("drop schema public cascade", hold, tx).ExecuteNonQueryAsync();   // the restore waits on this lock
            Assert.Equal(HttpStatusCode.Accepted, (await a.Http.PostAsJsonAsync("/admin/database/move", new { db = target })).StatusCode);
            await Until(async () => P(await a.Get("/admin/database/move/status"), "state") == "restoring");
            // While the move is restoring, writes are refused with 503.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await a.Http.PostAsJsonAsync("/admin/licenses", new { product = "app", licensee = "B" })).StatusCode);
            // Rolling back releases the lock, so the restore can finish and the service can switch
            // to the target.
            await tx.RollbackAsync();
        }
        // The move restarts the service on the target database, which holds the licence.
        await Until(async () => await a.Get("/admin/database") is var s && P(s, "mode") == "external" && P(s, "connected") == "True");
        Assert.Equal("Acme", P(await a.Get("/admin/licenses/" + id), "licensee"));
        Assert.Equal(1L, await Scalar(target, "select count(*) from \"Licenses\""));
    }

    // The built service, copied beside symlinks to Debian's PostgreSQL binaries (appDir/pgsql/bin), run as the
    // unprivileged postgres user (PostgreSQL refuses root) in a process group of its own, from its first-run wizard.
    sealed class Appliance : IDisposable
    {
        /// <summary>
        /// Each Appliance has its own temp folder and a loopback URL on a free port. App holds the
        /// copied service and Data holds its config and database files.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("valvoria-appliance").FullName, Url = "http://127.0.0.1:" + FreePort();
        public string App => Path.Combine(Dir, "app");
        public string Data => Path.Combine(Dir, "data");
        public string Config => Path.Combine(Data, "config.json");
        public readonly HttpClient Http;
        readonly int _group;

        public Appliance()
        {
            Http = new() { BaseAddress = new Uri(Url) };
            Directory.CreateDirectory(Path.Combine(App, "pgsql", "bin"));
            Directory.CreateDirectory(Data);
            // The top folder is rwxr-xr-x and Data is rwx for every user, so the service, running
            // as postgres, can reach the app and write its data.
            File.SetUnixFileMode(Dir, (UnixFileMode)0b111_101_101);
            File.SetUnixFileMode(Data, (UnixFileMode)0b111_111_111);
            Run("cp", new(), "-a", Path.GetDirectoryName(Dll) + "/.", App);
            // Each PostgreSQL binary is linked under app/pgsql/bin, where the service looks for
            // the embedded database tools.
            foreach (var f in Directory.GetFiles(PgBin)) File.CreateSymbolicLink(Path.Combine(App, "pgsql", "bin", Path.GetFileName(f)), f);
            // The child gets only the VALVORIA_ variables listed here, with telemetry and update
            // checks off and GeoIP given a blank URL.
            var psi = Psi("/bin/sh", new()
            {
                ["HOME"] = Data, ["ASPNETCORE_URLS"] = Url, ["VALVORIA_CONFIG_FILE"] = Config, ["VALVORIA_INSTANT_TRIAL_MIRROR"] = Path.Combine(Data, "trial-mirror.json"),
                ["VALVORIA_NO_TELEMETRY"] = "1", ["VALVORIA_NO_UPDATE_CHECK"] = "1", ["VALVORIA_GEOIP_URL"] = " ",
            }, "-c", $"exec setsid setpriv --reuid=postgres --regid=postgres --clear-groups dotnet '{App}/Valvoria.IssuingService.dll' >'{Dir}/service.log' 2>&1");
            psi.WorkingDirectory = Data;
            _group = Process.Start(psi)!.Id;
        }

        public Task SetupModeAsync() => Until(async () => (await Http.GetStringAsync("/health")).Contains("valvoria-setup"));

        public async Task<string> FinishAsync()
        {
            Assert.Equal("True", P(await Post("/setup/quick-start", null), "ok"));
            var token = P(await Post("/setup/apply", new { startTrial = true }), "adminToken");
            Http.DefaultRequestHeaders.Add("X-Admin-Token", token);
            // apply relaunches the service, so this waits until /health no longer reports the
            // setup service.
            await Until(async () => !(await Http.GetStringAsync("/health")).Contains("valvoria-setup"));   // the relaunched copy
            return token;
        }

        public Task<JsonElement> Get(string path) => Json(Http.GetAsync(path));
        public Task<JsonElement> Post(string path, object? body) => Json(Http.PostAsJsonAsync(path, body));

        public void Dispose()
        {
            // The negative id signals the whole process group.
            Run("kill", new(), "-TERM", "--", "-" + _group);   // the service and its relaunched copies; shutdown stops PostgreSQL
            var pgdata = Path.Combine(Data, "pgdata");
            // Waits up to 20 seconds for PostgreSQL to remove its pid file. On timeout Until
            // throws, and the catch stops the cluster immediately as postgres before the folder is
            // deleted.
            try { Until(() => Task.FromResult(!File.Exists(Path.Combine(pgdata, "postmaster.pid"))), 20).Wait(); }
            catch { Run("setpriv", new(), "--reuid=postgres", "--regid=postgres", "--clear-groups", PgBin + "/pg_ctl", "stop", "-D", pgdata, "-m", "immediate"); }
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Each outbound URL is pointed at the stub. The finally removes every variable named in the
    /// map from the process environment, so a later test does not start with them.
    /// </summary>
    static async Task WithOutbound(Dictionary<string, string?> env, Func<HttpClient, OutboundStub, Task> body)
    {
        using var stub = new OutboundStub();
        env["VALVORIA_UPDATE_FEED_URL"] = stub.Url + "/feed.json";
        env["VALVORIA_FEEDBACK_URL"] = stub.Url + "/feedback";
        env["VALVORIA_TELEMETRY_URL"] = stub.Url + "/ingest";
        try { using var f = new ServiceFactory(env); await body(f.Admin(), stub); }
        finally { foreach (var k in env.Keys) Environment.SetEnvironmentVariable(k, null); }
    }

    /// <summary>
    /// Walks a dotted path, so "database.ok" reads e["database"]["ok"], and returns the value's
    /// text: "True" or "False" for booleans and raw JSON for arrays.
    /// </summary>
    static string P(JsonElement e, string path) => path.Split('.').Aggregate(e, (x, k) => x.GetProperty(k)).ToString();

    static ProcessStartInfo Psi(string file, Dictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
        // Removes every inherited VALVORIA_ variable first, so the child sees only the values
        // given in env.
        foreach (var k in psi.Environment.Keys.Where(k => k.StartsWith("VALVORIA_")).ToList()) psi.Environment.Remove(k);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        return psi;
    }

    static (int Code, string Output) Run(string file, Dictionary<string, string> env, params string[] args)
    {
        var psi = Psi(file, env, args);
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        using var p = Process.Start(psi)!;
        // Reading stderr asynchronously while stdout is read to the end keeps the child from
        // blocking on a full stderr pipe.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>
    /// Throws on any non-success status before parsing the body as JSON.
    /// </summary>
    static async Task<JsonElement> Json(Task<HttpResponseMessage> request) => await (await request).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

    static async Task<object?> Scalar(string conn, string sql)
    {
        await using var c = new NpgsqlConnection(conn);
        await c.OpenAsync();
        return await new NpgsqlCommand(sql, c).ExecuteScalarAsync();
    }

    static async Task Until(Func<Task<bool>> done, int seconds = 60)
    {
        // Retries every 250 ms, so the default 60 seconds allows about 240 attempts.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(250))
        {
            // An exception counts as not done until the deadline passes; after it, the exception
            // is rethrown. A false result past the deadline fails with "timed out".
            try { if (await done()) return; } catch (Exception) when (DateTime.UtcNow < end) { }
            Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }

    static int FreePort()
    {
        // Binding port 0 lets the OS choose a free port, which is read back and then released for
        // the service to take.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }
}
