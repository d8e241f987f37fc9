/*
 * Starts the service's Program in memory through WebApplicationFactory, with each instance on its
 * own newly created PostgreSQL database. Settings reach Program only through process environment
 * variables. The constructor therefore creates the database and builds defaults that point at a
 * temp directory and use a random 32-byte key. It lets the caller's dictionary override them,
 * clears leftover VALVORIA_ variables, and writes the rest, all before CreateClient boots the
 * host. Because the environment is shared by the whole process, the assembly attribute turns off
 * parallel test runs.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valvoria.Tests.Service;

/// <summary>
/// Boots the service's own Main against a fresh database on the CI PostgreSQL (VALVORIA_TEST_DB).
/// Main reads its settings from the environment, so the factory sets them before the first request.
/// </summary>
public sealed class ServiceFactory : WebApplicationFactory<Program>
{
    public const string AdminToken = "test-admin-token";
    public string ConnectionString { get; }

    public ServiceFactory() : this(null) { }

    public ServiceFactory(IDictionary<string, string?>? env)
    {
        var baseConn = Environment.GetEnvironmentVariable("VALVORIA_TEST_DB")
            ?? "Host=127.0.0.1;Port=55432;Database=valvoria;Username=valvoria;Password=valvoria";
        ConnectionString = CreateDatabase(baseConn);
        var dir = Directory.CreateTempSubdirectory("valvoria-test").FullName;
        var settings = new Dictionary<string, string?>
        {
            ["VALVORIA_ALLOW_ROOT"] = "1",
            ["VALVORIA_DB"] = ConnectionString,
            ["VALVORIA_ADMIN_TOKEN"] = AdminToken,
            ["VALVORIA_KEK"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            ["VALVORIA_CONFIG_FILE"] = Path.Combine(dir, "config.json"),
            ["VALVORIA_INSTANT_TRIAL_FILE"] = Path.Combine(dir, "trial.json"),
            ["VALVORIA_INSTANT_TRIAL_MIRROR"] = Path.Combine(dir, "trial-mirror.json"),
            ["VALVORIA_TELEMETRY_DIR"] = dir,
            ["VALVORIA_NO_TELEMETRY"] = "1",
            ["VALVORIA_NO_UPDATE_CHECK"] = "1",
            ["VALVORIA_GEOIP_URL"] = " ",
        };
        // A caller entry with a null value replaces a default and then deletes that variable,
        // because SetEnvironmentVariable with null removes it.
        foreach (var (k, v) in env ?? new Dictionary<string, string?>()) settings[k] = v;
        // Settings another test set must not leak into this boot.
        foreach (var k in Environment.GetEnvironmentVariables().Keys.Cast<string>())
            if (k.StartsWith("VALVORIA_") && k != "VALVORIA_TEST_DB" && !settings.ContainsKey(k)) Environment.SetEnvironmentVariable(k, null);
        foreach (var (k, v) in settings) Environment.SetEnvironmentVariable(k, v);
    }

    /// <summary>A client that sends the admin token.</summary>
    public HttpClient Admin()
    {
        var c = CreateClient();
        c.DefaultRequestHeaders.Add("X-Admin-Token", AdminToken);
        return c;
    }

    public static string CreateDatabase(string baseConn)
    {
        // The N format gives 32 hex digits with no dashes, so the quoted name is t_ followed by 32
        // hex characters and differs on each call.
        var name = "t_" + Guid.NewGuid().ToString("N");
        using (var c = new NpgsqlConnection(baseConn))
        {
            c.Open();
            using var cmd = new NpgsqlCommand($"create database \"{name}\"", c);
            cmd.ExecuteNonQuery();
        }
        // The returned string targets the new database with Npgsql pooling turned off, so no
        // pooled connections to it stay open after use.
        return new NpgsqlConnectionStringBuilder(baseConn) { Database = name, Pooling = false }.ConnectionString;
    }
}
