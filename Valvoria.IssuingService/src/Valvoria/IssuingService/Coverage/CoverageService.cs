/*
 * Keeps a per-license ledger of coverage grants and revocations and the coverage fields on the
 * license row that summarise it. Grants and revocations are built as detached rows, then passed to
 * MutateAsync, which inserts a copy, recomputes the support-until date from the reloaded ledger
 * and bumps the license's sequence number, all in one transaction holding the license row lock.
 * SetModeAsync uses the same lock-then-update pattern but changes only the sequence number and
 * mode. Reads and block issuing run two separate untracked queries without a lock. Every query
 * filters by tenant explicitly, because global query filters are bypassed.
 */
using Valvoria.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.Signing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Valvoria.IssuingService.Coverage;

/// <summary>
/// Server-authoritative coverage operations. All mutations run under
/// BeginTransaction + LockLicenseAsync (license row SELECT FOR UPDATE) + SeqNo increment + ledger
/// append + cache update; the ledger table is append-only (INSERT-only here — no Update/Delete
/// paths exist).
/// </summary>
public sealed class CoverageService
{
    /// <summary>
    /// Shared by all methods; its change tracker is cleared and its current transaction read by the
    /// mutation paths.
    /// </summary>
    private readonly ValvoriaDbContext _db;

    public CoverageService(ValvoriaDbContext db) { _db = db; }

    public sealed record GrantInput(
        string? MinVersion = null,
        string? MaxExclVersion = null,
        IReadOnlyList<DateInterval>? Dates = null,
        string? Channel = null,
        GrantReason Reason = GrantReason.Purchase,
        string? SourceRef = null);

    public sealed record CoverageView(
        bool Configured,
        CoverageMode Mode,
        long Seq,
        DateTime? SupportUntilUtc,
        IReadOnlyList<CoverageGrant> ActiveGrants,
        IReadOnlyList<CoverageGrant> Ledger);

    /// <summary>
    /// Normalises input before locking: blank strings become null and others are trimmed, an empty
    /// or null date list stores null DatesJson, and the reason is stored as the lower-cased enum
    /// name (GrantReason.Purchase becomes "purchase"). The Id is left unset here; Clone assigns it.
    /// </summary>
    public Task<CoverageGrant> AppendGrantAsync(string tenantId, string licenseId, GrantInput input, CancellationToken ct = default)
    {
        var row = new CoverageGrant
        {
            TenantId = tenantId,
            LicenseId = licenseId,
            MinVersion = NullIfBlank(input.MinVersion),
            MaxExclVersion = NullIfBlank(input.MaxExclVersion),
            DatesJson = input.Dates is { Count: > 0 } ? CoverageLedger.SerializeDates(input.Dates) : null,
            Channel = NullIfBlank(input.Channel),
            Reason = input.Reason.ToString().ToLowerInvariant(),
            SourceRef = NullIfBlank(input.SourceRef),
            CreatedAt = DateTime.UtcNow,
        };
        return MutateAsync(tenantId, licenseId, row, ct);
    }

    /// <summary>
    /// The lookup is scoped by tenant, so a grant from another tenant reports GrantNotFound, while
    /// one from the same tenant but a different license reports CrossLicense. These checks run
    /// before the transaction and lock are taken.
    /// </summary>
    public async Task<CoverageGrant> RevokeAsync(string tenantId, string licenseId, Guid grantId, string? sourceRef, CancellationToken ct = default)
    {
        var target = await _db.CoverageGrants.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == grantId && g.TenantId == tenantId, ct);
        if (target == null) throw new CoverageException(CoverageError.GrantNotFound, $"grant {grantId} does not exist");
        if (!string.Equals(target.LicenseId, licenseId, StringComparison.Ordinal))
            throw new CoverageException(CoverageError.CrossLicense, "the grant belongs to a different license");
        if (target.RevokesGrantId != null)
            throw new CoverageException(CoverageError.RevokeRevocation, "a revocation entry cannot itself be revoked (restore = new grant)");

        // The revocation row carries the target's reason but no versions, dates or channel; it
        // points back through RevokesGrantId.
        var row = new CoverageGrant
        {
            TenantId = tenantId,
            LicenseId = licenseId,
            RevokesGrantId = grantId,
            Reason = target.Reason,
            SourceRef = NullIfBlank(sourceRef),
            CreatedAt = DateTime.UtcNow,
        };
        return await MutateAsync(tenantId, licenseId, row, ct);
    }

    /// <summary>
    /// Unlike MutateAsync, this leaves CoverageConfigured and the support-until date untouched, so
    /// an unconfigured license stays unconfigured. IssueBlockAsync then still signs it with
    /// sequence 0.
    /// </summary>
    public async Task SetModeAsync(string tenantId, string licenseId, CoverageMode mode, CancellationToken ct = default)
    {
        _db.ChangeTracker.Clear();
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var (oldSeq, _) = await LockLicenseAsync(tenantId, licenseId, ct);
        // A null stored sequence counts as 0, so the first change writes 1.
        var newSeq = (oldSeq ?? 0) + 1;
        // Any mode other than Unenforced is stored as "enforced".
        var modeStr = mode == CoverageMode.Unenforced ? "unenforced" : "enforced";
        await _db.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE ""Licenses"" SET ""CoverageSeq""={newSeq}, ""CoverageMode""={modeStr}
WHERE ""Id""={licenseId} AND ""TenantId""={tenantId}", ct);
        await tx.CommitAsync(ct);
    }

    public async Task<CoverageView> ReadAsync(string tenantId, string licenseId, CancellationToken ct = default)
    {
        var lic = await LoadLicenseAsync(tenantId, licenseId, ct);
        var ledger = await LedgerAsync(tenantId, licenseId, ct);
        var mode = ParseMode(lic.CoverageMode);
        return new CoverageView(
            Configured: lic.CoverageConfigured ?? false,
            Mode: mode,
            Seq: lic.CoverageSeq ?? 0,
            SupportUntilUtc: lic.CoverageSupportUntilUtc,
            ActiveGrants: CoverageLedger.ActiveGrants(ledger),
            Ledger: ledger);
    }

    /// <summary>
    /// Entitlement date resolution: the explicit <c>entitlementOn</c> argument if it parses, the
    /// release's EntitlementDate if the release exists, today's UTC date otherwise.
    /// </summary>
    public async Task<CalendarDate> ResolveEntitlementDateAsync(string tenantId, string product, string version, string? explicitOn, DateTime nowUtc, CancellationToken ct = default)
    {
        // An explicit date wins even when a matching release exists.
        if (CalendarDate.TryParse(explicitOn, out var inDate)) return inDate;
        var release = await _db.Releases.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Product == product && r.Version == version, ct);
        if (release != null)
        {
            var d = release.EntitlementDate;
            // Only the date part of the stored EntitlementDate is kept; no time-zone conversion is
            // applied.
            return new CalendarDate(d.Year, d.Month, d.Day);
        }
        // Uses the caller's nowUtc rather than the system clock, so the fallback date is
        // determined by the caller.
        return new CalendarDate(nowUtc.Year, nowUtc.Month, nowUtc.Day);
    }

    /// <summary>Signs a coverage block from the stored license and ledger.</summary>
    public async Task<string> IssueBlockAsync(string tenantId, string licenseId, string product, string privateKeyPkcs8Base64, DateTime issuedUtc, bool forceUnenforced = false, CancellationToken ct = default)
    {
        var lic = await LoadLicenseAsync(tenantId, licenseId, ct);
        var ledger = await LedgerAsync(tenantId, licenseId, ct);
        var configured = lic.CoverageConfigured ?? false;
        // The override affects only this signed block; the stored mode is not changed.
        var mode = forceUnenforced ? CoverageMode.Unenforced : ParseMode(lic.CoverageMode);
        var set = CoverageLedger.ToCoverageSet(configured, mode, ledger);
        // Unconfigured licenses always sign sequence 0, even if SetModeAsync has already raised
        // the stored sequence.
        var seq = configured ? lic.CoverageSeq ?? 0 : 0;
        return CoverageBlockSigner.Sign(seq, set.Mode, set.IsNotConfigured, licenseId, product, issuedUtc, set.Grants, privateKeyPkcs8Base64);
    }

    // ---------------- internals ----------------

    /// <summary>Clear change tracker → BeginTransaction → LockLicenseAsync (old seq/mode) → insert row → reload ledger → ExecuteSqlInterpolatedAsync UPDATE (seq+1, configured=true, mode, support_until) → CommitAsync.</summary>
    private async Task<CoverageGrant> MutateAsync(string tenantId, string licenseId, CoverageGrant newRow, CancellationToken ct)
    {
        // Without this, entities tracked by earlier calls on the same context would be flushed by
        // the SaveChangesAsync below inside this transaction.
        _db.ChangeTracker.Clear();
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // Taking the row lock first serialises concurrent mutations on one license. A second
        // caller waits until the first commits and then reads the new sequence. Without the lock,
        // two callers could both read 4 and both write 5.
        var (oldSeq, oldMode) = await LockLicenseAsync(tenantId, licenseId, ct);

        // The caller's object is never attached; the returned row is this copy, with a fresh Guid
        // Id.
        var row = Clone(newRow);
        _db.CoverageGrants.Add(row);
        await _db.SaveChangesAsync(ct);

        // Runs on the same connection and transaction, so the ledger includes the row just
        // inserted.
        var ledger = await LedgerAsync(tenantId, licenseId, ct);
        var until = CoverageLedger.DeriveSupportUntilUtc(ledger);
        // A null or empty stored mode becomes "enforced"; any other stored text is kept as is.
        var modeStr = string.IsNullOrEmpty(oldMode) ? "enforced" : oldMode!;
        var newSeq = (oldSeq ?? 0) + 1;

        // Setting CoverageConfigured to true means the first grant or revocation switches the
        // license into configured coverage.
        await _db.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE ""Licenses"" SET ""CoverageSeq""={newSeq}, ""CoverageConfigured""=true, ""CoverageMode""={modeStr},
  ""CoverageSupportUntilUtc""={until}
WHERE ""Id""={licenseId} AND ""TenantId""={tenantId}", ct);
        // If anything above throws, the transaction is disposed without commit, so neither the
        // insert nor the update is kept.
        await tx.CommitAsync(ct);
        return row;
    }

    /// <summary>
    /// SELECT FOR UPDATE on the license row — the serialization point for coverage mutations.
    /// MUST be called inside the surrounding transaction (MutateAsync/SetModeAsync).
    /// </summary>
    private async Task<(long? Seq, string? Mode)> LockLicenseAsync(string tenantId, string licenseId, CancellationToken ct)
    {
        var conn = _db.Database.GetDbConnection();
        await using var cmd = conn.CreateCommand();
        // The null-forgiving access means calling this with no open transaction fails here instead
        // of taking an unscoped lock.
        cmd.Transaction = _db.Database.CurrentTransaction!.GetDbTransaction();
        // The FOR UPDATE row lock lasts until the surrounding transaction commits or rolls back.
        cmd.CommandText = @"SELECT ""CoverageSeq"", ""CoverageMode"" FROM ""Licenses"" WHERE ""Id"" = @id AND ""TenantId"" = @t FOR UPDATE";
        var pId = cmd.CreateParameter(); pId.ParameterName = "id"; pId.Value = licenseId; cmd.Parameters.Add(pId);
        var pT = cmd.CreateParameter(); pT.ParameterName = "t"; pT.Value = tenantId; cmd.Parameters.Add(pT);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // An unknown license id, or one belonging to another tenant, raises LicenseNotFound while
        // still inside the caller's transaction.
        if (!await r.ReadAsync(ct)) throw new CoverageException(CoverageError.LicenseNotFound, $"license {licenseId} not found");
        // NULL columns come back as null; callers treat a null sequence as 0 and a null mode as
        // enforced.
        var seq = await r.IsDBNullAsync(0, ct) ? (long?)null : r.GetInt64(0);
        var mode = await r.IsDBNullAsync(1, ct) ? null : r.GetString(1);
        return (seq, mode);
    }

    private async Task<License> LoadLicenseAsync(string tenantId, string licenseId, CancellationToken ct)
    {
        var lic = await _db.Licenses.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == licenseId && l.TenantId == tenantId, ct);
        return lic ?? throw new CoverageException(CoverageError.LicenseNotFound, $"license {licenseId} not found");
    }

    /// <summary>
    /// Ordering by Id after CreatedAt makes ties deterministic. Because Ids are random Guids, tied
    /// rows are not necessarily in insertion order.
    /// </summary>
    private Task<List<CoverageGrant>> LedgerAsync(string tenantId, string licenseId, CancellationToken ct) =>
        _db.CoverageGrants.IgnoreQueryFilters().AsNoTracking()
            .Where(g => g.TenantId == tenantId && g.LicenseId == licenseId)
            .OrderBy(g => g.CreatedAt).ThenBy(g => g.Id)
            .ToListAsync(ct);

    /// <summary>
    /// The comparison is case-insensitive, so "UNENFORCED" maps to Unenforced. Null or any other
    /// text maps to Enforced.
    /// </summary>
    private static CoverageMode ParseMode(string? s) =>
        string.Equals(s, "unenforced", StringComparison.OrdinalIgnoreCase) ? CoverageMode.Unenforced : CoverageMode.Enforced;

    /// <summary>
    /// "  beta " becomes "beta"; null, "" and "   " all become null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s!.Trim();

    /// <summary>
    /// Copies every field except Id, which is always new. Repeated mutations therefore never reuse
    /// a caller-supplied Id.
    /// </summary>
    private static CoverageGrant Clone(CoverageGrant r) => new()
    {
        Id = Guid.NewGuid(),
        TenantId = r.TenantId,
        LicenseId = r.LicenseId,
        RevokesGrantId = r.RevokesGrantId,
        MinVersion = r.MinVersion,
        MaxExclVersion = r.MaxExclVersion,
        DatesJson = r.DatesJson,
        Channel = r.Channel,
        Reason = r.Reason,
        SourceRef = r.SourceRef,
        CreatedAt = r.CreatedAt,
    };
}
