/*
 * Admin handlers for credit pools: creating, listing and reading pools and balances; grants,
 * top-ups, deductions and transfers; per-action costs; usage reports and a CSV ledger export; and
 * signed air-gapped credit blocks. Each handler first calls RequireCapabilityAsync. Read covers
 * the views, Write covers deductions and consumption by action, and Manage covers creating pools,
 * grants, top-ups, transfers, action costs and blocks. Most handlers look the pool up under the
 * caller's TenantId and turn a malformed or unknown pool id into 404. CreditService does the
 * ledger arithmetic and writes. These handlers validate input, translate outcomes into responses,
 * and write audit entries for changes that took effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    internal static async Task<IResult> CreateCreditPoolAsync(HttpContext ctx, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, CreatePoolRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        // The license must belong to the caller's tenant. A missing one answers 400, not 404,
        // because the error is treated as bad input to the create.
        if (string.IsNullOrWhiteSpace(req.LicenseId) || string.IsNullOrWhiteSpace(req.Name))
            return Results.BadRequest(new { error = "licenseId and name are required." });
        var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.LicenseId && l.TenantId == who!.TenantId);
        if (license is null)
            return Results.BadRequest(new { error = $"License '{req.LicenseId}' not found." });
        DateTime? expiry = null;
        if (!string.IsNullOrEmpty(req.ExpiryUtc))
        {
            // AssumeUniversal reads values without an offset as UTC, and AdjustToUniversal
            // converts values that have one. For example, "2030-01-01T02:00:00+02:00" becomes
            // 00:00 UTC.
            if (!DateTime.TryParse(req.ExpiryUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var e))
                return Results.BadRequest(new { error = "expiryUtc is not a valid timestamp." });
            expiry = e;
        }
        // Defaults: the product from the license, unit "credits", toppable, no rollover, cadence
        // "never", invalidated by license expiry, and overage "hard_stop".
        var pool = new CreditPool
        {
            TenantId = who!.TenantId,
            LicenseId = req.LicenseId,
            Product = string.IsNullOrWhiteSpace(req.Product) ? license.Product : req.Product,
            Name = req.Name.Trim(),
            Unit = string.IsNullOrWhiteSpace(req.Unit) ? "credits" : req.Unit.Trim(),
            Toppable = req.Toppable ?? true,
            Rollover = req.Rollover ?? false,
            ResetCadence = string.IsNullOrWhiteSpace(req.ResetCadence) ? "never" : req.ResetCadence.Trim(),
            ExpiryUtc = expiry,
            LicenseExpiryInvalidates = req.LicenseExpiryInvalidates ?? true,
            OveragePolicy = string.IsNullOrWhiteSpace(req.OveragePolicy) ? "hard_stop" : req.OveragePolicy.Trim().ToLowerInvariant(),
            LowThreshold = req.LowThreshold,
            BurnOrder = string.IsNullOrWhiteSpace(req.BurnOrder) ? null : req.BurnOrder.Trim(),
        };
        // The overage policy is checked after trimming and lowercasing, so " SOFT " is accepted as
        // "soft". Cadence and burn order are not validated here.
        if (pool.OveragePolicy is not ("hard_stop" or "soft" or "auto_topup"))
            return Results.BadRequest(new { error = "overagePolicy must be hard_stop, soft, or auto_topup." });
        await credits.CreatePoolAsync(pool);
        await audit.RecordAsync(who, "credits.pool.create", pool.Id.ToString(),
            $"{pool.Product} · {pool.Name}");
        // A new pool is returned with balance 0 without querying the ledger.
        return Results.Created($"/admin/credit-pools/{pool.Id}", PoolView(pool, 0));
    }

    internal static async Task<IResult> ListCreditPoolsAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string? license)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        var query = db.CreditPools.Where(p => p.TenantId == who!.TenantId);
        if (!string.IsNullOrEmpty(license)) query = query.Where(p => p.LicenseId == license);
        // Pools are listed newest first. Each balance is a separate EffectiveBalanceAsync call at
        // the same now.
        var pools = await query.OrderByDescending(p => p.CreatedAt).ToListAsync();
        var now = DateTime.UtcNow;
        var views = new List<CreditPoolView>(pools.Count);
        foreach (var p in pools)
            views.Add(PoolView(p, await credits.EffectiveBalanceAsync(p, now)));
        return Results.Ok(new { asOf = now.ToString("O"), pools = views });
    }

    internal static async Task<IResult> GetCreditPoolAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string id)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        // A non-GUID id answers 404, the same as an unknown or foreign pool, not 400.
        if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
        var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
        if (pool is null) return Results.NotFound();
        return Results.Ok(PoolView(pool, await credits.EffectiveBalanceAsync(pool, DateTime.UtcNow)));
    }

    internal static async Task<IResult> GetCreditPoolBalanceAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string id, string? asOf)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
        var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
        if (pool is null) return Results.NotFound();
        DateTime? at = null;
        if (!string.IsNullOrEmpty(asOf))
        {
            if (!DateTime.TryParse(asOf, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var p))
                return Results.BadRequest(new { error = "asOf is not a valid timestamp." });
            at = p;
        }
        // Without asOf, the effective balance at the current time is used. With asOf, the ledger
        // balance at that instant comes from BalanceAsync, and the response's asOf is null in the
        // first case.
        var balance = at is null
            ? await credits.EffectiveBalanceAsync(pool, DateTime.UtcNow)
            : await credits.BalanceAsync(poolId, at);
        return Results.Ok(new { poolId = pool.Id.ToString(), unit = pool.Unit, balance, asOf = at?.ToString("O") });
    }

    internal static async Task<IResult> GrantCreditsAsync(HttpContext ctx, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, GrantCreditsRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
        var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
        if (pool is null) return Results.NotFound();
        // Amount is checked after the pool lookup, so an unknown pool with a bad amount answers
        // 404.
        if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
        if (!TryParseOptionalUtc(req.ExpiresUtc, out var grantExpiry))
            return Results.BadRequest(new { error = "expiresUtc is not a valid timestamp." });
        // Reason defaults to "grant". The idempotency key is passed through, and created is false
        // on a replay, which skips the audit entry. The balance is then read fresh with
        // BalanceAsync.
        var (entry, created) = await credits.AppendAsync(poolId, who!.TenantId, req.Amount,
            string.IsNullOrWhiteSpace(req.Reason) ? "grant" : req.Reason,
            req.Source, req.IdempotencyKey, DateTime.UtcNow, grantExpiry);
        if (created) await audit.RecordAsync(who, "credits.grant", pool.Id.ToString(), $"+{req.Amount} {pool.Unit}");
        var balance = await credits.BalanceAsync(poolId);
        return Results.Ok(new { poolId = pool.Id.ToString(), created, entryId = entry.Id.ToString(), balance, unit = pool.Unit });
    }

    internal static async Task<IResult> TopUpCreditsAsync(HttpContext ctx, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, TopUpRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
        var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
        if (pool is null) return Results.NotFound();
        if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
        // Source defaults to "purchased" and is lowercased before the check, so "Promotional" is
        // accepted as "promotional".
        var source = string.IsNullOrWhiteSpace(req.Source) ? "purchased" : req.Source.Trim().ToLowerInvariant();
        if (source is not ("purchased" or "promotional" or "rollover"))
            return Results.BadRequest(new { error = "source must be purchased, promotional, or rollover." });
        if (!TryParseOptionalUtc(req.ExpiresUtc, out var topExpiry))
            return Results.BadRequest(new { error = "expiresUtc is not a valid timestamp." });
        var outcome = await credits.TopUpAsync(pool, req.Amount, source, req.IdempotencyKey, DateTime.UtcNow, topExpiry);
        // Only a top-up that actually added credits is audited, so idempotent replays leave no
        // entry.
        if (outcome.Added > 0) await audit.RecordAsync(who, "credits.topup", pool.Id.ToString(), $"+{outcome.Added} {pool.Unit} ({source})");
        return Results.Ok(new { poolId = pool.Id.ToString(), status = outcome.Status, added = outcome.Added,
            balance = outcome.Balance, idempotent = outcome.Idempotent, source, unit = pool.Unit });
    }

    internal static async Task<IResult> DeductCreditsAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string id, DeductCreditsRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Write, team, db);
        if (denied is not null) return denied;
        if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
        var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
        if (pool is null) return Results.NotFound();
        if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
        // Deductions write no audit entry here. DryRun is passed to the service and echoed in the
        // reply.
        var outcome = await credits.DeductAsync(poolId, who!.TenantId, req.Amount, req.Source,
            req.IdempotencyKey, DateTime.UtcNow, req.DryRun);
        return Results.Ok(new { poolId = pool.Id.ToString(), status = outcome.Status,
            deducted = outcome.Deducted, balance = outcome.Balance, idempotent = outcome.Idempotent,
            dryRun = req.DryRun, unit = pool.Unit });
    }

    internal static async Task<IResult> TransferCreditsAsync(HttpContext ctx, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, TransferCreditsRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        // Validation runs in this order: bad source id gives 404, then amount, then destination
        // id, then same-pool, then expiry each give 400. Only after that are both pools loaded.
        if (!Guid.TryParse(id, out var srcId)) return Results.NotFound();
        if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
        if (!Guid.TryParse(req.ToPoolId, out var dstId))
            return Results.BadRequest(new { error = "toPoolId is not a valid pool id." });
        if (srcId == dstId) return Results.BadRequest(new { error = "source and destination pools must differ." });
        if (!TryParseOptionalUtc(req.DestExpiresUtc, out var destExpires))
            return Results.BadRequest(new { error = "destExpiresUtc is not a valid timestamp." });
        var source = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == srcId && p.TenantId == who!.TenantId);
        var dest = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == dstId && p.TenantId == who!.TenantId);
        // Both pools must belong to the caller's tenant, or the request answers 404 without saying
        // which one was missing.
        if (source is null || dest is null) return Results.NotFound();
        var outcome = await credits.TransferAsync(source, dest, req.Amount, req.IdempotencyKey, DateTime.UtcNow, destExpires);
        // An audit entry is written only for a completed transfer that was not an idempotent
        // replay.
        if (outcome.Status == "ok" && !outcome.Idempotent)
            await audit.RecordAsync(who, "credits.transfer", source.Id.ToString(),
                $"{outcome.Amount} {source.Unit} -> {dest.Id}");
        return Results.Ok(new { fromPoolId = source.Id.ToString(), toPoolId = dest.Id.ToString(),
            status = outcome.Status, amount = outcome.Amount, sourceBalance = outcome.SourceBalance,
            destBalance = outcome.DestBalance, idempotent = outcome.Idempotent, unit = source.Unit });
    }

    internal static async Task<IResult> SetActionCostAsync(HttpContext ctx, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string slug, SetActionCostRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        if (string.IsNullOrWhiteSpace(req.Action))
            return Results.BadRequest(new { error = "action is required." });
        // Zero is allowed, which records an action with no credit cost. A blank pool name is
        // stored as null.
        if (req.Credits < 0)
            return Results.BadRequest(new { error = "credits must be zero or greater." });
        var cost = await credits.UpsertActionCostAsync(new ActionCost
        {
            TenantId = who!.TenantId,
            Product = slug,
            Action = req.Action.Trim(),
            Credits = req.Credits,
            PoolName = string.IsNullOrWhiteSpace(req.PoolName) ? null : req.PoolName.Trim(),
        });
        await audit.RecordAsync(who, "credits.cost.set", $"{slug}/{cost.Action}",
            $"{cost.Credits} credits");
        // The reply uses the values returned by the upsert, including its UpdatedAt.
        return Results.Ok(new ActionCostView(cost.Product, cost.Action, cost.Credits,
            cost.PoolName, cost.UpdatedAt.ToString("O")));
    }

    internal static async Task<IResult> ListActionCostsAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string slug)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        var costs = await credits.ListActionCostsAsync(who!.TenantId, slug);
        return Results.Ok(new { product = slug, actionCosts = costs.Select(c =>
            new ActionCostView(c.Product, c.Action, c.Credits, c.PoolName, c.UpdatedAt.ToString("O"))) });
    }

    internal static async Task<IResult> DeleteActionCostAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, string action)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        action = action.Trim();
        // Filters are bypassed, so the explicit TenantId condition scopes the delete. The action
        // is trimmed but the slug is not.
        var existing = await db.ActionCosts.IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.TenantId == who!.TenantId && c.Product == slug && c.Action == action);
        if (existing is null)
            return Results.NotFound(new { error = $"No cost is set for action '{action}' on product '{slug}'." });
        db.ActionCosts.Remove(existing);
        await db.SaveChangesAsync();
        await audit.RecordAsync(who, "credits.cost.delete", $"{slug}/{action}");
        return Results.Ok(new { removed = true, product = slug, action });
    }

    internal static async Task<IResult> ExportCreditPoolUsageCsvAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string id)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null) return denied;
        if (!Guid.TryParse(id, out var poolId))
            return Results.NotFound();
        // The existence check turns an unknown pool into 404 instead of passing it to
        // LedgerCsvAsync.
        var poolExists = await db.CreditPools.AnyAsync(p => p.Id == poolId);
        if (!poolExists) return Results.NotFound();
        var csv = await credits.LedgerCsvAsync(poolId);
        return Results.Text(csv, "text/csv");
    }

    internal static async Task<IResult> GetCreditUsageAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string? product)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null) return denied;
        // A blank product becomes null. The totals then sum every returned line, so pools entitled
        // 100 and 50 give totalEntitled 150.
        var lines = await credits.TenantUsageAsync(who!.TenantId,
            string.IsNullOrWhiteSpace(product) ? null : product);
        return Results.Ok(new
        {
            computedUtc = DateTime.UtcNow.ToString("O"),
            totalEntitled = lines.Sum(l => l.Entitled),
            totalConsumed = lines.Sum(l => l.Consumed),
            totalBalance = lines.Sum(l => l.Balance),
            pools = lines.Select(l => new
            {
                poolId = l.PoolId.ToString(),
                licenseId = l.LicenseId,
                product = l.Product,
                name = l.Name,
                unit = l.Unit,
                entitled = l.Entitled,
                consumed = l.Consumed,
                balance = l.Balance,
            }),
        });
    }

    internal static async Task<IResult> IssueCreditBlockAsync(HttpContext ctx, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, IssueBlockRequest req, SelfLicenseHolder self)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied != null) return denied;
        // Air-gapped credit blocks are gated at the API by the running edition.
        if (!self.State.HasFeature(ValvoriaFeatures.Apps))
            return Results.Json(new {
                message = "Air-gapped credit blocks are not included in this Valvoria edition. Upgrade to enable them." }, statusCode: 402);
        if (!Guid.TryParse(id, out var poolId))
            return Results.NotFound();
        if (req.Amount <= 0)
            return Results.BadRequest(new { message = "amount must be greater than zero." });
        // blockExpires is declared separately because it may be filled in later from the plan.
        DateTime? blockExpires;
        if (!TryParseOptionalUtc(req.ExpiresUtc, out blockExpires))
            return Results.BadRequest(new { message = "expiresUtc is not a valid timestamp." });

        var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId);
        if (pool == null) return Results.NotFound();
        // The signing key is resolved for the caller's tenant and the pool's product. With no key
        // configured, the request answers 409.
        var priv = await ResolveSigningKeyAsync(who!.TenantId, pool.Product, db);
        if (string.IsNullOrEmpty(priv))
            return Results.Problem("No signing key is configured for this tenant.", statusCode: 409);
        var machineId = string.IsNullOrWhiteSpace(req.MachineId) ? null : req.MachineId.Trim();

        // Per-plan cap on a single block; uncapped plans have no ceiling.
        var plan = await TenantPlanAsync(who.TenantId, db);
        // For example, a cap of 500 with a request of 600 answers 402, while 500 passes.
        if (plan?.MaxCreditBlockAmount is { } maxAmount && req.Amount > maxAmount)
            return Results.Json(new
            {
                message = $"Your plan caps a single credit block at {maxAmount} {pool.Unit}. Upgrade for larger blocks.",
            }, statusCode: 402);

        // Without an explicit expiry, a block expires after the plan's sync interval.
        if (blockExpires == null && plan?.CreditBlockSyncIntervalHours is { } syncHours)
            blockExpires = DateTime.UtcNow.AddHours(syncHours);

        var result = await credits.IssueBlockAsync(pool, req.Amount, machineId, blockExpires, priv, DateTime.UtcNow);
        // A non-ok outcome still answers 200 with the status and pool balance, and returns no
        // block and no audit entry.
        if (result.Status != "ok")
            return Results.Ok(new { status = result.Status, poolId = pool.Id.ToString(), poolBalance = result.PoolBalance });

        await audit.RecordAsync(who!, "credits.block.issue", pool.Id.ToString(),
            $"{result.Amount} {pool.Unit} block {result.BlockId}");
        return Results.Ok(new
        {
            status = result.Status,
            poolId = pool.Id.ToString(),
            poolBalance = result.PoolBalance,
            block = new
            {
                id = result.BlockId.ToString(),
                tenantId = who!.TenantId,
                poolId = pool.Id.ToString(),
                amount = result.Amount,
                machineId,
                canonical = result.Canonical,
                signature = result.Signature,
            },
        });
    }

    internal static async Task<IResult> ReconcileCreditBlockAsync(HttpContext ctx, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string blockId, ReconcileBlockRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied != null) return denied;
        if (!Guid.TryParse(blockId, out var bid))
            return Results.NotFound();
        // Zero consumed is accepted; how much goes back to the pool is decided by
        // ReconcileBlockAsync.
        if (req.Consumed < 0)
            return Results.BadRequest(new { message = "consumed must be zero or greater." });

        var exists = await db.CreditBlocks.AnyAsync(x => x.Id == bid);
        if (!exists) return Results.NotFound();

        var result = await credits.ReconcileBlockAsync(bid, req.Consumed, DateTime.UtcNow);
        // not_found can also come from the service after the existence check. Every status other
        // than these two is audited and returned as 200.
        if (result.Status == "not_found") return Results.NotFound();
        if (result.Status == "invalid_amount")
            return Results.BadRequest(new { message = "consumed exceeds the block amount." });
        await audit.RecordAsync(who!, "credits.block.reconcile", bid.ToString(),
            $"consumed {result.Consumed}, returned {result.Returned}");
        return Results.Ok(new
        {
            status = result.Status,
            blockId = result.BlockId.ToString(),
            consumed = result.Consumed,
            returned = result.Returned,
            poolBalance = result.PoolBalance
        });
    }

    internal static async Task<IResult> ConsumeByActionAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string key, ConsumeByActionRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Write, team, db);
        if (denied is not null) return denied;
        if (string.IsNullOrWhiteSpace(req.Action))
            return Results.BadRequest(new { error = "action is required." });
        // The license must belong to the caller's tenant. A missing one answers 200 with
        // not_found, matching the public consume endpoint.
        var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == key && l.TenantId == who.TenantId);
        if (license is null)
            return Results.Ok(new { status = "not_found" });
        var quantity = req.Quantity ?? 1;
        if (quantity <= 0)
            return Results.BadRequest(new { error = "quantity must be greater than zero." });
        ConsumeOutcome outcome;
        // An OverflowException from the service while costing the quantity is turned into 400
        // instead of a server error.
        try { outcome = await credits.ConsumeByActionAsync(who.TenantId, license, req.Action.Trim(), quantity, req.IdempotencyKey, DateTime.UtcNow, req.DryRun); }
        catch (OverflowException) { return Results.BadRequest(new { error = "quantity is too large." }); }
        return Results.Ok(new { status = outcome.Status, action = outcome.Action, unitCost = outcome.UnitCost, quantity = outcome.Quantity, totalCost = outcome.TotalCost, balance = outcome.Balance, poolId = outcome.PoolId?.ToString(), idempotent = outcome.Idempotent, unit = outcome.Unit, dryRun = req.DryRun });
    }

    // Usage report over a UTC range: from defaults to the pool's creation, to to now, bucket to day.
    internal static async Task<IResult> GetCreditPoolUsageAsync(HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string id, string? from, string? to, string? bucket)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
        var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who.TenantId);
        if (pool is null) return Results.NotFound();
        if (!TryParseOptionalUtc(from, out var fromUtc))
            return Results.BadRequest(new { error = "from is not a valid timestamp." });
        if (!TryParseOptionalUtc(to, out var toUtc))
            return Results.BadRequest(new { error = "to is not a valid timestamp." });
        // The bucket is trimmed and lowercased, so " Week " becomes "week". Any further checking
        // is left to UsageReportAsync. The reply echoes the range from the report, not the raw
        // inputs.
        var report = await credits.UsageReportAsync(pool, fromUtc ?? pool.CreatedAt, toUtc ?? DateTime.UtcNow,
            string.IsNullOrWhiteSpace(bucket) ? "day" : bucket.Trim().ToLowerInvariant());
        return Results.Ok(new { poolId = pool.Id.ToString(), unit = pool.Unit, from = report.From.ToString("O"), to = report.To.ToString("O"),
            bucket = report.Bucket, entitled = report.Entitled, consumed = report.Consumed, delta = report.Delta,
            balance = report.Balance, forfeited = report.Forfeited, trend = report.Trend, anomalies = report.Anomalies });
    }
}
