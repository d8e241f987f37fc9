namespace Valvoria.IssuingService.Services;

using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Persisted instance configuration — the durable source of truth for how the appliance runs.
///
/// Precedence (highest wins): environment variable → saved config file → built-in default.
/// Env wins so a container/CI/launchd unit stays authoritative and reproducible; the file is what
/// the install wizard writes so a desktop user never has to set env vars. The wizard writes an
/// ABSOLUTE path into the service unit (launchd/systemd/sc), so it never depends on a per-user
/// $XDG_CONFIG_HOME that would resolve differently between the interactive shell and the daemon.
/// </summary>
public sealed class InstanceConfig
{
    // ── secret at-rest protection ---------------------------------------------------------------
    // The stored postgres passwords are secrets. On Windows they are protected with DPAPI (machine
    // scope); they are stored as "dpapi:<base64>". Everywhere else — and as the documented escape
    // hatch — they are stored as "plain:<value>". Unrecognised or undecryptable stored values yield
    // no secret, so the service falls back to the env-var path.
    private const string PlainPrefix = "plain:";

    /// <summary>Resolve the config file path; honours $VALVORIA_CONFIG_FILE for override (tests, advanced).</summary>
    public static string ResolvePath()
    {
        string? over = Environment.GetEnvironmentVariable("VALVORIA_CONFIG_FILE");
        // The override is returned as given, without validation or trimming.
        if (!string.IsNullOrWhiteSpace(over)) return over!;
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valvoria", "config.json");
        // macOS + Linux: the absolute data dir the wizard/container both mount. The service always
        // runs with VALVORIA_CONFIG_FILE pointing at the wizard's absolute path, so this default
        // only matters for a manual/unmanaged dev run.
        return "/data/valvoria.config.json";
    }

    /// <summary>Load the config; returns an empty config when the file is absent or unreadable.</summary>
    public static InstanceConfig Load(string? path = null)
    {
        path ??= ResolvePath();
        try
        {
            if (File.Exists(path))
            {
                // A file containing JSON null deserializes to null, and that is treated as an
                // empty config. SourcePath is assigned afterwards because it is never read from
                // JSON.
                var c = JsonSerializer.Deserialize<InstanceConfig>(File.ReadAllText(path)) ?? new InstanceConfig();
                c.SourcePath = path;
                return c;
            }
        }
        catch { /* malformed file → treated as empty; boot continues with env/defaults */ }
        // The path is recorded even when the file is missing or malformed, so a later Save writes
        // back to the same place.
        return new InstanceConfig { SourcePath = path };
    }

    /// <summary>Persist to the config path; creates the parent directory; restricts permissions best-effort.</summary>
    public void Save(string? path = null)
    {
        // The save target is the explicit path, then the path loaded from, then the resolved
        // default.
        path ??= SourcePath ?? ResolvePath();
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        string json = JsonSerializer.Serialize(this, WriteOpts);
        var fsOpts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) fsOpts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var fs = new FileStream(path, fsOpts))
        using (var writer = new StreamWriter(fs))
            writer.Write(json);
        // Owner-only on POSIX (0600). Best-effort — never throws if the FS doesn't support chmod.
        TryRestrictPermissions(path);
        // SourcePath is updated only after the write succeeds; a throwing write leaves it
        // unchanged.
        SourcePath = path;
    }

    /// <summary>Env var wins, then the saved config, then a fallback. Whitespace-only env is ignored.</summary>
    public static string? Pick(string? envValue, string? fileValue, string? fallback = null)
    {
        // The env value is returned untrimmed; whitespace only decides whether it counts.
        if (!string.IsNullOrWhiteSpace(envValue)) return envValue;
        if (!string.IsNullOrWhiteSpace(fileValue)) return fileValue;
        return fallback;
    }

    /// <summary>True when the installed mode is "embedded".</summary>
    [JsonIgnore] public bool IsEmbedded => string.Equals(Mode, "embedded", StringComparison.OrdinalIgnoreCase);

    // ── secret at-rest protection ---------------------------------------------------------------
    /// <summary>Encode a secret for storage in the config file. Windows: DPAPI ciphertext
    /// ("dpapi:&lt;base64&gt;") bound to the machine. Elsewhere — or if DPAPI is unavailable —
    /// documented plaintext ("plain:&lt;value&gt;") so the config stays usable out of the box.</summary>
    public static string? Protect(string plaintext)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Machine scope means any account on this machine can decrypt the value, but it
                // cannot be decrypted on another machine.
                byte[] cipher = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(plaintext), null,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine);
                return "dpapi:" + Convert.ToBase64String(cipher);
            }
            catch { /* DPAPI unusable in this context → fall through to plaintext (never throw) */ }
        }
        return PlainPrefix + plaintext;
    }

    /// <summary>Decode a stored secret. Accepts "dpapi:" (decrypted via DPAPI where available) and
    /// the documented "plain:" form. Any other / malformed / undecryptable value yields null so a
    /// caller falls back to its own default rather than throwing.</summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        // "plain:" is checked first. "plain:" with nothing after it returns an empty string, not
        // null.
        if (stored.StartsWith(PlainPrefix, StringComparison.Ordinal)) return stored[PlainPrefix.Length..];
        // On a non-Windows host a "dpapi:" value falls through to null, so the caller uses its
        // env-var path instead.
        if (stored.StartsWith("dpapi:", StringComparison.Ordinal) && OperatingSystem.IsWindows())
        {
            try
            {
                // Malformed base64 throws here and also ends in null.
                byte[] cipher = Convert.FromBase64String(stored["dpapi:".Length..]);
                byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    cipher, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            catch { return null; }   // can't decrypt (different machine) → no secret here
        }
        return null;   // unrecognised scheme → no secret
    }

    private static void TryRestrictPermissions(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return;   // ACLs inherit from %PROGRAMDATA%; not set here
            // UserRead | UserWrite is mode 0600, with no group or other access.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { /* best effort */ }
    }

    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonPropertyName("db")] public string? Db { get; set; }
    [JsonPropertyName("selfLicense")] public string? SelfLicense { get; set; }
    /// <summary>
    /// This bool is not nullable, so WhenWritingNull never omits it and false is always written.
    /// </summary>
    [JsonPropertyName("communityMode")] public bool CommunityMode { get; set; }
    [JsonPropertyName("adminToken")] public string? AdminToken { get; set; }
    [JsonPropertyName("kek")] public string? Kek { get; set; }
    [JsonPropertyName("signingKey")] public string? SigningKey { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }                 // "issuing" | "embedded"
    [JsonPropertyName("port")] public int? Port { get; set; }

    /// <summary>Embedded only — the postgres superuser password, STORED SELF-PROTECTED
    /// (DPAPI on Windows, documented plaintext elsewhere; see <see cref="Protect"/>/<see cref="Unprotect"/>).</summary>
    [JsonPropertyName("pgSuperPwProtected")] public string? PgSuperPwProtected { get; set; }

    /// <summary>Embedded only — the application's runtime postgres password,
    /// STORED SELF-PROTECTED the same way as <see cref="PgSuperPwProtected"/>.</summary>
    [JsonPropertyName("pgAppPwProtected")] public string? PgAppPwProtected { get; set; }

    /// <summary>Path the config was loaded from / will be saved to. Not serialized.</summary>
    [JsonIgnore] public string? SourcePath { get; private set; }
}
