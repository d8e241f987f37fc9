/*
 * Keeps each credit pool as a ledger of signed deltas, where positive rows act as lots and
 * negative rows either point at the lot they drew from through LotId or stand alone as adjustments
 * and overage. Balances are never stored; they are recomputed from the ledger, and an expired
 * lot's unconsumed remainder is dropped. Deductions, block issues, block reconciles and transfers
 * each wrap an Attempt method that runs in a serializable transaction and then saves. Inside those
 * Attempt methods, deductions, block issues and transfers load the active lots and burn them in
 * burn order. The public wrapper retries conflicts after clearing the change tracker. Idempotency
 * keys are looked up per tenant and sit on one row per operation; reports, CSV export and
 * action-cost consumption all read the same ledger.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Credit pool mechanics: live balance, lot-ordered deduction with idempotency, an overage
/// policy, top-ups, transfers, offline blocks and usage reporting.
/// </summary>
public sealed class CreditService
{
    /// <summary>
    /// The single context behind every query and write; retry loops clear its change tracker, so
    /// rows staged by a failed attempt never reach a later SaveChanges.
    /// </summary>
    private readonly ValvoriaDbContext _db;

    public CreditService(ValvoriaDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Writes only the pool row: its balance stays 0 until a ledger row such as a grant or top-up
    /// is appended.
    /// </summary>
    public async Task<CreditPool> CreatePoolAsync(CreditPool pool)
    {
        _db.CreditPools.Add(pool);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return pool;
    }

    /// <summary>Live balance = sum of non-expired ledger deltas (expiry clock per entry).</summary>
    public async Task<long> BalanceAsync(Guid poolId, DateTime? asOfUtc = null)
    {
        // One filtered query is reused for all three sums below, so the asOf cutoff applies to the
        // total and to both expiry corrections alike.
        var q = _db.CreditLedger.Where(x => x.PoolId == poolId);
        if (asOfUtc.HasValue)
            q = q.Where(x => x.At <= asOfUtc.Value);
        // The nullable cast turns the sum over no rows into null, which becomes 0.
        var total = await q.SumAsync(x => (long?)x.Delta).ConfigureAwait(false) ?? 0;
        // A positive lot may carry its own expiry: once past it, the lot's unconsumed
        // remainder stops counting toward the balance.
        var refTime = asOfUtc ?? DateTime.UtcNow;
        // Expiry is judged against asOfUtc when given, otherwise the current clock, and a lot
        // expiring exactly at that instant already counts as expired. Example: lot +100 expiring
        // at T with -30 and -20 drawn from it, plus a never-expiring +40 lot; after T the total 90
        // loses 100 + (-50) = 50 and becomes 40.
        var expiredLotIds = await q
            .Where(x => x.Delta > 0 && x.ExpiresUtc != null && x.ExpiresUtc <= refTime)
            .Select(x => x.Id)
            .ToListAsync()
            .ConfigureAwait(false);
        if (expiredLotIds.Count > 0)
        {
            var grantedToExpired = await q
                .Where(x => expiredLotIds.Contains(x.Id))
                .SumAsync(x => (long?)x.Delta)
                .ConfigureAwait(false) ?? 0;
            // The linked consumption sums to a negative number, so adding it to the granted sum
            // gives exactly the lot's unconsumed remainder, while the consumption itself stays
            // counted in total.
            var consumedFromExpired = await q
                .Where(x => x.LotId != null && expiredLotIds.Contains(x.LotId.Value))
                .SumAsync(x => (long?)x.Delta)
                .ConfigureAwait(false) ?? 0;
            total -= grantedToExpired + consumedFromExpired;
        }
        return total;
    }

    /// <summary>Consumption ordering: lot tags from <see cref="CreditPool.BurnOrder"/> first,
    /// then soonest-expiring lots (never-expiring last), then oldest.</summary>
    private static List<CreditLedgerEntry> OrderForBurn(List<CreditLedgerEntry> lots, string? burnOrder)
    {
        // Without a burn order the lots are sorted by expiry, with null mapped to
        // DateTime.MaxValue so never-expiring lots come last, and ties go to the oldest At.
        if (string.IsNullOrWhiteSpace(burnOrder))
            return lots.OrderBy(l => l.ExpiresUtc ?? DateTime.MaxValue).ThenBy(l => l.At).ToList();

        // Tags are trimmed, lower-cased and stripped of empties; "promo, Grant," yields ["promo",
        // "grant"].
        var tags = burnOrder.Split(',').Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0).ToList();
        int Rank(CreditLedgerEntry l)
        {
            // A lot whose Source matches no tag ranks int.MaxValue and sorts after every tagged
            // lot; a null Source becomes an empty string, which never matches because empty tags
            // were dropped. With "promo,grant", promo lots rank 0, grant lots 1 and topup lots
            // last.
            var i = tags.IndexOf((l.Source ?? string.Empty).ToLowerInvariant());
            return i >= 0 ? i : int.MaxValue;
        }
        // LINQ ordering is stable, so expiry and then At only break ties within the same rank.
        return lots.OrderBy(Rank).ThenBy(l => l.ExpiresUtc ?? DateTime.MaxValue).ThenBy(l => l.At).ToList();
    }

    /// <summary>Voided pool: past its expiry, or tied to a revoked/expired license.</summary>
    public async Task<bool> IsVoidedAsync(CreditPool pool, DateTime now)
    {
        // The comparison is inclusive: a pool whose expiry equals now is already voided.
        if (pool.ExpiryUtc is { } expiry && expiry <= now)
            return true;
        if (pool.LicenseExpiryInvalidates)
        {
            // A missing license does not void the pool; only a revoked license or one whose expiry
            // is at or before now does.
            var lic = await _db.Licenses.FirstOrDefaultAsync(l => l.Id == pool.LicenseId).ConfigureAwait(false);
            if (lic is null)
                return false;
            if (lic.Revoked)
                return true;
            if (lic.ExpiryUtc is { } le && le <= now)
                return true;
        }

        return false;
    }

    /// <summary>Live balance for a pool, clamped to 0 while the pool is voided
    /// (a voided pool's remaining credits are unavailable, not erased — and the ledger
    /// deltas themselves stay).</summary>
    public async Task<long> EffectiveBalanceAsync(CreditPool pool, DateTime now)
    {
        // The now argument only feeds the void check; the balance itself is taken without asOfUtc,
        // so BalanceAsync judges lot expiry against the current clock.
        if (await IsVoidedAsync(pool, now).ConfigureAwait(false))
            return 0;
        return await BalanceAsync(pool.Id).ConfigureAwait(false);
    }

    /// <summary>
    /// Raw ledger append (grant, adjustment, or any signed delta). When
    /// <paramref name="idempotencyKey"/> is non-empty and already exists for the tenant, the
    /// existing entry is returned unchanged.
    /// </summary>
    public async Task<(CreditLedgerEntry Entry, bool Created)> AppendAsync(
        Guid poolId, string tenantId, long delta, string reason, string? source,
        string? idempotencyKey, DateTime nowUtc, DateTime? expiresUtc = null)
    {
        // The lookup is by tenant, not by pool, so a key already used on any of the tenant's pools
        // returns that entry with Created = false. A null or empty key always appends.
        if (!string.IsNullOrEmpty(idempotencyKey))
        {
            var existing = await _db.CreditLedger
                .FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == idempotencyKey)
                .ConfigureAwait(false);
            if (existing is not null)
                return (existing, false);
        }

        // ExpiresUtc is kept only for a positive delta, so an adjustment row can never expire.
        var entry = new CreditLedgerEntry
        {
            TenantId = tenantId, PoolId = poolId, Delta = delta, Reason = reason,
            Source = source, IdempotencyKey = idempotencyKey, At = nowUtc,
            // Lot expiry applies to positive lots only (grant/topup).
            ExpiresUtc = delta > 0 ? expiresUtc : null
        };
        _db.CreditLedger.Add(entry);
        // The row is saved immediately and outside any transaction, unlike the burn paths.
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return (entry, true);
    }

    /// <summary>
    /// Deduct credits from a pool (lot-ordered, idempotency-keyed replay): an existing key
    /// replays the committed outcome; a non-positive amount is rejected; over-deduction is
    /// impossible without an explicitly overage-enabled pool; the operation runs in a
    /// serializable transaction and concurrent conflicts retry. A committed deduction may
    /// record a low-balance or exhausted event.
    /// </summary>
    public async Task<DeductOutcome> DeductAsync(
        Guid poolId, string tenantId, long amount, string? source,
        string? idempotencyKey, DateTime nowUtc, bool dryRun = false)
    {
        // The amount is validated before the pool is loaded, so a bad amount throws even for an
        // unknown pool.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "amount must be greater than zero.");

        var pool = await _db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId).ConfigureAwait(false);
        // A missing pool and a voided pool both answer insufficient with balance 0, so callers
        // cannot tell them apart from this result.
        if (pool is null)
            return new DeductOutcome("insufficient", 0, 0, false);
        if (await IsVoidedAsync(pool, nowUtc).ConfigureAwait(false))
            return new DeductOutcome("insufficient", 0, 0, false);

        DeductOutcome outcome;
        // Runs the attempt until it returns; each failed attempt is rolled back by disposing its
        // transaction.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                outcome = await AttemptDeductAsync(poolId, tenantId, amount, source, idempotencyKey,
                    nowUtc, dryRun, pool).ConfigureAwait(false);
                break;
            }
            catch (Exception ex) when (attempt < 6 && (IsSerializationFailure(ex)
                || (!string.IsNullOrEmpty(idempotencyKey) && IsUniqueViolation(ex))))
            {
                // Detaches the rows the failed attempt added, which would otherwise be saved again
                // by the next attempt's SaveChanges.
                _db.ChangeTracker.Clear();
                // Backoff grows with the attempt plus 5 to 19 ms of jitter: attempt 1 waits 10–24
                // ms and attempt 5 waits 30–44 ms.
                await Task.Delay(5 * attempt + Random.Shared.Next(5, 20)).ConfigureAwait(false);
            }
        }

        // Threshold events are written only for a real, newly committed deduction, after the
        // transaction, using the pool row loaded before the retries.
        if (!dryRun && !outcome.Idempotent)
            await RecordThresholdEventsAsync(pool, outcome, nowUtc).ConfigureAwait(false);
        return outcome;
    }

    private async Task<DeductOutcome> AttemptDeductAsync(
        Guid poolId, string tenantId, long amount, string? source,
        string? idempotencyKey, DateTime nowUtc, bool dryRun, CreditPool pool)
    {
        // Null for non-relational providers; every commit below checks for that, and the steps
        // then run without a transaction.
        await using var tx = await BeginTxAsync().ConfigureAwait(false);

        // Dry runs skip the replay lookup, so a dry run with an already used key is evaluated as a
        // fresh request.
        if (!dryRun && !string.IsNullOrEmpty(idempotencyKey))
        {
            var keyed = await _db.CreditLedger
                .FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == idempotencyKey)
                .ConfigureAwait(false);
            if (keyed is not null)
            {
                // The key sits on only one row of an operation, so the full amount is recovered by
                // summing every row that shares its OpId. Example: 70 burned as -50 and -20 rows,
                // with the key on the first, sums to -70, and the replay reports 70 deducted. A
                // keyed row without an OpId contributes only its own delta.
                var priorTotal = keyed.OpId is { } op
                    ? await _db.CreditLedger.Where(x => x.OpId == op).SumAsync(x => (long?)x.Delta).ConfigureAwait(false) ?? keyed.Delta
                    : keyed.Delta;
                var balNow = await BalanceAsync(poolId, nowUtc).ConfigureAwait(false);
                if (tx is not null)
                    await tx.CommitAsync().ConfigureAwait(false);
                // A replay reports the balance as it is now, not the balance right after the
                // original deduction.
                return new DeductOutcome("ok", balNow, -priorTotal, true);
            }
        }

        // The lots and balance are read inside the serializable transaction, so a concurrent
        // deduction that changes them makes one side fail with a serialization error and retry.
        var (ordered, consumedByLot, balance) = await LoadActiveLotsAsync(poolId, pool.BurnOrder, nowUtc).ConfigureAwait(false);

        var overage = false;
        if (balance < amount)
        {
            // Only "soft" and "auto_topup" may go below the available balance; any other value,
            // including null, is refused with nothing written.
            if (pool.OveragePolicy != "soft" && pool.OveragePolicy != "auto_topup")
            {
                var balNow = await BalanceAsync(poolId, nowUtc).ConfigureAwait(false);
                if (tx is not null)
                    await tx.CommitAsync().ConfigureAwait(false);
                return new DeductOutcome("insufficient", balNow, 0, false);
            }
            overage = true;
        }

        // A dry run writes nothing and reports the amount that would be deducted and whether it
        // would enter overage.
        if (dryRun)
        {
            var balNow = await BalanceAsync(poolId, nowUtc).ConfigureAwait(false);
            if (tx is not null)
                await tx.CommitAsync().ConfigureAwait(false);
            return new DeductOutcome("ok", balNow, amount, false, overage);
        }

        // One OpId groups every row this deduction writes; replays sum by it.
        var opId = Guid.NewGuid();
        var keyAssigned = false;
        // Example: available lots of 30 and 20 and a soft-overage request of 70 stage -30 and -20
        // lot rows, and the 20 left over becomes the unlinked row below. When no lot row was
        // staged, keyAssigned is still false, so the key lands on that overage row instead.
        var remaining = BurnLots(ordered, consumedByLot, amount, tenantId, poolId, "consume", source,
            idempotencyKey, opId, nowUtc, ref keyAssigned);
        if (remaining > 0)
        {
            // Overage beyond the lots: one overage row keeps the ledger summable; it is not
            // tied to any lot.
            _db.CreditLedger.Add(new CreditLedgerEntry
            {
                TenantId = tenantId, PoolId = poolId, Delta = -remaining, Reason = "consume",
                Source = source, IdempotencyKey = keyAssigned ? null : idempotencyKey, At = nowUtc,
                LotId = null, OpId = opId
            });
        }

        // One SaveChanges writes all staged rows, so they commit together with the transaction.
        await _db.SaveChangesAsync().ConfigureAwait(false);
        if (tx is not null)
            await tx.CommitAsync().ConfigureAwait(false);

        // Read after the commit, so the reported balance includes this deduction.
        var balanceNow = await BalanceAsync(poolId, nowUtc).ConfigureAwait(false);
        return new DeductOutcome("ok", balanceNow, amount, false, overage);
    }

    /// <summary>Active positive lots (ordered) plus per-lot consumed totals and current balance.</summary>
    private async Task<(List<CreditLedgerEntry> Ordered, Dictionary<Guid, long> ConsumedByLot, long Balance)> LoadActiveLotsAsync(
        Guid poolId, string? burnOrder, DateTime nowUtc)
    {
        // Active means a positive delta with no expiry or an expiry strictly after nowUtc,
        // matching BalanceAsync's rule that expiry at the reference time is expired. At is not
        // filtered.
        var lots = await _db.CreditLedger
            .Where(x => x.PoolId == poolId && x.Delta > 0 && (x.ExpiresUtc == null || x.ExpiresUtc > nowUtc))
            .ToListAsync().ConfigureAwait(false);

        var lotIds = lots.Select(l => l.Id).ToList();
        // Sums each lot's linked rows in the database; the sums are negative because they are
        // consumption deltas.
        var consumedRows = await _db.CreditLedger
            .Where(x => x.LotId != null && lotIds.Contains(x.LotId.Value))
            .GroupBy(x => x.LotId!.Value)
            .Select(g => new { Lot = g.Key, Sum = g.Sum(e => e.Delta) })
            .ToListAsync().ConfigureAwait(false);

        // Lots with no linked rows are missing from the dictionary and are read as 0 consumed
        // wherever it is used.
        var consumedByLot = consumedRows.ToDictionary(a => a.Lot, a => a.Sum);
        // Each lot adds its available remainder; a +100 lot with -30 consumed adds 70.
        var balance = lots.Sum(l => l.Delta + (consumedByLot.TryGetValue(l.Id, out var c) ? c : 0));
        // Negative rows tied to no lot (adjustments, overage debt) also reduce the balance.
        balance += await _db.CreditLedger
            .Where(x => x.PoolId == poolId && x.LotId == null && x.Delta < 0)
            .SumAsync(x => (long?)x.Delta).ConfigureAwait(false) ?? 0;
        // The balance omits expired lots together with their consumption, and the lots come back
        // ordered for burning.
        return (OrderForBurn(lots, burnOrder), consumedByLot, balance);
    }

    /// <summary>Record a low-balance or exhausted event when a deduction crosses the threshold.</summary>
    private async Task RecordThresholdEventsAsync(CreditPool pool, DeductOutcome outcome, DateTime nowUtc)
    {
        // Skips anything that did not take credits.
        if (outcome.Status != "ok" || outcome.Deducted <= 0)
            return;

        // Rebuilds the pre-deduction balance: 20 left after deducting 30 means 50 before.
        var before = outcome.Balance + outcome.Deducted;
        string? type = null;
        long? suggestedTopUp = null;
        // Exhausted means crossing from positive to zero or below. Example: 50 before, 80 deducted
        // under overage, leaving -30; an auto_topup pool is offered a 30 top-up, and landing
        // exactly on 0 suggests the deducted amount instead.
        if (before > 0 && outcome.Balance <= 0)
        {
            type = "exhausted";
            if (pool.OveragePolicy == "auto_topup")
                suggestedTopUp = outcome.Balance < 0 ? -outcome.Balance : outcome.Deducted;
        }
        else if (pool.LowThreshold is { } low && before > low && outcome.Balance <= low && outcome.Balance > 0)
        {
            // Checked only when the exhausted case did not apply: the low event fires when the
            // balance crosses LowThreshold from above but stays positive. Example: threshold 100,
            // 150 before, 60 deducted leaves 90, so the suggested top-up is 60.
            type = "low";
            suggestedTopUp = outcome.Deducted;
        }

        // No crossing, no event; every new crossing writes another event row.
        if (type is null)
            return;

        _db.CreditEvents.Add(new CreditEvent
        {
            TenantId = pool.TenantId, PoolId = pool.Id, LicenseId = pool.LicenseId, Type = type,
            Balance = outcome.Balance, SuggestedTopUp = suggestedTopUp, At = nowUtc
        });
        await _db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Owner-only credit report: per-period granted / consumed / running net over a UTC
    /// range, the balance at the range end, and server-side anomaly flags.
    /// </summary>
    public async Task<UsageReport> UsageReportAsync(CreditPool pool, DateTime from, DateTime to, string bucket)
    {
        // Every entry up to `to` is loaded, including those before `from`, so the grand totals
        // cover the pool's whole history to that point and the per-bucket running net starts from
        // the first entry.
        var entries = await _db.CreditLedger
            .Where(x => x.PoolId == pool.Id && x.At <= to)
            .OrderBy(x => x.At)
            .ToListAsync().ConfigureAwait(false);

        var granted = entries.Where(x => x.Delta > 0).Sum(x => x.Delta);
        var consumed = -entries.Where(x => x.Delta < 0).Sum(x => x.Delta);
        var net = granted - consumed;
        // Taken as of `to`, with lots expired by then removing their remainders, which is why it
        // can fall below net.
        var balance = await BalanceAsync(pool.Id, to).ConfigureAwait(false);

        var buckets = new List<UsageBucket>();
        // Starts at the bucket containing `from` and stops once a bucket would start after `to`,
        // so the last bucket can extend past `to` but holds only loaded rows.
        for (var cur = BucketStart(from, bucket); cur <= to;)
        {
            var next = BucketNext(cur, bucket);
            // Buckets are half-open, [cur, next), so an entry exactly on a boundary belongs to the
            // later bucket.
            var grantedB = entries.Where(x => x.At >= cur && x.At < next && x.Delta > 0).Sum(x => x.Delta);
            var consumedB = -entries.Where(x => x.At >= cur && x.At < next && x.Delta < 0).Sum(x => x.Delta);
            // Running net is the sum of all deltas before the bucket's end, not just those inside
            // it.
            var netB = entries.Where(x => x.At < next).Sum(x => x.Delta);
            buckets.Add(new UsageBucket(BucketLabel(cur, bucket), grantedB, consumedB, netB));
            cur = next;
        }

        var anomalies = new List<UsageAnomaly>();
        // Any negative row after the pool expiry is flagged, even one dated before `from`.
        if (pool.ExpiryUtc is { } poolExpiry)
        {
            foreach (var late in entries.Where(x => x.Delta < 0 && x.At > poolExpiry))
                anomalies.Add(new UsageAnomaly("post_expiry_usage",
                    $"{-late.Delta} {pool.Unit} consumed after pool expiry {poolExpiry:O}", late.At));
        }

        // Daily spend uses only rows inside [from, to], grouped by the calendar date of At.
        var byDay = entries.Where(x => x.Delta < 0 && x.At >= from && x.At <= to)
            .GroupBy(x => x.At.Date).Select(g => new { Day = g.Key, Spent = -g.Sum(e => e.Delta) })
            .Where(d => d.Spent > 0).ToList();
        // An average needs at least two spending days.
        if (byDay.Count >= 2)
        {
            var mean = byDay.Average(d => (double)d.Spent);
            // Example: daily spends of 10, 10, 10 and 200 give a mean of 57.5, and 200 ≥ 172.5
            // flags that day.
            foreach (var spike in byDay.Where(d => d.Spent >= 3 * mean && d.Spent > mean))
                anomalies.Add(new UsageAnomaly("consumption_spike",
                    $"{spike.Spent} {pool.Unit} in one day vs. a {mean:0} daily average", spike.Day));
        }

        // Both sums cover the same rows up to `to`, so net minus balance equals the remainders of
        // lots that expired by then.
        return new UsageReport(granted, consumed, net, balance,
            net - balance, from, to, bucket, buckets, anomalies);
    }

    /// <summary>Tenant-wide spend lines — one line per pool.</summary>
    public async Task<List<PoolUsageLine>> TenantUsageAsync(string tenantId, string? product)
    {
        // A null product matches every pool of the tenant.
        var pools = await _db.CreditPools
            .Where(p => p.TenantId == tenantId && (product == null || p.Product == product))
            .ToListAsync().ConfigureAwait(false);

        var lines = new List<PoolUsageLine>();
        foreach (var p in pools)
        {
            // Runs one ledger query per pool; the totals span the pool's whole ledger.
            var entries = await _db.CreditLedger.Where(x => x.PoolId == p.Id).ToListAsync().ConfigureAwait(false);
            var granted = entries.Where(x => x.Delta > 0).Sum(x => x.Delta);
            var consumed = -entries.Where(x => x.Delta < 0).Sum(x => x.Delta);
            // The balance is computed at the current clock with expired remainders removed, so it
            // can be less than granted minus consumed.
            lines.Add(new PoolUsageLine(p.Id, p.LicenseId, p.Product, p.Name, p.Unit, granted, consumed,
                await BalanceAsync(p.Id).ConfigureAwait(false)));
        }

        return lines;
    }

    /// <summary>Per-entry statement: csv download body.</summary>
    public async Task<string> LedgerCsvAsync(Guid poolId)
    {
        // Rows sharing the same At have no defined order among themselves.
        var rows = await _db.CreditLedger.Where(x => x.PoolId == poolId).OrderBy(x => x.At)
            .ToListAsync().ConfigureAwait(false);

        var sb = new System.Text.StringBuilder();
        // CRLF line endings, as RFC 4180 describes for CSV.
        sb.Append("at,reason,delta,source,lotId,expiresUtc,idempotencyKey,entryId\r\n");
        // Timestamps use the round-trip "O" format, empty cells stand for null, and only the
        // free-text fields pass through Csv.
        foreach (var r in rows)
            sb.Append(r.At.ToString("O")).Append(',').Append(Csv(r.Reason)).Append(',').Append(r.Delta).Append(',')
              .Append(Csv(r.Source)).Append(',').Append(r.LotId?.ToString() ?? "").Append(',')
              .Append(r.ExpiresUtc?.ToString("O") ?? "").Append(',').Append(Csv(r.IdempotencyKey)).Append(',')
              .Append(r.Id).Append("\r\n");
        return sb.ToString();
    }

    private static string Csv(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        // Quotes a value only when it holds a comma, quote, CR or LF, doubling inner quotes: a"b,c
        // becomes "a""b,c". Null and empty both yield an empty cell.
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>
    /// Weeks start on Monday: (DayOfWeek + 6) % 7 is the number of days since Monday, so Wednesday
    /// (3) steps back 2 and Sunday (0) steps back 6. Any bucket other than month or week is daily,
    /// and the Kind is relabelled as UTC without converting the time.
    /// </summary>
    private static DateTime BucketStart(DateTime d, string bucket) => bucket switch
    {
        "month" => new DateTime(d.Year, d.Month, 1, 0, 0, 0, DateTimeKind.Utc),
        "week" => DateTime.SpecifyKind(d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)), DateTimeKind.Utc),
        _ => DateTime.SpecifyKind(d.Date, DateTimeKind.Utc)
    };

    /// <summary>
    /// Month steps start from the 1st produced by BucketStart, so AddMonths always lands on the
    /// next 1st.
    /// </summary>
    private static DateTime BucketNext(DateTime d, string bucket) => bucket switch
    {
        "month" => d.AddMonths(1),
        "week" => d.AddDays(7),
        _ => d.AddDays(1)
    };

    /// <summary>
    /// Weekly and daily buckets are both labelled by their start date.
    /// </summary>
    private static string BucketLabel(DateTime d, string bucket) =>
        bucket == "month" ? d.ToString("yyyy-MM") : d.ToString("yyyy-MM-dd");

    /// <summary>
    /// Issue an offline credit block: take the amount FIRST in the pool's lot/expiry/burnOrder
    /// order, record it as outstanding offline capacity, and return the signed grant.
    /// Over-issue is impossible: the issue burns real balance.
    /// </summary>
    public async Task<BlockIssueOutcome> IssueBlockAsync(CreditPool pool, long amount, string machineId,
        DateTime? expiresUtc, string privateKeyPkcs8Base64, DateTime nowUtc)
    {
        // Validated before the void check, so a bad amount throws even for a voided pool.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "amount must be greater than zero.");

        // A voided pool yields insufficient with an empty block id, empty payload and signature,
        // and balance 0.
        if (await IsVoidedAsync(pool, nowUtc).ConfigureAwait(false))
            return new BlockIssueOutcome("insufficient", Guid.Empty, 0, "", "", 0);

        // No idempotency key exists here, so only serialization failures are retried, with the
        // same backoff as deductions.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return await AttemptIssueBlockAsync(pool, amount, machineId, expiresUtc,
                    privateKeyPkcs8Base64, nowUtc).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < 6 && IsSerializationFailure(ex))
            {
                _db.ChangeTracker.Clear();
                await Task.Delay(5 * attempt + Random.Shared.Next(5, 20)).ConfigureAwait(false);
            }
        }
    }

    private async Task<BlockIssueOutcome> AttemptIssueBlockAsync(CreditPool pool, long amount, string machineId,
        DateTime? expiresUtc, string privateKeyPkcs8Base64, DateTime nowUtc)
    {
        await using var tx = await BeginTxAsync().ConfigureAwait(false);

        // Blocks allow no overage: any shortfall refuses the issue with nothing written.
        var (ordered, consumedByLot, balance) = await LoadActiveLotsAsync(pool.Id, pool.BurnOrder, nowUtc).ConfigureAwait(false);
        if (balance < amount)
        {
            var bal = await BalanceAsync(pool.Id, nowUtc).ConfigureAwait(false);
            if (tx is not null)
                await tx.CommitAsync().ConfigureAwait(false);
            return new BlockIssueOutcome("insufficient", Guid.Empty, 0, "", "", bal);
        }

        var blockId = Guid.NewGuid();
        var opId = Guid.NewGuid();
        var keyAssigned = false;
        // The balance already subtracts unlinked negative rows, so the lots' own available sum is
        // at least the balance and the burn covers the full amount. The "block:" source uses the
        // same block-id text that the block_return row carries later.
        BurnLots(ordered, consumedByLot, amount, pool.TenantId, pool.Id,
            "block_out", "block:" + blockId.ToString("N"), null, opId, nowUtc,
            ref keyAssigned);

        // The block row holds the issued amount, and ReconcileBlockAsync later settles it.
        _db.CreditBlocks.Add(new CreditBlock
        {
            Id = blockId, TenantId = pool.TenantId, PoolId = pool.Id, Amount = amount,
            MachineId = machineId, IssuedUtc = nowUtc, ExpiresUtc = expiresUtc
        });
        await _db.SaveChangesAsync().ConfigureAwait(false);
        if (tx is not null)
            await tx.CommitAsync().ConfigureAwait(false);

        // The signed payload is built from the same values stored on the block, with nowUtc as the
        // issue time, after the ledger rows and block have committed.
        var payload = CreditBlockSigner.Canonical(blockId, pool.TenantId, pool.Id, amount,
            machineId, nowUtc, expiresUtc);
        var signature = CreditBlockSigner.Sign(payload, privateKeyPkcs8Base64);
        var balanceNow = await BalanceAsync(pool.Id, nowUtc).ConfigureAwait(false);
        return new BlockIssueOutcome("ok", blockId, amount, payload, signature, balanceNow);
    }

    /// <summary>Burn <paramref name="amount"/> across the ordered lots and return the part the
    /// lots could not cover. Every row is stamped with the request's OpId.</summary>
    private long BurnLots(List<CreditLedgerEntry> ordered, Dictionary<Guid, long> consumedByLot,
        long amount, string tenantId, Guid poolId, string reason, string? source,
        string? idempotencyKey, Guid opId, DateTime nowUtc, ref bool keyAssigned)
    {
        // Only stages rows on the context; the caller saves and commits them.
        long remaining = amount;
        foreach (var lot in ordered)
        {
            if (remaining <= 0)
                break;
            // A lot's availability is its grant plus its already-linked consumption; the
            // dictionary is not updated here, and each lot is visited once per call.
            var avail = lot.Delta + (consumedByLot.TryGetValue(lot.Id, out var c) ? c : 0);
            if (avail <= 0)
                continue;
            var take = Math.Min(avail, remaining);
            // Only the first staged row carries the idempotency key, which avoids repeating the
            // key across the operation's rows. If no row is staged, keyAssigned stays false so the
            // caller can put the key on its own row.
            _db.CreditLedger.Add(new CreditLedgerEntry
            {
                TenantId = tenantId, PoolId = poolId, Delta = -take, Reason = reason,
                Source = source, IdempotencyKey = keyAssigned ? null : idempotencyKey, At = nowUtc,
                LotId = lot.Id, OpId = opId
            });
            keyAssigned = true; // one row per op carries the idempotency key
            remaining -= take;
        }
        return remaining;
    }

    /// <summary>
    /// Reconcile a returned block with the locally-recorded consumption: unconsumed credits
    /// return to the pool via one `block_return` row, and the block records the licensee's
    /// reported consumption. Idempotent: re-reconcile returns the prior numbers unchanged.
    /// Consumption is client-reported.
    /// </summary>
    public async Task<BlockReconcileOutcome> ReconcileBlockAsync(Guid blockId, long consumed, DateTime nowUtc)
    {
        // Reconciles use the same bounded retry on serialization failures as block issues.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return await AttemptReconcileBlockAsync(blockId, consumed, nowUtc).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < 6 && IsSerializationFailure(ex))
            {
                _db.ChangeTracker.Clear();
                await Task.Delay(5 * attempt + Random.Shared.Next(5, 20)).ConfigureAwait(false);
            }
        }
    }

    private async Task<BlockReconcileOutcome> AttemptReconcileBlockAsync(Guid blockId, long consumed, DateTime nowUtc)
    {
        await using var tx = await BeginTxAsync().ConfigureAwait(false);

        var block = await _db.CreditBlocks.FirstOrDefaultAsync(b => b.Id == blockId).ConfigureAwait(false);
        if (block is null)
        {
            if (tx is not null)
                await tx.CommitAsync().ConfigureAwait(false);
            return new BlockReconcileOutcome("not_found", blockId, 0, 0, 0);
        }

        // Once reconciled, a block returns its stored numbers and ignores the new consumed value.
        if (block.ReconciledUtc is not null)
        {
            var priorConsumed = block.Consumed ?? 0;
            if (tx is not null)
                await tx.CommitAsync().ConfigureAwait(false);
            return new BlockReconcileOutcome("ok", blockId, priorConsumed, block.Amount - priorConsumed,
                await BalanceAsync(block.PoolId, nowUtc).ConfigureAwait(false));
        }

        // Consumed must lie between 0 and the block amount, both inclusive; anything else writes
        // nothing and echoes the value back.
        if (consumed < 0 || consumed > block.Amount)
        {
            if (tx is not null)
                await tx.CommitAsync().ConfigureAwait(false);
            return new BlockReconcileOutcome("invalid_amount", blockId, consumed, 0,
                await BalanceAsync(block.PoolId, nowUtc).ConfigureAwait(false));
        }

        // Example: a block of 100 with 35 consumed returns a +65 row. That row has no LotId or
        // expiry, so it becomes a fresh never-expiring lot; full consumption writes no row.
        var returned = block.Amount - consumed;
        if (returned > 0)
        {
            _db.CreditLedger.Add(new CreditLedgerEntry
            {
                TenantId = block.TenantId, PoolId = block.PoolId, Delta = returned,
                Reason = "block_return", Source = "block:" + blockId.ToString("N"),
                At = nowUtc
            });
        }
        // Setting ReconciledUtc in the same save as the return row is what sends any later call
        // down the replay branch.
        block.ReconciledUtc = nowUtc;
        block.Consumed = consumed;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        if (tx is not null)
            await tx.CommitAsync().ConfigureAwait(false);

        return new BlockReconcileOutcome("ok", blockId, consumed, returned,
            await BalanceAsync(block.PoolId, nowUtc).ConfigureAwait(false));
    }

    private async Task<IDbContextTransaction?> BeginTxAsync()
    {
        // Providers without relational support, such as an in-memory database, get no transaction.
        if (!_db.Database.IsRelational())
            return null;
        // Serializable throughout: lost updates and write skew surface as serialization
        // failures, which the callers retry.
        return await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks inner exceptions because EF Core wraps provider errors. SQLSTATE 40001 is
    /// serialization_failure and 40P01 is deadlock_detected.
    /// </summary>
    private static bool IsSerializationFailure(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is PostgresException pg && (pg.SqlState == "40001" || pg.SqlState == "40P01"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// SQLSTATE 23505 is PostgreSQL's unique_violation.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is PostgresException pg && pg.SqlState == "23505")
                return true;
        }
        return false;
    }

    /// <summary>Upsert a per-action cost entry (tenant config, idempotent).</summary>
    public async Task<ActionCost> UpsertActionCostAsync(ActionCost cost)
    {
        // An entry is identified by tenant, product and action.
        var existing = await _db.ActionCosts
            .FirstOrDefaultAsync(c => c.TenantId == cost.TenantId && c.Product == cost.Product && c.Action == cost.Action)
            .ConfigureAwait(false);
        if (existing is null)
        {
            // A new entry is inserted as the passed object, with UpdatedAt stamped.
            cost.UpdatedAt = DateTime.UtcNow;
            _db.ActionCosts.Add(cost);
        }
        else
        {
            // Only Credits and PoolName are copied onto an existing entry; other incoming fields
            // are ignored.
            existing.Credits = cost.Credits;
            existing.PoolName = cost.PoolName;
            existing.UpdatedAt = DateTime.UtcNow;
            cost = existing;
        }

        await _db.SaveChangesAsync().ConfigureAwait(false);
        return cost;
    }

    /// <summary>
    /// Top up a toppable pool (+credits, reason topup). Fails when the pool is not toppable;
    /// like deduction it is idempotency-keyed.
    /// </summary>
    public async Task<TopUpOutcome> TopUpAsync(CreditPool pool, long amount, string? source,
        string? idempotencyKey, DateTime nowUtc, DateTime? expiresUtc = null)
    {
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "amount must be greater than zero.");
        // A non-toppable pool writes nothing and reports its current balance.
        if (!pool.Toppable)
            return new TopUpOutcome("not_toppable", await BalanceAsync(pool.Id).ConfigureAwait(false), 0, false);

        // AppendAsync performs the per-tenant key lookup, so a replay reports 0 added and
        // Idempotent = true. The amount is positive, so expiresUtc is kept on the new lot.
        var (_, created) = await AppendAsync(pool.Id, pool.TenantId, amount, "topup",
            source, idempotencyKey, nowUtc, expiresUtc).ConfigureAwait(false);
        // The balance is read at the current clock, so the new lot counts at once.
        return new TopUpOutcome("ok", await BalanceAsync(pool.Id).ConfigureAwait(false),
            created ? amount : 0, !created);
    }

    /// <summary>
    /// Transfer credits between pools of the same tenant (transfer_out/transfer_in pairs).
    /// The pools must differ. Over-transfer is refused (insufficient); idempotent by key.
    /// </summary>
    public async Task<TransferOutcome> TransferAsync(CreditPool source, CreditPool dest, long amount,
        string? idempotencyKey, DateTime nowUtc, DateTime? destExpiresUtc = null)
    {
        // Zero or negative amounts, identical pools and cross-tenant transfers all throw rather
        // than return an outcome.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "amount must be greater than zero.");
        if (source.Id == dest.Id)
            throw new ArgumentException("source and destination pools must differ.", nameof(dest));
        if (source.TenantId != dest.TenantId)
            throw new ArgumentException("cannot transfer across tenants.", nameof(dest));

        // A voided source refuses the transfer with source balance 0 and the destination's current
        // balance.
        if (await IsVoidedAsync(source, nowUtc).ConfigureAwait(false))
            return new TransferOutcome("insufficient", 0, await BalanceAsync(dest.Id).ConfigureAwait(false), 0, false);

        // Same bounded retry as deductions, including unique violations when a key was supplied.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return await AttemptTransferAsync(source, dest, amount, idempotencyKey, nowUtc, destExpiresUtc)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < 6 && (IsSerializationFailure(ex)
                || (!string.IsNullOrEmpty(idempotencyKey) && IsUniqueViolation(ex))))
            {
                _db.ChangeTracker.Clear();
                await Task.Delay(5 * attempt + Random.Shared.Next(5, 20)).ConfigureAwait(false);
            }
        }
    }

    private async Task<TransferOutcome> AttemptTransferAsync(CreditPool source, CreditPool dest, long amount,
        string? idempotencyKey, DateTime nowUtc, DateTime? destExpiresUtc)
    {
        await using var tx = await BeginTxAsync().ConfigureAwait(false);

        // Replay: an existing entry with the key means the transfer was already applied.
        if (!string.IsNullOrEmpty(idempotencyKey))
        {
            // A replay reports the amount passed in now, not an amount read from the stored rows.
            var keyed = await _db.CreditLedger
                .FirstOrDefaultAsync(x => x.TenantId == source.TenantId && x.IdempotencyKey == idempotencyKey)
                .ConfigureAwait(false);
            if (keyed is not null)
            {
                var srcBal = await BalanceAsync(source.Id, nowUtc).ConfigureAwait(false);
                var dstBal = await BalanceAsync(dest.Id, nowUtc).ConfigureAwait(false);
                if (tx is not null)
                    await tx.CommitAsync().ConfigureAwait(false);
                return new TransferOutcome("ok", srcBal, dstBal, amount, true);
            }
        }

        var (ordered, consumedByLot, balance) = await LoadActiveLotsAsync(source.Id, source.BurnOrder, nowUtc).ConfigureAwait(false);
        // Transfers allow no overage; any shortfall is refused with nothing written.
        if (balance < amount)
        {
            var srcBal = await BalanceAsync(source.Id, nowUtc).ConfigureAwait(false);
            var dstBal = await BalanceAsync(dest.Id, nowUtc).ConfigureAwait(false);
            if (tx is not null)
                await tx.CommitAsync().ConfigureAwait(false);
            return new TransferOutcome("insufficient", srcBal, dstBal, 0, false);
        }

        var opId = Guid.NewGuid();
        var keyAssigned = false;
        // The link id ties the out and in rows through their Source: the key when one is supplied,
        // otherwise this operation's id.
        var linkId = idempotencyKey ?? opId.ToString("N");

        // Because the amount is positive and covered, at least one transfer_out row is staged and
        // takes the key, so the transfer_in row's key resolves to null. The destination lot gets
        // destExpiresUtc, not the expiry of the source lots.
        BurnLots(ordered, consumedByLot, amount, source.TenantId, source.Id,
            "transfer_out", "transfer:" + linkId, idempotencyKey, opId, nowUtc,
            ref keyAssigned);
        // transfer_in mints fresh credits on the destination.
        _db.CreditLedger.Add(new CreditLedgerEntry
        {
            TenantId = dest.TenantId, PoolId = dest.Id, Delta = amount,
            Reason = "transfer_in", Source = "transfer:" + linkId,
            IdempotencyKey = keyAssigned ? null : idempotencyKey, At = nowUtc,
            ExpiresUtc = destExpiresUtc, OpId = opId
        });

        await _db.SaveChangesAsync().ConfigureAwait(false);
        if (tx is not null)
            await tx.CommitAsync().ConfigureAwait(false);

        // Both balances are read after the commit.
        var srcBal2 = await BalanceAsync(source.Id, nowUtc).ConfigureAwait(false);
        var dstBal2 = await BalanceAsync(dest.Id, nowUtc).ConfigureAwait(false);
        return new TransferOutcome("ok", srcBal2, dstBal2, amount, false);
    }

    /// <summary>Load the per-action cost table for a (tenant, product).</summary>
    public Task<List<ActionCost>> ListActionCostsAsync(string tenantId, string product) =>
        _db.ActionCosts
            .Where(c => c.TenantId == tenantId && c.Product == product)
            .OrderBy(c => c.Action)
            .ToListAsync();

    /// <summary>
    /// Consume credits keyed by action: resolve the action's cost × quantity and deduct it
    /// lot-ordered and idempotency-keyed from a pool. The targeted pool is
    /// <see cref="ActionCost.PoolName"/> when set, otherwise the license's single pool when
    /// unambiguous; an unknown action, a missing pool, or an ambiguous pool is distinguished
    /// for the client.
    /// </summary>
    public async Task<ConsumeOutcome> ConsumeByActionAsync(string tenantId, License license, string action,
        long quantity, string? idempotencyKey, DateTime nowUtc, bool dryRun = false)
    {
        // Quantity is checked before any lookup.
        if (quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantity), "quantity must be greater than zero.");

        // The cost is found by tenant, the license's product and the action name.
        var cost = await _db.ActionCosts
            .FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Product == license.Product && c.Action == action)
            .ConfigureAwait(false);
        if (cost is null)
            return new ConsumeOutcome("unknown_action", null, action, 0, quantity, 0, 0, false);
        // Checked arithmetic throws OverflowException instead of wrapping when cost × quantity
        // exceeds a long.
        var total = checked(cost.Credits * quantity);

        // Resolve the target pool.
        var pools = await _db.CreditPools.Where(p => p.LicenseId == license.Id).ToListAsync().ConfigureAwait(false);
        // A named pool is looked up only among the license's pools; with no name, a target is
        // chosen only when the license has exactly one pool.
        var pool = !string.IsNullOrEmpty(cost.PoolName)
            ? pools.FirstOrDefault(p => p.Name == cost.PoolName)
            : (pools.Count == 1 ? pools[0] : null);
        if (pool is null)
        {
            // no_pool covers a license without pools and a PoolName that matches none;
            // ambiguous_pool means several pools and no name.
            var reason = pools.Count == 0 || !string.IsNullOrEmpty(cost.PoolName) ? "no_pool" : "ambiguous_pool";
            return new ConsumeOutcome(reason, null, action, cost.Credits, quantity, total, 0, false);
        }

        // A zero-cost action needs no deduction.
        if (total == 0)
        {
            // A zero total writes no ledger row and records no idempotency key.
            var balanceNow = await BalanceAsync(pool.Id).ConfigureAwait(false);
            return new ConsumeOutcome("ok", pool.Id, action, cost.Credits, quantity, 0, balanceNow, false, pool.Unit);
        }

        // The action name becomes the consume rows' Source. A negative total, from negative
        // Credits, throws the amount check in DeductAsync.
        var outcome = await DeductAsync(pool.Id, tenantId, total, action, idempotencyKey, nowUtc, dryRun)
            .ConfigureAwait(false);
        // The status, balance and replay flag come from the deduction; the reported total is the
        // requested cost × quantity.
        return new ConsumeOutcome(outcome.Status, pool.Id, action, cost.Credits, quantity, total,
            outcome.Balance, outcome.Idempotent, pool.Unit);
    }
}
