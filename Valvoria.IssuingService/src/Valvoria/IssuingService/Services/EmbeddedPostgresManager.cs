using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Npgsql;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Runs the bundled PostgreSQL binaries (appDir/pgsql/bin) as a private cluster: data in
/// dataRoot/pgdata, server log in dataRoot/pglogs, TCP on 127.0.0.1 only, on a port chosen at
/// initdb time and kept in the cluster's postgresql.conf. Passwords are generated here and kept
/// protected in the instance config. PostgreSQL refuses to run as root: initdb fails with its own
/// message then.
/// </summary>
public sealed class EmbeddedPostgresManager
{
    private const string SuperUser = "postgres";
    private const string AppUser = "valvoria";
    private const string AppDb = "valvoria";

    private readonly string _bin;
    private readonly string _dataRoot;
    private readonly string _dataDir;
    private readonly string _logDir;
    private readonly Action<string, bool> _log;

    public EmbeddedPostgresManager(string appDir, string dataRoot, Action<string, bool> log)
    {
        _bin = BinDir(appDir);
        _dataRoot = dataRoot;
        _dataDir = Path.Combine(dataRoot, "pgdata");
        _logDir = Path.Combine(dataRoot, "pglogs");
        _log = log;
    }

    /// <summary>True when the bundled pg_ctl and initdb are next to the application.</summary>
    public static bool BinariesPresent(string appDir) =>
        File.Exists(Exe(BinDir(appDir), "pg_ctl")) && File.Exists(Exe(BinDir(appDir), "initdb"));

    /// <summary>Initialise the cluster if needed, start it if stopped, make sure the app role and
    /// database exist, mark the config embedded, and return the app connection string.</summary>
    public async Task<string> EnsureStartedAsync(InstanceConfig cfg)
    {
        Directory.CreateDirectory(_logDir);
        if (!File.Exists(Path.Combine(_dataDir, "PG_VERSION"))) InitCluster(cfg);
        string superPw = InstanceConfig.Unprotect(cfg.PgSuperPwProtected)
            ?? throw new InvalidOperationException("The built-in database's superuser password is not available on this machine.");

        if (!IsRunning())
        {
            _log($"Starting the built-in PostgreSQL on 127.0.0.1:{Port()}.", false);
            var (code, _) = Run("pg_ctl", null, capture: false, "start", "-D", _dataDir, "-l", Path.Combine(_logDir, "postgresql.log"), "-w", "-t", "60");
            if (code != 0)
                throw new InvalidOperationException($"The built-in PostgreSQL did not start (pg_ctl exit {code}); see {_logDir}.");
        }

        string? appPw = InstanceConfig.Unprotect(cfg.PgAppPwProtected);
        if (appPw is null) { appPw = NewPassword(); cfg.PgAppPwProtected = InstanceConfig.Protect(appPw); }
        var super = new NpgsqlConnectionStringBuilder
        {
            Host = "127.0.0.1", Port = Port(), Database = "postgres", Username = SuperUser, Password = superPw,
            Pooling = false,   // one-off admin session; a pooled one would not survive a server restart
        };
        await using (var c = new NpgsqlConnection(super.ConnectionString))
        {
            await c.OpenAsync().ConfigureAwait(false);
            bool roleExists = await ScalarAsync(c, $"select 1 from pg_roles where rolname = '{AppUser}'").ConfigureAwait(false) is not null;
            // Re-applied on each start, so the password in the config stays the one that works.
            await ExecAsync(c, $"{(roleExists ? "alter" : "create")} role {AppUser} login password '{appPw.Replace("'", "''")}'").ConfigureAwait(false);
            if (await ScalarAsync(c, $"select 1 from pg_database where datname = '{AppDb}'").ConfigureAwait(false) is null)
                await ExecAsync(c, $"create database {AppDb} owner {AppUser} encoding 'UTF8'").ConfigureAwait(false);
        }
        cfg.Mode = "embedded";
        return AppConnectionString(cfg);
    }

    /// <summary>Connection string of the application role on the built-in database.</summary>
    public string AppConnectionString(InstanceConfig cfg) => new NpgsqlConnectionStringBuilder
    {
        Host = "127.0.0.1", Port = Port(), Database = AppDb, Username = AppUser,
        Password = InstanceConfig.Unprotect(cfg.PgAppPwProtected)
            ?? throw new InvalidOperationException("The built-in database's application password is not available on this machine."),
    }.ConnectionString;

    /// <summary>pg_dump of the app database in custom format into <paramref name="file"/>.</summary>
    public void DumpAppDb(InstanceConfig cfg, string file)
    {
        var b = new NpgsqlConnectionStringBuilder(AppConnectionString(cfg));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        Check("pg_dump", Run("pg_dump", Env(b), capture: true,
            "-h", b.Host!, "-p", b.Port.ToString(), "-U", b.Username!, "-d", b.Database!, "-Fc", "-f", file));
    }

    /// <summary>pg_restore of a custom-format dump into the database named by an Npgsql connection
    /// string, in one transaction, without owners or grants of the source.</summary>
    public void RestoreInto(string dumpFile, string targetConn)
    {
        var b = new NpgsqlConnectionStringBuilder(targetConn);
        var args = new List<string> { "-h", b.Host ?? "localhost", "-p", b.Port.ToString() };
        if (!string.IsNullOrEmpty(b.Username)) args.AddRange(["-U", b.Username]);
        // Always -d: without it pg_restore prints the SQL instead of restoring. Npgsql's default database is the user's.
        args.AddRange(["-d", b.Database ?? b.Username ?? Environment.UserName]);
        args.AddRange(["--no-owner", "--no-privileges", "--single-transaction", "--exit-on-error", dumpFile]);
        Check("pg_restore", Run("pg_restore", Env(b), capture: true, [.. args]));
    }

    /// <summary>Stop the server (fast shutdown); nothing to do when it is not running.</summary>
    public void Stop()
    {
        if (!File.Exists(Path.Combine(_dataDir, "PG_VERSION")) || !IsRunning()) return;
        _log("Stopping the built-in PostgreSQL.", false);
        Check("pg_ctl stop", Run("pg_ctl", null, capture: true, "stop", "-D", _dataDir, "-m", "fast", "-w", "-t", "60"));
    }

    private void InitCluster(InstanceConfig cfg)
    {
        _log($"Initialising the built-in PostgreSQL in {_dataDir}.", false);
        string superPw = NewPassword();
        string pwFile = Path.Combine(_dataRoot, ".pg-initdb-" + Guid.NewGuid().ToString("N"));
        try
        {
            var fsOpts = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) fsOpts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var writer = new StreamWriter(new FileStream(pwFile, fsOpts)))
                writer.Write(superPw);
            Check("initdb", Run("initdb", null, capture: true, "-D", _dataDir, "-U", SuperUser, "--pwfile=" + pwFile,
                "--auth=scram-sha-256", "-E", "UTF8", "--no-locale"));
        }
        finally { try { File.Delete(pwFile); } catch { /* best effort */ } }
        int port = FreePort();
        File.AppendAllText(Path.Combine(_dataDir, "postgresql.conf"),
            $"\n# Valvoria built-in database\nport = {port}\nlisten_addresses = '127.0.0.1'\nunix_socket_directories = ''\n");
        cfg.PgSuperPwProtected = InstanceConfig.Protect(superPw);
        cfg.PgAppPwProtected = null;   // a fresh cluster has no app role yet
    }

    private int Port()
    {
        var m = Regex.Matches(File.ReadAllText(Path.Combine(_dataDir, "postgresql.conf")), @"^\s*port\s*=\s*(\d+)", RegexOptions.Multiline);
        return m.Count > 0 ? int.Parse(m[^1].Groups[1].Value) : 5432;
    }

    private bool IsRunning() => Run("pg_ctl", null, capture: true, "status", "-D", _dataDir).code == 0;

    private (int code, string output) Run(string tool, Dictionary<string, string>? env, bool capture, params string[] args)
    {
        var psi = new ProcessStartInfo(Exe(_bin, tool))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = capture, RedirectStandardError = capture,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + tool + ".");
        // pg_ctl start is not captured: the server it leaves running would hold the pipes open.
        var so = capture ? p.StandardOutput.ReadToEndAsync() : Task.FromResult("");
        var se = capture ? p.StandardError.ReadToEndAsync() : Task.FromResult("");
        p.WaitForExit();
        return (p.ExitCode, (so.Result + se.Result).Trim());
    }

    private void Check(string what, (int code, string output) r)
    {
        if (r.code == 0) return;
        _log($"{what} failed (exit {r.code}): {r.output}", true);
        throw new InvalidOperationException($"{what} failed (exit {r.code}): {r.output}");
    }

    private static Dictionary<string, string> Env(NpgsqlConnectionStringBuilder b)
    {
        var env = new Dictionary<string, string> { ["PGPASSWORD"] = b.Password ?? "" };
        if (b.SslMode != SslMode.Prefer)
            env["PGSSLMODE"] = b.SslMode switch { SslMode.VerifyCA => "verify-ca", SslMode.VerifyFull => "verify-full", var s => s.ToString().ToLowerInvariant() };
        return env;
    }

    private static async Task<object?> ScalarAsync(NpgsqlConnection c, string sql)
    {
        await using var cmd = new NpgsqlCommand(sql, c);
        return await cmd.ExecuteScalarAsync().ConfigureAwait(false);
    }

    private static async Task ExecAsync(NpgsqlConnection c, string sql)
    {
        await using var cmd = new NpgsqlCommand(sql, c);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static string NewPassword() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    private static string BinDir(string appDir) => Path.Combine(appDir, "pgsql", "bin");
    private static string Exe(string bin, string name) => Path.Combine(bin, OperatingSystem.IsWindows() ? name + ".exe" : name);
}
