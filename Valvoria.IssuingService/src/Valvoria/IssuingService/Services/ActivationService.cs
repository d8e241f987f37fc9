/*
 * Enforces per-license seat limits and per-tenant device caps when a machine activates or
 * re-validates a license, and deletes activations on request. ActivateAsync and ValidateAsync both
 * go through RunAsync, which retries AttemptAsync on PostgreSQL serialization or deadlock errors.
 * Each attempt opens its own SERIALIZABLE transaction via BeginTxAsync and checks the license. It
 * then refreshes an existing activation or, when activating, adds a new one after the seat and
 * plan checks. FreeSeatAsync deletes one activation row with no explicit transaction.
 */
namespace Valvoria.IssuingService.Services;

using System.Data;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

/// <summary>Server-side activation/seat enforcement. SERIALIZABLE transactions, retried on serialization failure.</summary>
public sealed class ActivationService
{
    private readonly ValvoriaDbContext _db;
    public ActivationService(ValvoriaDbContext db) { _db = db; }

    public Task<ActivationOutcome> ActivateAsync(string key, string machineId, string product, DateTime nowUtc, ActivationMeta? meta = null)
        => RunAsync(key, machineId, product, nowUtc, consumeSeat: true, meta: meta);

    /// <summary>Check seat standing WITHOUT consuming one if absent — used for periodic re-validation.</summary>
    public Task<ActivationOutcome> ValidateAsync(string key, string machineId, string product, DateTime nowUtc, ActivationMeta? meta = null)
        => RunAsync(key, machineId, product, nowUtc, consumeSeat: false, meta: meta);

    private async Task<ActivationOutcome> RunAsync(string key, string machineId, string product, DateTime nowUtc, bool consumeSeat, ActivationMeta? meta = null)
    {
        // Six attempts in all: failures on attempts 1–5 are retried, and a serialization failure
        // on the sixth falls out of the filter and reaches the caller.
        const int maxAttempts = 6;
        for (var attempt = 1;; attempt++)
        {
            try { return await AttemptAsync(key, machineId, product, nowUtc, consumeSeat, meta).ConfigureAwait(false); }
            catch (Exception ex) when (attempt < maxAttempts && IsSerializationFailure(ex))
            {
                // Drops entities tracked by the failed attempt so the next one re-queries instead
                // of reusing stale or half-saved state.
                _db.ChangeTracker.Clear();
                // Linear backoff with jitter: attempt 1 waits 10–24 ms (5 + 5..19), attempt 5
                // waits 30–44 ms.
                await Task.Delay((5 * attempt) + Random.Shared.Next(5, 20)).ConfigureAwait(false);
            }
        }
    }

    private static bool IsSerializationFailure(Exception ex)
    {
        // Walks the inner-exception chain because EF Core wraps provider errors; SQLSTATE 40001 is
        // a serialization failure and 40P01 a detected deadlock.
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is Npgsql.PostgresException pg && (pg.SqlState == "40001" || pg.SqlState == "40P01"))
                return true;
        return false;
    }

    /// <summary>
    /// Copies only non-blank metadata, so an omitted field keeps its stored value; LeaseExpiresUtc
    /// can be set here but never cleared.
    /// </summary>
    private static void ApplyMeta(Activation a, ActivationMeta? meta)
    {
        if (meta is null) return;
        if (!string.IsNullOrWhiteSpace(meta.Os)) a.Os = meta.Os;
        if (!string.IsNullOrWhiteSpace(meta.Hostname)) a.Hostname = meta.Hostname;
        if (!string.IsNullOrWhiteSpace(meta.AppVersion)) a.AppVersion = meta.AppVersion;
        if (!string.IsNullOrWhiteSpace(meta.Ip)) a.Ip = meta.Ip;
        if (meta.LeaseExpiresUtc is not null) a.LeaseExpiresUtc = meta.LeaseExpiresUtc;
    }

    private async Task<ActivationOutcome> AttemptAsync(string key, string machineId, string product, DateTime nowUtc, bool consumeSeat, ActivationMeta? meta = null)
    {
        // Null on non-relational providers, hence the null checks before commit; each early return
        // disposes the transaction uncommitted, which rolls it back.
        using var tx = await BeginTxAsync().ConfigureAwait(false);

        var license = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == key).ConfigureAwait(false);
        // An empty product skips the product check; otherwise it must match ignoring case, and a
        // mismatch looks the same as an unknown key.
        if (license is null || (!string.IsNullOrEmpty(product) && !string.Equals(license.Product, product, StringComparison.OrdinalIgnoreCase)))
            return new ActivationOutcome("not_found");
        if (license.Revoked) return new ActivationOutcome("revoked", License: license);
        // Strictly after expiry: a check at exactly ExpiryUtc still passes.
        if (license.ExpiryUtc is { } exp && nowUtc > exp) return new ActivationOutcome("expired", License: license);

        var existing = await _db.Activations.FirstOrDefaultAsync(a => a.LicenseId == license.Id && a.MachineId == machineId).ConfigureAwait(false);
        // An already registered machine is refreshed with no seat or plan check, for both activate
        // and validate; the used count is re-read after the save.
        if (existing is not null)
        {
            existing.LastSeen = nowUtc;
            ApplyMeta(existing, meta);
            await _db.SaveChangesAsync().ConfigureAwait(false);
            var usedNow = await _db.Activations.CountAsync(a => a.LicenseId == license.Id).ConfigureAwait(false);
            if (tx is not null) await tx.CommitAsync().ConfigureAwait(false);
            return new ActivationOutcome("ok", license.Seats, usedNow, license);
        }

        if (!consumeSeat) return new ActivationOutcome("not_found", License: license); // validate never consumes a seat

        var used = await _db.Activations.CountAsync(a => a.LicenseId == license.Id).ConfigureAwait(false);
        // Example: Seats = 3 with 3 rows rejects; with 2 rows the device is added and the result
        // reports 3 used.
        if (used >= license.Seats)
            return new ActivationOutcome("seat_limit", license.Seats, used, license);

        // Plan cap: total distinct devices across this tenant's licenses, read INSIDE the SERIALIZABLE tx (so
        // concurrent first-activations cannot both slip past the cap via a stale per-process count).
        var planKey = await _db.Tenants.Where(t => t.Id == license.TenantId).Select(t => t.Plan).FirstOrDefaultAsync().ConfigureAwait(false);
        // A missing tenant, an empty plan key or a plan with no MaxActiveDevices value all skip
        // the cap.
        if (!string.IsNullOrEmpty(planKey))
        {
            var cap = await _db.Plans.Where(p => p.Key == planKey).Select(p => p.MaxActiveDevices).FirstOrDefaultAsync().ConfigureAwait(false);
            if (cap is { } cap2)
            {
                var tenantLicenseIds = await _db.Licenses.Where(l => l.TenantId == license.TenantId).Select(l => l.Id).ToListAsync().ConfigureAwait(false);
                // A machine already active on any of the tenant's licenses adds no new distinct
                // device, so it bypasses the cap.
                var known = await _db.Activations.AnyAsync(a => a.MachineId == machineId && tenantLicenseIds.Contains(a.LicenseId)).ConfigureAwait(false);
                if (!known)
                {
                    // COUNT(DISTINCT) over the tenant's activations.
                    var distinctDevices = await _db.Activations.Where(a => tenantLicenseIds.Contains(a.LicenseId)).Select(a => a.MachineId).Distinct().CountAsync().ConfigureAwait(false);
                    // Example: cap 10 with 10 distinct machines rejects; the result reuses
                    // seat_limit with this license's own seat figures.
                    if (distinctDevices >= cap2) return new ActivationOutcome("seat_limit", license.Seats, used, license);
                }
            }
        }

        var activation = new Activation { LicenseId = license.Id, MachineId = machineId, FirstSeen = nowUtc, LastSeen = nowUtc };
        ApplyMeta(activation, meta);
        _db.Activations.Add(activation);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        if (tx is not null) await tx.CommitAsync().ConfigureAwait(false);
        return new ActivationOutcome("ok", license.Seats, used + 1, license, true);
    }

    /// <summary>Server-side seat release.</summary>
    public async Task<string> FreeSeatAsync(string key, string machineId, string product)
    {
        // Revoked and expired licenses can still release seats; an unknown key and an unknown
        // machine both return not_found.
        var license = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == key).ConfigureAwait(false);
        if (license is null || (!string.IsNullOrEmpty(product) && !string.Equals(license.Product, product, StringComparison.OrdinalIgnoreCase)))
            return "not_found";
        var existing = await _db.Activations.FirstOrDefaultAsync(a => a.LicenseId == license.Id && a.MachineId == machineId).ConfigureAwait(false);
        if (existing is null) return "not_found";
        _db.Activations.Remove(existing);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return "ok";
    }

    // Null when the provider isn't relational.
    private async Task<IDbContextTransaction?> BeginTxAsync()
    {
        // Non-relational providers such as the in-memory one get no transaction.
        if (!_db.Database.IsRelational()) return null;
        return await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable).ConfigureAwait(false);
    }
}
