using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>Append-only, human-readable admin audit log. Who did what, when. Per tenant
/// through <see cref="ValvoriaDbContext"/>'s global query filter.</summary>
public sealed class AuditService
{
    private readonly ValvoriaDbContext _db;

    public AuditService(ValvoriaDbContext db) => _db = db;

    /// <summary>Append one event. Saves by default; pass <paramref name="save"/> false to only stage
    /// it, so it commits atomically with the org mutation the caller is staging (single SaveChanges).</summary>
    public async Task RecordAsync(
        Principal who,
        string action,
        string? target = null,
        string? detail = null,
        bool save = true)
    {
        _db.AuditEvents.Add(new AuditEvent
        {
            TenantId  = who.TenantId,
            ActorId   = who.ActorId,
            ActorName = who.ActorName,
            Action    = action,
            Target    = target,
            Detail    = detail,
            At        = DateTime.UtcNow,
        });
        // With save false the event stays only in the change tracker and is lost unless the caller
        // later calls SaveChanges on the same context.
        if (save)
        {
            await _db.SaveChangesAsync()
                     .ConfigureAwait(false);
        }
    }

    /// <summary>Most-recent events for the tenant, newest first, live per request (filter-backed).</summary>
    public async Task<List<AuditView>> ListAsync(int limit = 200)
        => await ListAsync(null, limit)
               .ConfigureAwait(false);

    /// <summary>Most-recent events, optionally scoped to one target (per-licence history),
    /// newest first. Filtered server-side on read.</summary>
    public async Task<List<AuditView>> ListAsync(string? target, int limit = 200)
        => await ListAsync(target, limit, null, null, null, null, null, 0)
               .ConfigureAwait(false);

    /// <summary>Filtered, paged read, newest first. Scoped to the tenant by the EF
    /// global query filter; all filters are applied server-side.</summary>
    public async Task<List<AuditView>> ListAsync(string? target, int limit,
        string? actor, string? action, string? q,
        DateTime? from, DateTime? to, int offset)
    {
        // Limit is clamped to 1..1000, so zero or negative becomes one row and a huge request
        // becomes at most 1000 rows.
        if (limit < 1)  limit  = 1;
        if (limit > 1000) limit  = 1000;
        // A negative offset would fail in Skip, so it reads from the newest row instead.
        if (offset < 0) offset = 0;

        IQueryable<AuditEvent> rows = _db.AuditEvents.AsQueryable();
        if (!string.IsNullOrEmpty(target))
        {
            rows = rows.Where(x => x.Target == target);
        }

        if (!string.IsNullOrWhiteSpace(actor))
        {
            // Actor match is case-insensitive substring on both id and display name; the needle is
            // lowered once here, the columns are lowered in SQL.
            string a = actor.Trim().ToLowerInvariant();
            rows = rows.Where(x => x.ActorId.ToLower().Contains(a) || x.ActorName.ToLower().Contains(a));
        }

        if (!string.IsNullOrWhiteSpace(action))
        {
            // Action filter is a case-sensitive prefix, so "licence." matches every licence action
            // but not "Licence.".
            string p = action.Trim();
            rows = rows.Where(x => x.Action.StartsWith(p));
        }

        if (!string.IsNullOrWhiteSpace(q))
        {
            string s = q.Trim().ToLowerInvariant();
            rows = rows.Where(x =>
                x.Action.ToLower().Contains(s) ||
                (x.Target != null && x.Target.ToLower().Contains(s)) ||
                (x.Detail != null && x.Detail.ToLower().Contains(s)) ||
                x.ActorName.ToLower().Contains(s));
        }

        // Both bounds are inclusive; from greater than to yields an empty list rather than an
        // error.
        if (from.HasValue)
        {
            // Copied into a local so the query captures a plain DateTime parameter, not the
            // nullable.
            DateTime f = from.Value;
            rows = rows.Where(x => x.At >= f);
        }
        if (to.HasValue)
        {
            DateTime t = to.Value;
            rows = rows.Where(x => x.At <= t);
        }

        // Ordering happens before Skip/Take so pages are stable newest-first; rows sharing the
        // same At may shift between pages.
        List<AuditEvent> data = await rows
            .OrderByDescending(x => x.At)
            .Skip(offset)
            .Take(limit)
            .ToListAsync()
            .ConfigureAwait(false);

        // Projection runs in memory after the query; At is emitted as round-trip "O" text, e.g.
        // 2024-01-02T03:04:05.0000000Z for a UTC value.
        return data
            .Select(x => new AuditView(x.Id.ToString(), x.ActorId, x.ActorName, x.Action, x.Target, x.Detail, x.At.ToString("O")))
            .ToList();
    }
}
