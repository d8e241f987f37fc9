/*
 * Moves a licence to a new licensee and logs the move. TransferAsync checks the input and loads
 * the licence, then adds a transfer row with the old and new licensee. It updates the licence and
 * saves both in a single SaveChangesAsync call. HistoryAsync lists a licence's rows oldest first,
 * and outcomes are reported through TransferResult status strings instead of exceptions.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Reassigns a licence's licensee (its customer entity).
/// Each transfer is recorded in LicenseTransfers (from / to / who / when).
/// </summary>
public sealed class TransferService
{
    private readonly ValvoriaDbContext _db;
    public TransferService(ValvoriaDbContext db) => _db = db;

    public async Task<TransferResult> TransferAsync(string licenseId, string toLicensee, string? actor, string? note)
    {
        // A blank target is rejected before any database query.
        if (string.IsNullOrWhiteSpace(toLicensee))
            return new TransferResult(TransferResult.Invalid, null);
        var lic = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == licenseId).ConfigureAwait(false);
        if (lic is null) return new TransferResult(TransferResult.NotFound, null);

        var newLicensee = toLicensee.Trim();
        // FromLicensee must be read before the licence is overwritten below. Blank actor or note
        // becomes null, and a transfer to the same licensee is still logged.
        var row = new LicenseTransfer
        {
            LicenseId = lic.Id,
            FromLicensee = lic.Licensee,
            ToLicensee = newLicensee,
            Actor = string.IsNullOrWhiteSpace(actor) ? null : actor.Trim(),
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };
        _db.LicenseTransfers.Add(row);
        lic.Licensee = newLicensee;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return new TransferResult(TransferResult.Ok, row);
    }

    public Task<List<LicenseTransfer>> HistoryAsync(string licenseId) =>
        _db.LicenseTransfers.Where(t => t.LicenseId == licenseId).OrderBy(t => t.At).ToListAsync();
}

public sealed record TransferResult(string Status, LicenseTransfer? Transfer)
{
    /// <summary>
    /// Callers compare Status against these strings, and IsOk is true only for "ok".
    /// </summary>
    public const string Ok = "ok", NotFound = "not_found", Invalid = "invalid";
    public bool IsOk => Status == Ok;
}
