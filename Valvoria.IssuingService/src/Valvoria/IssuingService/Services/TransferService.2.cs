/*
 * Moves a license to a new licensee by adding a LicenseTransfer row with the old and new names and
 * overwriting the license's Licensee, and both changes are saved together. HistoryAsync returns
 * those rows in time order.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Transfer is set only when Status is Ok, and callers branch on IsOk or the status strings.
/// </summary>
public sealed record TransferResult(string Status, LicenseTransfer? Transfer)
{
    public const string Ok = "ok";
    public const string NotFound = "not_found";
    public const string Invalid = "invalid";

    public bool IsOk => Status == Ok;
}

/// <summary>
/// Transferência de titularidade de licença. Preserva o <c>valvoria_id</c>
/// e a cadeia criptográfica — a assinatura é do emissor, e a transferência não emite nada.
/// </summary>
public sealed class TransferService
{
    private readonly ValvoriaDbContext _db;

    public TransferService(ValvoriaDbContext db)
    {
        _db = db;
    }

    public async Task<TransferResult> TransferAsync(
        string licenseId,
        string toLicensee,
        string? actor,
        string? note)
    {
        // This check runs before the database lookup, so a blank target is Invalid even for an
        // unknown license id.
        if (string.IsNullOrWhiteSpace(toLicensee))
        {
            return new TransferResult(TransferResult.Invalid, null);
        }

        var entity = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == licenseId)
            .ConfigureAwait(false);
        if (entity is null)
        {
            return new TransferResult(TransferResult.NotFound, null);
        }

        var to = toLicensee.Trim();
        // FromLicensee must be read here, before the assignment below overwrites it.
        var transfer = new LicenseTransfer
        {
            LicenseId = entity.Id,
            FromLicensee = entity.Licensee,
            ToLicensee = to,
            Actor = string.IsNullOrWhiteSpace(actor) ? null : actor.Trim(),
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };
        _db.LicenseTransfers.Add(transfer);
        entity.Licensee = to; // o valvoria_id NÃO muda

        await _db.SaveChangesAsync().ConfigureAwait(false);
        return new TransferResult(TransferResult.Ok, transfer);
    }

    /// <summary>
    /// An unknown license id gives an empty list, not a not-found result.
    /// </summary>
    public Task<List<LicenseTransfer>> HistoryAsync(string licenseId)
        => _db.LicenseTransfers.Where(t => t.LicenseId == licenseId)
            .OrderBy(t => t.At)
            .ToListAsync();
}
