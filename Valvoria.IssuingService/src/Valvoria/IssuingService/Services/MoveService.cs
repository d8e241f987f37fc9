using System.Data.Common;
using Npgsql;

namespace Valvoria.IssuingService.Services;

/// <summary>Makes the server reject writes while a store move is restoring.</summary>
public sealed class MaintenanceGate
{
    public bool Active => _active;
    public string Reason => _reason;
    /// <summary>
    /// Reason is written before Active, so a reader that sees Active true also sees the new reason.
    /// </summary>
    public void Enable(string reason) { _reason = reason; _active = true; }
    /// <summary>
    /// Active is cleared before Reason, so a reader never sees an active gate with an empty reason.
    /// </summary>
    public void Disable() { _active = false; _reason = ""; }

    // volatile: a request/worker on another thread must see the flip.
    private volatile bool _active;
    private volatile string _reason = "";
}

/// <summary>
/// Backup + one-way move of the store to a customer's external PostgreSQL: one job at a
/// time; the connection string is swapped only after a full, verified copy (table counts, history ledger, KEK),
/// so a failed move leaves the config untouched.
/// </summary>
public sealed class DatabaseMigrationService(MaintenanceGate gate)
{
    public string Message { get; private set; } = "Idle.";
    private readonly object _lock = new();
    private Task? _job;

    public MoveState State { get; private set; }
    public string? Error { get; private set; }
    public string? LogPath { get; private set; }
    /// <summary>
    /// Failed, Succeeded and the default state are all outside this set, so any of them lets a new
    /// move start.
    /// </summary>
    public bool InProgress => State is MoveState.Testing or MoveState.Dumping or MoveState.Restoring
        or MoveState.Verifying or MoveState.Finalizing;

    public object StatusView() => new
    {
        state = State.ToString().ToLowerInvariant(), message = Message, error = Error,
        inProgress = InProgress, logPath = LogPath,
    };

    /// <summary>Dump the built-in DB to backups/ on demand. Works in either mode.</summary>
    public string Backup(EmbeddedPostgresManager mgr, InstanceConfig cfg, string dataRoot)
    {
        var dir = Path.Combine(dataRoot, "backups");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"valvoria-{DateTime.UtcNow:yyyyMMdd-HHmmss}.dump");
        mgr.DumpAppDb(cfg, file);
        return file;
    }

    public bool TryStartMove(EmbeddedPostgresManager mgr, InstanceConfig cfg, string dataRoot, byte[] kek,
        string targetConnString, Func<string, Task<(bool ok, bool hasExisting, string info)>> probe, Action restart)
    {
        // The check and the switch to Testing share one lock, so two callers cannot both start a
        // move.
        lock (_lock)
        {
            if (InProgress) return false;
            State = MoveState.Testing; Message = "Checking the target database…"; Error = null; LogPath = null;
            // The move runs in the background. True only means it was scheduled; the outcome is
            // reported through State and Message.
            _job = Task.Run(() => RunMoveAsync(mgr, cfg, dataRoot, kek, targetConnString!, probe, restart));
            return true;
        }
    }

    private async Task RunMoveAsync(EmbeddedPostgresManager mgr, InstanceConfig cfg, string dataRoot, byte[] kek,
        string targetConnString, Func<string, Task<(bool ok, bool hasExisting, string info)>> probe, Action restart)
    {
        var dumpFile = Path.Combine(dataRoot, "backups", $"move-{DateTime.UtcNow:yyyyMMdd-HHmmss}.dump");
        try
        {
            // 1. Preflight target.
            var probed = await probe(targetConnString);
            // This returns before the gate is enabled, so an unusable target never pauses writes.
            if (!probed.ok) { Fail("The target database isn't usable: " + probed.info); return; }

            // 2. Gate writes; dump the built-in DB; restore into the target.
            gate.Enable("Valvoria is moving to your PostgreSQL. Writes are paused for a moment.");
            Set(MoveState.Dumping, "Backing up the built-in database…");
            mgr.DumpAppDb(cfg, dumpFile);
            Set(MoveState.Restoring, "Restoring into your PostgreSQL…");
            mgr.RestoreInto(dumpFile, targetConnString);

            // 3. Verify BEFORE committing to it: migration ledger + per-table counts match, KEK decrypts.
            Set(MoveState.Verifying, "Verifying the copy…");
            // The source is still the built-in store, kept unchanged by the gate since the dump.
            await VerifyAsync(mgr.AppConnectionString(cfg), targetConnString, kek);

            // 4. Commit: flip the config and apply it.
            Set(MoveState.Finalizing, "Switching Valvoria to your database…");
            // The config is changed only after verification passes. Any earlier throw leaves the
            // stored Db and Mode as they were.
            cfg.Db = targetConnString;
            cfg.Mode = "external";
            cfg.Save();
            try { mgr.Stop(); } catch { /* best-effort; the restart will settle it */ }
            gate.Disable();

            State = MoveState.Succeeded;
            Message = "Done. Valvoria is restarting on your PostgreSQL. Set VALVORIA_DB to this connection for future installs/automation.";
            // The restart runs on its own task after a short delay, so this method finishes and
            // Succeeded is set first.
            _ = Task.Run(async () => { await Task.Delay(1200); restart(); });
        }
        catch (Exception ex)
        {
            // Rollback: the config was never switched, so Valvoria resumes on the built-in database.
            try { gate.Disable(); } catch { /* ignore */ }
            LogPath = Path.Combine(dataRoot, "pglogs");
            Fail("The move failed and was rolled back — Valvoria is still on the built-in database. " +
                 "Your target may be partly restored; empty it before retrying. Details: " + ex.Message);
        }
        finally
        {
            // The move dump is always removed, whether the move succeeds or fails. Dumps made by
            // Backup are kept.
            try { if (File.Exists(dumpFile)) File.Delete(dumpFile); } catch { /* ignore */ }
        }
    }

    /// <summary>Restored ledger and per-table counts must match the source; if a KEK is given, a restored signing key
    /// must decrypt under it (skipped when there is no signing key to decrypt).</summary>
    private static async Task VerifyAsync(string srcConn, string targetConnString, byte[]? kek)
    {
        var (srcCounts, srcMigrations) = await CountsAndMigrationsAsync(srcConn);
        var (dstCounts, dstMigrations) = await CountsAndMigrationsAsync(targetConnString);
        // Only set equality is checked, so order and duplicate ids do not matter.
        if (!srcMigrations.SetEquals(dstMigrations))
            throw new InvalidOperationException("The migration history on the target doesn't match the source.");
        // Only source tables are checked, so extra tables on the target pass. A table missing from
        // the target is reported as -1.
        foreach (var (table, count) in srcCounts)
            if (!dstCounts.TryGetValue(table, out var c) || c != count)
                throw new InvalidOperationException($"Row count mismatch for '{table}' (source {count}, target {(dstCounts.TryGetValue(table, out var x) ? x : -1)}).");
        if (kek is not null)
        {
            await using var c = new NpgsqlConnection(targetConnString);
            await c.OpenAsync();
            await using var cmd = new NpgsqlCommand("select \"SigningKeyEnc\" from \"Products\" where \"SigningKeyEnc\" is not null limit 1", c);
            // Only one non-null key is sampled. If no product has a key, the check passes.
            if (await cmd.ExecuteScalarAsync() is string enc && !string.IsNullOrEmpty(enc))
            {
                try { TenantSigning.Unprotect(enc, kek); }
                catch { throw new InvalidOperationException("A signing key on the target could not be decrypted with this instance's KEK."); }
            }
        }
    }

    private static async Task<(Dictionary<string, long> counts, HashSet<string> migrations)> CountsAndMigrationsAsync(string connString)
    {
        // Ordinal comparison matches table names case-sensitively, as quoted identifiers are.
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        var migrations = new HashSet<string>(StringComparer.Ordinal);
        await using var c = new NpgsqlConnection(connString);
        await c.OpenAsync();
        var tables = new List<string>();
        await using (var cmd = new NpgsqlCommand("select table_name from information_schema.tables where table_schema='public' and table_type='BASE TABLE'", c))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) tables.Add(r.GetString(0));
        foreach (var t in tables)
        {
            if (t == "__EFMigrationsHistory") continue; // read as a set, not a count
            // Doubling the quote characters keeps the name a single quoted identifier, including
            // its case.
            await using var cmd = new NpgsqlCommand($"select count(*) from \"{t.Replace("\"", "\"\"")}\"", c);
            counts[t] = Convert.ToInt64(await cmd.ExecuteScalarAsync());
        }
        // Without a history table the set stays empty, and two empty sets compare equal.
        if (tables.Contains("__EFMigrationsHistory"))
        {
            await using var cmd = new NpgsqlCommand("select \"MigrationId\" from \"__EFMigrationsHistory\"", c);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) migrations.Add(r.GetString(0));
        }
        return (counts, migrations);
    }

    private void Set(MoveState s, string m) { State = s; Message = m; }
    private void Fail(string m) { State = MoveState.Failed; Error = m; Message = m; }
}
