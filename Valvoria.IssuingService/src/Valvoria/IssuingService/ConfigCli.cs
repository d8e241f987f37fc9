/*
 * Command-line handling for a "config" first argument, used to inspect and edit the persisted
 * instance config instead of starting the service. Run loads the InstanceConfig once, dispatches
 * on the lowercased subcommand, and then ends the process with an exit code. Each setter mutates
 * the loaded config and calls Save only after its input passes its checks. The self-license is
 * checked against the embedded public key before saving. The database test reads the same
 * environment-first order as the runtime.
 */
using System.Security.Cryptography;
using Valvoria.IssuingService.Services;
using Microsoft.Extensions.Configuration;

namespace Valvoria.IssuingService;

/// <summary>
/// App-layer config commands. They edit the persisted config file, never an environment
/// variable. Environment still wins at runtime; these only change what a later boot falls back to.
/// </summary>
public static class ConfigCli
{
    /// <summary>
    /// Passed as the public key to SelfLicenseState.Evaluate when set-license validates a license.
    /// </summary>
    private const string BakedPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAv8B5EdSh6XPlsUUJi1GGOEnEcE9I5yyX+36ZIiHRLttcO3f/N9S73LtXTLTTsl8iH+sjwP0ye4iMIv7q2OznOkRMeKpGKEtrx/olwWaDnZozyDNXnYNaRueBCNA7bVV8O+mF+anUrgPUwkLR3CLwB4Yd9oSQ79rVVh896EtMPxbnAr99YoReBqZD1TkcYKyRktg7IYoBT5+zrN+7M1dE4Q0p+YJCWwERS7cG+xro0mJIpuHDCCd9uHHwgzdYrgDyZlOE507uv1E/92x7Q8orOxx+EPfMMOX4I4in0x9EcxlrgkYtGAV7SAwcrNENM3b6ZYAok9G7PdNaSkQQ83aADQIDAQAB";

    public static async Task Run(string[] args)
    {
        // Returning here without exiting lets any other argument list fall through to normal
        // service startup.
        if (args.Length == 0 || !string.Equals(args[0], "config", StringComparison.OrdinalIgnoreCase)) return;

        var cfg = InstanceConfig.Load();
        // A missing subcommand becomes "help", which matches no case and so prints usage.
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "help";

        try
        {
            switch (sub)
            {
                case "show":
                    Show(cfg);
                    break;
                case "set-db":
                    SetDb(cfg, args);
                    break;
                case "set-license":
                    SetLicense(cfg, args);
                    break;
                case "gen-secrets":
                    GenSecrets(cfg);
                    break;
                case "test":
                    await TestAsync(cfg);
                    break;
                default:
                    Usage();
                    break;
            }

            // Exiting here stops the caller from going on to boot the service after a config
            // command. The exit codes are 0 for success, 2 for a CliError (bad usage or a rejected
            // license) and 1 for any other exception.
            Environment.Exit(0);
        }
        catch (CliError e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            Environment.Exit(2);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            Environment.Exit(1);
        }
    }

    private static void Show(InstanceConfig cfg)
    {
        Console.WriteLine("config file : " + cfg.SourcePath);
        Console.WriteLine("database    : " + (string.IsNullOrWhiteSpace(cfg.Db) ? "(not set)" : RedactDb(cfg.Db)));
        Console.WriteLine("self-license: " + (string.IsNullOrWhiteSpace(cfg.SelfLicense) ? "(not set)" : "set"));
        Console.WriteLine("admin token : " + (string.IsNullOrWhiteSpace(cfg.AdminToken) ? "(not set)" : "set"));
        Console.WriteLine("KEK         : " + (string.IsNullOrWhiteSpace(cfg.Kek) ? "(not set)" : "set"));
        Console.WriteLine("signing key : " + (string.IsNullOrWhiteSpace(cfg.SigningKey) ? "(not set)" : "set"));
        Console.WriteLine("(environment variables, when set, override these at runtime.)");
    }

    private static void SetDb(InstanceConfig cfg, string[] args)
    {
        // The connection string must be the third argument, quoted if it has spaces; it is saved
        // without being tested.
        if (args.Length <= 2) throw new CliError("usage: config set-db \"<connection string>\"");
        var conn = args[2];
        cfg.Db = conn.Trim();
        cfg.Save();
        Console.WriteLine("saved database connection to " + cfg.SourcePath);
    }

    private static void SetLicense(InstanceConfig cfg, string[] args)
    {
        string? raw = null;
        var rest = args.Skip(2).ToArray();
        // The loop stops one short of the end so every flag has a value after it; a trailing flag
        // with no value is ignored. If both flags appear, the later one wins: "--file a.json
        // --inline {...}" keeps the inline text.
        for (var i = 0; i < rest.Length - 1; i++)
        {
            if (rest[i] == "--file") raw = File.ReadAllText(rest[i + 1]);
            else if (rest[i] == "--inline") raw = rest[i + 1];
        }
        if (string.IsNullOrWhiteSpace(raw)) throw new CliError("usage: config set-license (--file <path> | --inline <json>)");

        var product = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_PRODUCT") ?? "valvoria-self-hosted";
        // The baked public key is the authority for verifying the license.
        var publicKey = string.IsNullOrEmpty(BakedPublicKey) ? null : BakedPublicKey;
        // Only a Valid status lets the license be saved; any other status aborts with Evaluate's
        // message, giving exit code 2.
        var evaluated = SelfLicenseState.Evaluate(raw!, publicKey, product, DateTime.UtcNow, DateTime.UtcNow, 15);
        if (evaluated.Status != SelfLicenseStatus.Valid)
            throw new CliError(evaluated.Message);

        // Validation ran on the untrimmed text, and the trimmed copy is what gets persisted.
        cfg.SelfLicense = raw.Trim();
        cfg.Save();
        Console.WriteLine("license accepted (" + evaluated.Message + ") and saved to " + cfg.SourcePath);
    }

    private static void GenSecrets(InstanceConfig cfg)
    {
        var changed = false;
        // Each secret is generated only when blank, so rerunning never replaces an existing token
        // or key.
        if (string.IsNullOrWhiteSpace(cfg.AdminToken))
        {
            // 24 random bytes give a 48-character lowercase hex token.
            cfg.AdminToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            Console.WriteLine("admin token : " + cfg.AdminToken + "   (save this — it gates every /admin endpoint)");
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(cfg.Kek))
        {
            // 32 random bytes, Base64-encoded to 44 characters.
            cfg.Kek = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            Console.WriteLine("KEK         : generated");
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(cfg.SigningKey))
        {
            using var rsa = RSA.Create(2048);
            // The new 2048-bit RSA key is stored as Base64 of its PKCS#8 private-key encoding.
            cfg.SigningKey = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey());
            Console.WriteLine("signing key : generated");
            changed = true;
        }
        // The file is left untouched when nothing was generated.
        if (!changed) { Console.WriteLine("all secrets already set; nothing generated."); return; }
        cfg.Save();
        Console.WriteLine("saved to " + cfg.SourcePath);
    }

    private static async Task TestAsync(InstanceConfig cfg)
    {
        // VALVORIA_DB takes precedence over the file, matching the runtime order.
        var db = Environment.GetEnvironmentVariable("VALVORIA_DB") ?? cfg.Db;
        if (string.IsNullOrWhiteSpace(db)) throw new CliError("no database configured — set one with: config set-db \"<conn>\"");
        var (ok, warning, summary) = await SetupHost.ProbeDatabaseAsync(db);
        Console.WriteLine(summary);
        // A failed probe exits with 1 directly, before Run's Exit(0) is reached.
        if (!ok) Environment.Exit(1);
        if (warning) Console.WriteLine("(warning — see above)");
    }

    private static string RedactDb(string conn)
    {
        // Empty segments are dropped, so "Host=x;;Password=p;" comes back as
        // "Host=x;Password=***". The key keeps its original spacing and case, and only the value
        // is masked.
        var parts = conn.Split(';', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            var kv = parts[i].Split('=', 2);
            if (kv.Length == 2 && (kv[0].Trim().Equals("Password", StringComparison.OrdinalIgnoreCase)
                                   || kv[0].Trim().Equals("Pwd", StringComparison.OrdinalIgnoreCase)))
                parts[i] = kv[0] + "=***";
        }
        return string.Join(';', parts);
    }

    private static void Usage()
    {
        Console.WriteLine("""
Valvoria configuration
  config show                                  show the current persisted config (secrets redacted)
  config set-db "<connection string>"          set the PostgreSQL connection string
  config set-license --file <path>             set the self-license from a file (validated)
  config set-license --inline <json>           set the self-license inline (validated)
  config gen-secrets                           generate admin token / KEK / signing key if unset
  config test                                  connect to the configured DB and check it's usable

These write the persisted config file; environment variables still override at runtime.
""");
    }

    /// <summary>
    /// A separate exception type lets Run tell usage and validation errors (exit 2) apart from
    /// unexpected failures (exit 1).
    /// </summary>
    private sealed class CliError : Exception
    {
        public CliError(string m) : base(m) { }
    }
}
