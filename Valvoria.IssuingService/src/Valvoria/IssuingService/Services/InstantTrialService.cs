using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvoria.NodeLock;

namespace Valvoria.IssuingService.Services;

/// <summary>One-time free trial bound to this machine. It lasts a fixed number of days and is
/// non-renewable (the grant is permanent). It is kept in a primary file and a mirror, and both are
/// signed and protected by a high-water clock.</summary>
public sealed class InstantTrialService
{
    /// <summary>Default trial length when none is configured.</summary>
    public const int DefaultTrialDays = 3;

    private readonly string _path;
    /// <summary>Advisory second location that survives deletion of the primary file.</summary>
    private readonly string _mirrorPath;
    private readonly IMachineComponents? _components;
    private readonly int _trialDays;

    public bool Enabled { get; }

    public InstantTrialService(string path, bool enabled, IMachineComponents? components = null,
        int trialDays = DefaultTrialDays, string? mirrorPath = null)
    {
        _path = path;
        _mirrorPath = string.IsNullOrWhiteSpace(mirrorPath) ? DefaultMirrorPath() : mirrorPath;
        Enabled = enabled;
        _components = components;
        // Zero or negative days fall back to the default.
        _trialDays = trialDays <= 0 ? DefaultTrialDays : trialDays;
    }

    private static string DefaultMirrorPath()
    {
        var env = Environment.GetEnvironmentVariable("VALVORIA_INSTANT_TRIAL_MIRROR");
        if (!string.IsNullOrWhiteSpace(env))
            return env;
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(string.IsNullOrEmpty(root) ? "." : root, "RenneRix", "valvoria-instant-trial.json");
    }

    /// <summary>Primary trial file: the environment override, else beside the instance config.</summary>
    public static string ResolvePath()
    {
        var env = Environment.GetEnvironmentVariable("VALVORIA_INSTANT_TRIAL_FILE");
        if (!string.IsNullOrWhiteSpace(env))
            return env;
        var dir = Path.GetDirectoryName(InstanceConfig.ResolvePath());
        return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, "instant-trial.json");
    }

    /// <summary>HMAC-SHA256 grant MAC, keyed with the SHA-256 of a fixed pepper compiled into the
    /// service. It keeps a bare file writer from hand-forging a grant.</summary>
    private const string SigPepper = "INSTANT_TRIAL_SIG_PEPPER_PLACEHOLDER";
    /// <summary>
    /// The key is derived once, when the type is initialised, and is shared by all instances.
    /// </summary>
    private static readonly byte[] SigKey = SHA256.HashData(Encoding.UTF8.GetBytes(SigPepper));

    /// <summary>Thin access lock: the check-then-create in <see cref="TryStart"/> and the
    /// read-modify-write in <see cref="ImportSignedGrant"/> are not atomic on their own.</summary>
    private static readonly object FileGate = new();

    /// <summary>Starts the trial now on first use. Refuses (returns false) if one was ever used on
    /// this machine — that's what makes it non-renewable.</summary>
    public (bool Started, SelfLicenseState State, string Message) TryStart(DateTime nowUtc)
    {
        lock (FileGate)
        {
            var existing = LoadUnlocked();
            // The refusal needs a used grant bound to this machine. A grant bound to another
            // machine does not block, and it is overwritten by a new grant below.
            if (existing is { Used: true } && MachineMatches(existing.Machine))
            {
                // Keep reporting the (expired) trial rather than reviving it.
                return (false, ToState(existing, nowUtc),
                    "The 3-day instant trial has already been used on this machine and is non-renewable. Enter a Valvoria license to continue.");
            }
            var grant = new InstantTrialGrant
            {
                Machine = CurrentMachine(),
                StartedUtc = nowUtc,
                ExpiryUtc = nowUtc.AddDays(_trialDays),
                HighWaterUtc = nowUtc,
                Used = true
            };
            Sign(grant);
            SaveUnlocked(grant);
            return (true, ToState(grant, nowUtc), "Instant trial started.");
        }
    }

    /// <summary>The trial's current state, or <c>null</c> if disabled, never started, or belongs to
    /// another machine.</summary>
    public SelfLicenseState? Evaluate(DateTime nowUtc)
    {
        if (!Enabled)
        {
            return null;
        }

        InstantTrialGrant? grant;
        lock (FileGate)
        {
            grant = LoadUnlocked();
        }

        // A grant with Used false is treated as if no trial exists.
        if (grant is not { Used: true })
        {
            return null;
        }

        if (!MachineMatches(grant.Machine))
        {
            return null;
        }

        return ToState(grant, nowUtc);
    }

    /// <summary>True once this machine's one-time trial has been consumed (active OR expired — "used"
    /// is permanent and independent of the clock).</summary>
    public bool UsedOnThisMachine()
    {
        if (!Enabled)
        {
            return false;
        }

        InstantTrialGrant? grant;
        lock (FileGate)
        {
            grant = LoadUnlocked();
        }

        return grant is { Used: true } && MachineMatches(grant.Machine);
    }

    /// <summary>Serialized, signed copy of this machine's grant for the license backup.
    /// <c>null</c> when there is nothing worth exporting.</summary>
    public string? ExportSignedGrant()
    {
        lock (FileGate)
        {
            var g = LoadValidLocal();
            if (g == null)
            {
                return null;
            }

            // LoadValidLocal returns a Merge or Clone result, and neither copies Sig, so the grant
            // must be signed before it is serialized.
            Sign(g);
            return JsonSerializer.Serialize(g, WriteOpts);
        }
    }

    /// <summary>Recovery-path import of a signed grant. Strictly this MACHINE's grant — merged into
    /// the local one, so an import can never revive or extend a trial. A grant bound to any other
    /// machine is refused.</summary>
    public void ImportSignedGrant(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        InstantTrialGrant? imported;
        try
        {
            // Malformed JSON is ignored rather than reported.
            imported = JsonSerializer.Deserialize<InstantTrialGrant>(json);
        }
        catch
        {
            return;
        }

        // The signature is checked before the machine binding, and any failure makes the import a
        // silent no-op.
        if (imported is not { Used: true } || !Verify(imported))
        {
            return;
        }

        if (!MachineMatches(imported.Machine))
        {
            return; // a backup from another machine never lands here
        }

        lock (FileGate)
        {
            // Merging with the local grant keeps the earlier expiry, so an older or edited backup
            // can only shorten the trial, never lengthen it.
            var merged = Merge(LoadValidLocal(), imported);
            // The merged grant carries no signature until it is signed here. If there is no valid
            // local grant, the import is cloned as it is.
            Sign(merged);
            SaveUnlocked(merged);
        }
    }

    private SelfLicenseState ToState(InstantTrialGrant grant, DateTime nowUtc)
    {
        // Clock-rollback guard: the effective time is the later of now and the stored high-water.
        // For example, if the high-water is day 2 10:00 and the clock is set back to day 1, the
        // effective time stays at day 2 10:00, so the trial gains no time.
        var effective = nowUtc > grant.HighWaterUtc ? nowUtc : grant.HighWaterUtc;
        if (effective > grant.HighWaterUtc)
        {
            grant.HighWaterUtc = effective;
            // HighWaterUtc is part of the signed payload, so the grant must be re-signed after
            // advancing it, or the next load would treat both files as Invalid.
            Sign(grant);
            // A C# lock can be re-entered on the same thread, so when TryStart calls this while
            // already holding FileGate it does not deadlock.
            lock (FileGate)
            {
                try { SaveUnlocked(grant); }
                catch { /* advisory; the next use retries */ }
            }
        }

        // The trial is still active exactly at expiry. For example, a 3-day trial started at day 0
        // 09:00 expires at day 3 09:00, and an effective time of day 3 09:00 still counts as
        // active.
        return effective <= grant.ExpiryUtc
            ? SelfLicenseState.InstantTrialActive(grant.StartedUtc, grant.ExpiryUtc, effective)
            : SelfLicenseState.InstantTrialExpired(grant.StartedUtc, grant.ExpiryUtc);
    }

    private enum Src { Absent, Invalid, Valid }

    private string CurrentMachine() => MachineFingerprint.Current(_components).ToBoundString();

    /// <summary>Fail-CLOSED: a machine that cannot be fingerprinted has no machine to match a stored
    /// grant against.</summary>
    private bool MachineMatches(string stored)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return false;
        }

        try
        {
            // Any fingerprinting failure counts as no match.
            return MachineFingerprint.Current(_components).Matches(stored, 1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Merged grant of the valid primary and mirror; a forced-used grant when only invalid
    /// sources exist; <c>null</c> when neither source exists.</summary>
    private InstantTrialGrant? LoadUnlocked()
    {
        InstantTrialGrant? best = null;
        var tampered = false;
        var laggedSource = false;
        foreach (var src in new[] { _path, _mirrorPath })
        {
            var (source, grant) = ReadSource(src);
            if (source == Src.Valid && grant != null)
            {
                // Merging both valid sources takes the earliest expiry and the latest high-water,
                // so deleting or rolling back one file cannot extend the trial.
                best = Merge(best, grant);
            }
            else
            {
                if (source == Src.Invalid)
                {
                    tampered = true;
                }

                // An absent source and an invalid source both count as lagging, so either is
                // rewritten from the merged grant below.
                laggedSource = true;
            }
        }

        if (best != null)
        {
            // A missing or invalid source is repaired from the merged grant.
            if (laggedSource)
            {
                // A merged grant has no Sig, so it must be signed before it is written.
                Sign(best);
                try
                {
                    SaveUnlocked(best);
                }
                catch
                {
                    // Best effort; the next load retries.
                }
            }

            return best;
        }

        // This is reached only when no source verifies. If one file is valid and the other is
        // invalid, the valid one wins and overwrites the invalid one.
        if (tampered)
        {
            // Neither source carries a valid signature: record the trial as used and expired.
            var forged = TamperedGrant();
            try
            {
                SaveUnlocked(forged);
            }
            catch
            {
                // Best effort; the forced state is still returned.
            }
            return forged;
        }

        // Absent: no file yet this install. TryStart creates it.
        return null;
    }

    /// <summary>Signature-valid presence only (no ratchet). Used by ExportSignedGrant and
    /// ImportSignedGrant; merges the primary and mirror.</summary>
    private InstantTrialGrant? LoadValidLocal()
    {
        InstantTrialGrant? best = null;
        foreach (var src in new[] { _path, _mirrorPath })
        {
            var (source, grant) = ReadSource(src);
            if (source == Src.Valid && grant != null)
            {
                best = Merge(best, grant);
            }
        }

        return best;
    }

    /// <summary>One store's contribution. Invalid ≠ absent: invalid means present but corrupt,
    /// unreadable or signature-failed; absent means no file.</summary>
    private (Src Source, InstantTrialGrant? Grant) ReadSource(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return (Src.Absent, null);
        }

        try
        {
            var grant = JsonSerializer.Deserialize<InstantTrialGrant>(File.ReadAllText(path));
            if (grant == null)
            {
                // A file holding the JSON literal null counts as Invalid (tampered), not Absent.
                return (Src.Invalid, null);
            }

            return Verify(grant) ? (Src.Valid, grant) : (Src.Invalid, null);
        }
        catch
        {
            return (Src.Invalid, null);
        }
    }

    /// <summary>Conjunction merge: earliest start and expiry, latest high-water. <c>used</c> is never
    /// cleared. Machine: a's when it matches this machine, else b's.</summary>
    private InstantTrialGrant Merge(InstantTrialGrant? a, InstantTrialGrant b)
    {
        if (a == null)
        {
            return Clone(b);
        }

        var highWater = a.HighWaterUtc >= b.HighWaterUtc ? a.HighWaterUtc : b.HighWaterUtc;
        return new InstantTrialGrant
        {
            Machine = MachineMatches(a.Machine) ? a.Machine : b.Machine,
            Used = a.Used || b.Used, // NEVER cleared: an already-consumed trial cannot be restarted
            StartedUtc = a.StartedUtc <= b.StartedUtc ? a.StartedUtc : b.StartedUtc,
            ExpiryUtc = a.ExpiryUtc <= b.ExpiryUtc ? a.ExpiryUtc : b.ExpiryUtc,
            HighWaterUtc = highWater
        };
    }

    private static InstantTrialGrant Clone(InstantTrialGrant g) => new()
    {
        Machine = g.Machine,
        Used = g.Used,
        StartedUtc = g.StartedUtc,
        ExpiryUtc = g.ExpiryUtc,
        HighWaterUtc = g.HighWaterUtc
    };

    /// <summary>Grant used only when neither source verifies: used, bound to this machine and already
    /// expired, so tampering can never revive or extend the trial.</summary>
    private InstantTrialGrant TamperedGrant()
    {
        // This uses the system clock, not the nowUtc passed to the public methods.
        var now = DateTime.UtcNow;
        var g = new InstantTrialGrant
        {
            Machine = CurrentMachine(),
            Used = true,
            StartedUtc = now.AddDays(-_trialDays),
            ExpiryUtc = now.AddSeconds(-1), // already expired
            HighWaterUtc = now
        };
        Sign(g);
        return g;
    }

    private void SaveUnlocked(InstantTrialGrant g)
    {
        // Grants that already have a Sig are written as they are, so callers must re-sign after
        // changing any field.
        if (string.IsNullOrEmpty(g.Sig))
        {
            Sign(g);
        }
        var json = JsonSerializer.Serialize(g, WriteOpts);
        // A failure to write the primary file propagates to the caller. Only the mirror write
        // below is swallowed.
        WriteGrant(_path, json);

        try
        {
            WriteGrant(_mirrorPath, json);
        }
        catch
        {
            // Mirror is advisory only: a mirror I/O failure must never fail a trial start.
        }
    }

    /// <summary>Writes the grant, creating its directory if needed, and restricts its permissions.</summary>
    private static void WriteGrant(string path, string json)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            // This also creates missing parent directories and does nothing if the directory
            // already exists.
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(path, json);
        TryRestrictPermissions(path);
    }

    /// <summary>Best-effort owner-only (0600) permissions on non-Windows systems.</summary>
    private static void TryRestrictPermissions(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return;
            }

            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Non-POSIX volume or permission error: best effort only.
        }
    }

    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Material covered by the signature: every field listed once in a FIXED order with a
    /// fixed separator (<see cref="InstantTrialGrant.Sig"/> excluded by construction), each timestamp
    /// rendered as its invariant UTC <c>O</c> string.</summary>
    private static string CanonicalPayload(InstantTrialGrant g) =>
        string.Join("\n",
            g.Machine ?? "",
            g.StartedUtc.ToUniversalTime().ToString("O"),
            g.ExpiryUtc.ToUniversalTime().ToString("O"),
            g.HighWaterUtc.ToUniversalTime().ToString("O"),
            g.Used ? "1" : "0");

    private static string ComputeSig(InstantTrialGrant g)
    {
        using var hmac = new HMACSHA256(SigKey);
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(CanonicalPayload(g))));
    }

    private static void Sign(InstantTrialGrant g) => g.Sig = ComputeSig(g);

    private static bool Verify(InstantTrialGrant g)
    {
        if (string.IsNullOrEmpty(g.Sig))
        {
            return false;
        }

        var expected = ComputeSig(g);
        // The Base64 strings are compared as UTF-8 bytes in fixed time, so the comparison time
        // does not depend on where they differ.
        var actual = Encoding.UTF8.GetBytes(g.Sig);
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        return expectedBytes.Length == actual.Length
               && CryptographicOperations.FixedTimeEquals(expectedBytes, actual);
    }
}

public sealed class InstantTrialGrant
{
    /// <summary>Fingerprint of the machine the trial was started on (binding is permanent).</summary>
    [JsonPropertyName("machine")]
    public string Machine { get; set; } = "";

    /// <summary>Wall-clock (UTC) when the trial was first started.</summary>
    [JsonPropertyName("startedUtc")]
    public DateTime StartedUtc { get; set; }

    /// <summary>Fixed wall-clock end of the trial (<c>startedUtc + days</c>).</summary>
    [JsonPropertyName("expiryUtc")]
    public DateTime ExpiryUtc { get; set; }

    /// <summary>Latest observed time, advanced by use and never decremented.</summary>
    [JsonPropertyName("highWaterUtc")]
    public DateTime HighWaterUtc { get; set; }

    /// <summary>Set once the trial starts and never cleared — permanent non-renewability.</summary>
    [JsonPropertyName("used")]
    public bool Used { get; set; }

    [JsonPropertyName("sig")]
    public string? Sig { get; set; }
}
