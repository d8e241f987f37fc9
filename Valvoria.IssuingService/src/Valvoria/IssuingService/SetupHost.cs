using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Valvoria.IssuingService.Services;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Valvoria.IssuingService;

/// <summary>
/// First-run setup server. When nothing is configured yet (no database and/or no self-license),
/// this stands up a deliberately small app instead of the normal one: the setup page, a health
/// check and the setup endpoints - no DB context, no admin endpoints. The setup endpoints only
/// answer requests from the local machine. The final Apply call saves the configuration and
/// restarts the process (or exits so Windows Service Recovery restarts it) into normal mode.
/// </summary>
public static class SetupHost
{
    public static async Task RunAsync(WebApplicationBuilder builder, InstanceConfig cfg,
        string selfLicensePubKey, string selfLicenseProduct, int graceDays, string requestKeyUrl,
        string version, bool licenseNeeded, bool dbNeeded,
        string appDir, string dataRoot, bool quickStartAvailable, bool trialAvailable)
    {
        var app = builder.Build();
        app.Logger.LogWarning(
            "Valvoria is in SETUP MODE (unconfigured: license needed={Lic}, database needed={Db}). Open this instance's web URL (e.g. http://localhost:8080/) to finish setup.",
            licenseNeeded, dbNeeded);
        Console.WriteLine(
            "\n================= VALVORIA SETUP MODE =================\n" +
            "  Open http://localhost:8080/ in your browser to finish setup.\n" +
            "  Choose a 3-day full-edition trial or the free Community Edition - no key or code needed.\n" +
            "=======================================================\n");

        // The page is rendered once at startup from these flags, and every GET serves that same
        // HTML.
        string html = SetupPage.Render(requestKeyUrl, version, licenseNeeded, dbNeeded, quickStartAvailable, trialAvailable);
        app.MapGet("/", () => Results.Content(html, "text/html"));
        app.MapGet("/setup", () => Results.Content(html, "text/html"));
        app.MapGet("/favicon.svg", () => Results.Content(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 200 200\" width=\"28\" height=\"28\" fill=\"none\" role=\"img\" aria-label=\"Valvoria\">" +
            "<rect x=\"10\" y=\"10\" width=\"180\" height=\"180\" rx=\"42\" fill=\"#0F172A\"/>" +
            "<g stroke-width=\"20\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
            "<path d=\"M68 106 L98 142 L156 70\" stroke=\"#22C55E\"/>" +
            "<path d=\"M54 60 V146\" stroke=\"#FFFFFF\"/>" +
            "<path d=\"M60 112 L106 66\" stroke=\"#FFFFFF\"/></g></svg>", "image/svg+xml"));
        // The page, icon and health routes answer any client. Only the POST setup endpoints check
        // for the local machine.
        app.MapGet("/health", () => Results.Ok(new { status = "ok", service = "valvoria-setup", version }));

        app.MapPost("/setup/validate-license", async (HttpContext ctx) =>
        {
            if (!IsLocalhost(ctx)) return LocalOnly();
            var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, string>>();
            // The key is trimmed, so an empty or whitespace-only value counts as missing.
            var key = body != null && body.TryGetValue("license", out var l) ? l?.Trim() : null;
            if (string.IsNullOrWhiteSpace(key))
                return Results.Json(new { ok = false, message = "No license key supplied." });
            // Both time arguments receive the current UTC time.
            var state = SelfLicenseState.Evaluate(key, selfLicensePubKey, selfLicenseProduct,
                DateTime.UtcNow, DateTime.UtcNow, graceDays);
            // Only a key that evaluates as Valid is written to cfg. A rejected key leaves the
            // saved configuration unchanged.
            if (state.Status != SelfLicenseStatus.Valid)
                return Results.Json(new { ok = false, message = state.Message });
            // The key is saved at once rather than at Apply, so it is kept even if setup is never
            // finished.
            cfg.SelfLicense = key;
            cfg.Save();
            return Results.Json(new { ok = true, message = state.Message });
        });

        app.MapPost("/setup/test-db", async (HttpContext ctx) =>
        {
            if (!IsLocalhost(ctx)) return LocalOnly();
            var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, string>>();
            var db = body != null && body.TryGetValue("db", out var d) ? d?.Trim() : null;
            if (string.IsNullOrWhiteSpace(db))
                return Results.Json(new { ok = false, message = "No connection string supplied." });
            var probe = await ProbeDatabaseAsync(db);
            if (!probe.ok)
                return Results.Json(new { ok = false, message = probe.message });
            // The connection string is saved only after the probe passes, and that includes the
            // case where the probe raised a warning.
            cfg.Db = db;
            cfg.Save();
            return Results.Json(new { ok = true, message = probe.message, warning = probe.warn });
        });

        app.MapPost("/setup/quick-start", async (HttpContext ctx) =>
        {
            if (!IsLocalhost(ctx)) return LocalOnly();
            if (!quickStartAvailable)
                return Results.Json(new { ok = false,
                    message = "The built-in database isn't available in this hosting mode or download. Use the slim download under IIS, or connect your own PostgreSQL." });
            try
            {
                // The warn flag passed to the callback decides whether the message is logged at
                // Warning or Information level.
                var epm = new EmbeddedPostgresManager(appDir, dataRoot,
                    (m, warn) => app.Logger.Log(warn ? LogLevel.Warning : LogLevel.Information, "{Msg}", m));
                await epm.EnsureStartedAsync(cfg);
                // This persists whatever cfg holds once EnsureStartedAsync has completed, so that
                // state survives the restart.
                cfg.Save();
                return Results.Json(new { ok = true,
                    message = "Built-in PostgreSQL is initialized and running. Nothing to install." });
            }
            catch (Exception ex)
            {
                app.Logger.LogError(ex, "Quick Start (embedded PostgreSQL) failed.");
                return Results.Json(new { ok = false, message = "Couldn't start the built-in database: " + ex.Message });
            }
        });

        app.MapPost("/setup/apply", async (HttpContext ctx, IHostApplicationLifetime life) =>
        {
            if (!IsLocalhost(ctx)) return LocalOnly();
            bool startTrial = false;
            try
            {
                var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, JsonElement>>();
                // Only a JSON true or a string that bool.TryParse reads as true, such as "True",
                // starts the trial. Any other value, or no key at all, leaves it false.
                if (body != null && body.TryGetValue("startTrial", out var st))
                    startTrial = st.ValueKind == JsonValueKind.True
                              || (st.ValueKind == JsonValueKind.String && bool.TryParse(st.GetString(), out var sb) && sb);
            }
            catch { /* no body / not JSON: default to Community (no trial) */ }

            // This check applies only when a database is needed. An embedded database counts as
            // configured even though no connection string was entered.
            if (dbNeeded && string.IsNullOrWhiteSpace(cfg.Db) && !cfg.IsEmbedded)
                return Results.Json(new { ok = false, message = "Choose Quick Start or test your own database connection first." });

            // Optional: start the full-edition trial when it is available and no self-license is set.
            if (startTrial && trialAvailable && string.IsNullOrWhiteSpace(cfg.SelfLicense))
            {
                try { new InstantTrialService(InstantTrialService.ResolvePath(), true, null, 3, null).TryStart(DateTime.UtcNow); }
                catch { /* start is best-effort; a failure just leaves the Community fallback */ }
            }

            // Generate a non-empty admin token if neither env nor existing config provides one;
            // an empty token would defeat auth entirely.
            string? printedToken = null;
            if (string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("VALVORIA_ADMIN_TOKEN"))
                && string.IsNullOrWhiteSpace(cfg.AdminToken))
            {
                // 24 random bytes become a 48-character lowercase hex token. It is only generated
                // when neither the environment variable nor the config has one, so an existing
                // token is never replaced.
                cfg.AdminToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                printedToken = cfg.AdminToken;
            }

            // A fresh install needs both the KEK and a platform signing private key.
            // Generate both here if neither env nor config supplies them.
            if (string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("VALVORIA_KEK"))
                && string.IsNullOrWhiteSpace(cfg.Kek))
            {
                // 32 random bytes are stored as a 44-character Base64 string. They are generated
                // only when neither the environment variable nor the config supplies one.
                cfg.Kek = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            }
            if (string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("VALVORIA_SIGNING_KEY"))
                && string.IsNullOrWhiteSpace(cfg.SigningKey))
            {
                using var sk = RSA.Create(2048);
                // The new key is exported as a PKCS#8 private key and stored as Base64.
                cfg.SigningKey = Convert.ToBase64String(sk.ExportPkcs8PrivateKey());
            }

            cfg.Save();
            app.Logger.LogWarning("Setup complete; configuration saved to {Path}. Restarting into normal mode.", cfg.SourcePath);

            // The restart runs on a background task after an 800 ms delay, so this handler can
            // first return its JSON response, including any generated admin token, before the
            // process stops.
            _ = Task.Run(async () =>
            {
                await Task.Delay(800);
                if (WindowsServiceHelpers.IsWindowsService())
                {
                    // Running as a Windows service: a nonzero exit code lets the service's
                    // Recovery action restart it.
                    Environment.Exit(10);
                }
                else if (Environment.UserInteractive && TryRelaunchSelf(app))
                    life.StopApplication();
                else
                    life.StopApplication();
            });
            return Results.Json(new { ok = true, adminToken = printedToken });
        });

        await app.RunAsync();
    }

    /// <summary>
    /// Console mode: starts a fresh copy of the service from the application directory (the
    /// apphost if present, otherwise "dotnet" with the dll) so it comes back up in normal mode.
    /// Returns false and logs a warning if that fails.
    /// </summary>
    private static bool TryRelaunchSelf(WebApplication app)
    {
        try
        {
            var dir = AppContext.BaseDirectory;
            // The apphost has a .exe suffix only on Windows.
            var exe = Path.Combine(dir, OperatingSystem.IsWindows() ? "Valvoria.IssuingService.exe" : "Valvoria.IssuingService");
            ProcessStartInfo psi;
            if (!File.Exists(exe))
            {
                // The dll path is quoted so that a directory containing spaces is passed as a
                // single argument.
                psi = new("dotnet", $"\"{Path.Combine(dir, "Valvoria.IssuingService.dll")}\"")
                { UseShellExecute = false, WorkingDirectory = dir };
            }
            else
            {
                psi = new(exe) { UseShellExecute = false, WorkingDirectory = dir };
            }
            // The new copy starts while this process is still running. The caller stops this
            // process afterwards.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            app.Logger.LogWarning(ex, "Could not relaunch automatically; re-run the launcher to start Valvoria.");
            return false;
        }
    }

    /// <summary>
    /// Connects with the supplied string and checks: server version >= 14, CREATE rights on
    /// the public schema, and whether the public schema already holds tables (reported as a
    /// warning, since an empty database is expected).
    /// </summary>
    internal static async Task<(bool ok, bool warn, string message)> ProbeDatabaseAsync(string connString)
    {
        NpgsqlConnectionStringBuilder b;
        try
        {
            // Npgsql reads both timeouts in seconds. Setting them to 5 overrides any values in the
            // supplied string, so an unreachable host fails fast instead of stalling the setup
            // request.
            b = new NpgsqlConnectionStringBuilder(connString) { Timeout = 5, CommandTimeout = 5 };
        }
        catch (Exception ex)
        {
            return (false, false, "That doesn't look like a valid connection string: " + ex.Message);
        }
        try
        {
            // Any failure from here on is reported as a message with ok false, including bad
            // credentials or a failing query, so the endpoint never throws.
            await using var conn = new NpgsqlConnection(b.ConnectionString);
            await conn.OpenAsync();
            var ver = conn.PostgreSqlVersion;
            // Any server whose major version is below 14 is rejected.
            if (ver.Major < 14)
                return (false, false, $"Connected, but this is PostgreSQL {ver.Major} — Valvoria needs 14 or newer (16 recommended).");

            await using (var cmd = new NpgsqlCommand(
                "select has_schema_privilege(current_user,'public','CREATE')", conn))
                if (!Convert.ToBoolean(await cmd.ExecuteScalarAsync()))
                    return (false, false,
                        "Connected, but this role can't CREATE in the 'public' schema, so Valvoria can't build its tables. Grant it DDL rights (or connect as the database owner) on an empty database.");

            await using (var cmd = new NpgsqlCommand(
                "select count(*) from information_schema.tables where table_schema='public'", conn))
            {
                // count(*) returns a bigint, so it is read as Int64. The count covers only tables
                // this role is allowed to see.
                var tables = Convert.ToInt64(await cmd.ExecuteScalarAsync());
                // Existing tables still give a success result, with warn set, so the connection
                // string is saved anyway.
                if (tables > 0)
                    return (true, true,
                        $"Connected to PostgreSQL {ver.Major} with CREATE rights. Heads-up: the 'public' schema already holds {tables} table(s) — Valvoria expects an empty database. It won't touch existing objects, but a dedicated empty database is strongly recommended.");
            }
            return (true, false, $"Connected to PostgreSQL {ver.Major}. Empty database, CREATE rights confirmed — ready to go.");
        }
        catch (Exception ex)
        {
            return (false, false, "Couldn't connect: " + ex.Message);
        }
    }

    internal static bool IsLocalhost(HttpContext ctx)
    {
        var remote = ctx.Connection.RemoteIpAddress;
        return remote == null || System.Net.IPAddress.IsLoopback(remote);
    }

    internal static IResult LocalOnly() =>
        Results.Json(new { ok = false, message = "Setup can only be completed from the machine Valvoria runs on (localhost)." }, statusCode: 403);
}
