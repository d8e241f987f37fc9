/*
 * Applies revocations or seat counts to many licenses in one call and reports a result for each id
 * in input order. Each id is trimmed, checked, looked up on its own and changed on the tracked
 * entity. A single SaveChangesAsync at the end commits every change together.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

// Bulk operations. Revoke/seat updates go through the tenant-filtered DbContext — a caller can
// never touch a license outside its tenant.
public sealed class BulkAdminService
{
    private readonly ValvoriaDbContext _db;
    public BulkAdminService(ValvoriaDbContext db) => _db = db;

    public async Task<List<BulkItemResult>> BulkRevokeAsync(IEnumerable<string> ids)
    {
        var results = new List<BulkItemResult>();
        // A null sequence yields an empty result list. A duplicated id is processed again and
        // reported "ok" each time it appears.
        foreach (var raw in ids ?? Enumerable.Empty<string>())
        {
            var id = (raw ?? "").Trim();
            if (id.Length == 0) { results.Add(new BulkItemResult(id, "invalid", "empty id")); continue; }
            var l = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == id).ConfigureAwait(false);
            if (l is null) { results.Add(new BulkItemResult(id, "not_found", null)); continue; }
            l.Revoked = true;
            results.Add(new BulkItemResult(id, "ok", null));
        }
        // The save happens once after the loop, so if it fails an exception is thrown and no
        // result list is returned.
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return results;
    }

    public async Task<List<BulkItemResult>> BulkSetSeatsAsync(IEnumerable<(string Id, int Seats)> items)
    {
        var results = new List<BulkItemResult>();
        foreach (var (raw, seats) in items ?? Enumerable.Empty<(string, int)>())
        {
            var id = (raw ?? "").Trim();
            if (id.Length == 0) { results.Add(new BulkItemResult(id, "invalid", "empty id")); continue; }
            // Zero seats is accepted. Only negative counts are rejected, and those ids are never
            // looked up.
            if (seats < 0) { results.Add(new BulkItemResult(id, "invalid", "seats must be >= 0")); continue; }
            var l = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == id).ConfigureAwait(false);
            if (l is null) { results.Add(new BulkItemResult(id, "not_found", null)); continue; }
            l.Seats = seats;
            results.Add(new BulkItemResult(id, "ok", $"seats={seats}"));
        }
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return results;
    }
}
