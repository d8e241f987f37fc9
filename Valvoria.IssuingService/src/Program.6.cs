/*
 * Registers the HTTP endpoints for credit pools and for the instance's own license. Every handler
 * first calls RequireCapabilityAsync for Read or Manage and returns its denial result unchanged if
 * there is one. Credit handlers check ids and pools through ValvoriaDbContext, hand the real work
 * to CreditService, and write an audit entry only after a successful change. Self-license handlers
 * read and replace SelfLicenseHolder.State. The community and apply handlers save InstanceConfig
 * before swapping that state, so a failed save leaves the running state as it was.
 */
using Valvoria;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.EntityFrameworkCore;

// Returns a pool's ledger as CSV text. A malformed id and an unknown pool both give 404, so a
// caller cannot tell the two apart.
app.MapGet("/api/credits/{id}/ledger", async (HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string id) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
    if (denied != null) return denied;
    if (!Guid.TryParse(id, out var poolId))
        return Results.NotFound();
    // Checks that the pool exists before calling LedgerCsvAsync, so an unknown GUID answers 404
    // and never reaches the CSV builder.
    var poolExists = await db.CreditPools.AnyAsync(p => p.Id == poolId);
    if (!poolExists) return Results.NotFound();
    var csv = await credits.LedgerCsvAsync(poolId);
    return Results.Text(csv, "text/csv");
});

// Usage is always scoped to the caller's own tenant. The optional product query value narrows it.
app.MapGet("/api/credits/usage", async (HttpContext ctx, TeamService team, CreditService credits, ValvoriaDbContext db, string? product) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
    if (denied != null) return denied;
    // A blank or whitespace-only product is passed on as null, never as an empty or padded string.
    var lines = await credits.TenantUsageAsync(who!.TenantId,
        string.IsNullOrWhiteSpace(product) ? null : product);
    // Totals are summed over the returned lines. For example, two pools with balances 40 and 60
    // give totalBalance 100. No lines gives zero totals and an empty pools array.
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
});

// Checks run in a fixed order: capability, then the edition feature (402), id format, amount,
// expiry, pool, signing key and plan cap. Cheap rejections therefore happen before any signing or
// balance work.
app.MapPost("/api/credits/{id}/blocks", async (HttpContext ctx, TeamService team, AuditService audit,
    CreditService credits, ValvoriaDbContext db, string id, IssueBlockRequest req, SelfLicenseHolder self) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    // Air-gapped credit blocks are gated at the API by the running edition.
    if (!self.State.HasFeature(ValvoriaFeatures.Apps))
        return Results.Json(new {
            message = "Air-gapped credit blocks are not included in this Valvoria edition. Upgrade to enable them." }, statusCode: 402);
    if (!Guid.TryParse(id, out var poolId))
        return Results.NotFound();
    // Zero and negative amounts are both rejected. Only a positive amount can reach the plan cap
    // and the service.
    if (req.Amount <= 0)
        return Results.BadRequest(new { message = "amount must be greater than zero." });
    DateTime? blockExpires;
    // A value that fails to parse gives 400. Otherwise blockExpires holds the parsed result, which
    // may be null and is then filled from the plan below.
    if (!TryParseExpiresUtc(req.ExpiresUtc, out blockExpires))
        return Results.BadRequest(new { message = "expiresUtc is not a valid timestamp." });

    var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId);
    if (pool == null) return Results.NotFound();
    // The signing key is looked up by the caller's tenant and the pool's product. A missing key
    // answers 409 before any credit is taken from the pool.
    var priv = await LoadPrivKeyAsync(who!.TenantId, pool.Product, db);
    if (string.IsNullOrEmpty(priv))
        return Results.Problem("No signing key is configured for this tenant.", statusCode: 409);
    // A blank machine id becomes null, and any other value is trimmed, so "  m1 " is signed and
    // returned as "m1".
    var machineId = string.IsNullOrWhiteSpace(req.MachineId) ? null : req.MachineId.Trim();

    // Per-plan cap on a single block; uncapped plans have no ceiling.
    var plan = await LoadPlanAsync(who.TenantId, db);
    // A missing plan or a null cap skips the check. With a cap of 500, an amount of 501 gets 402
    // and exactly 500 passes.
    if (plan?.MaxCreditBlockAmount is { } maxAmount && req.Amount > maxAmount)
        return Results.Json(new
        {
            message = $"Your plan caps a single credit block at {maxAmount} {pool.Unit}. Upgrade for larger blocks.",
        }, statusCode: 402);

    // Without an explicit expiry, a block expires after the plan's sync interval.
    if (blockExpires == null && plan?.CreditBlockSyncIntervalHours is { } syncHours)
        blockExpires = DateTime.UtcNow.AddHours(syncHours);

    // The pool entity loaded above is passed in, and CreditService signs the block with the tenant
    // key.
    var result = await credits.IssueBlockAsync(pool, req.Amount, machineId, blockExpires, priv, DateTime.UtcNow);
    // Any non-"ok" status is still answered with 200, carrying that status and the pool balance
    // but no block and no audit entry.
    if (result.Status != "ok")
        return Results.Ok(new { status = result.Status, poolId = pool.Id.ToString(), poolBalance = result.PoolBalance });

    // The audit entry is written only on the "ok" path, after the service has issued the block.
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
});

// Reconciles a block by reporting how much of it was used. The service works out how much goes
// back to the pool.
app.MapPost("/api/credits/blocks/{blockId}/reconcile", async (HttpContext ctx, TeamService team, AuditService audit,
    CreditService credits, ValvoriaDbContext db, string blockId, ReconcileBlockRequest req) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    if (!Guid.TryParse(blockId, out var bid))
        return Results.NotFound();
    // Zero is allowed here, unlike issuing, so a block can be reported as entirely unused.
    if (req.Consumed < 0)
        return Results.BadRequest(new { message = "consumed must be zero or greater." });

    // A block that no longer exists still maps to 404 below if the service reports "not_found"
    // after this check.
    var exists = await db.CreditBlocks.AnyAsync(x => x.Id == bid);
    if (!exists) return Results.NotFound();

    var result = await credits.ReconcileBlockAsync(bid, req.Consumed, DateTime.UtcNow);
    if (result.Status == "not_found") return Results.NotFound();
    // The service decides what counts as too much. Its "invalid_amount" status is shown to the
    // caller as consumed exceeding the block amount.
    if (result.Status == "invalid_amount")
        return Results.BadRequest(new { message = "consumed exceeds the block amount." });
    // Records both the consumed and the returned amounts from the service result, not the request
    // value.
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
});

app.MapGet("/api/self-license/status", async (HttpContext ctx, TeamService team, ValvoriaDbContext db,
    SelfLicenseHolder self, InstantTrialService instantTrial) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
    if (denied != null) return denied;
    var state = self.State;          // snapshot - the updater can swap it under us
    var now = DateTime.UtcNow;
    // Every derived field uses the same snapshot and the same now, so phase, days left and the
    // blocked flags agree within one response. The instant trial is offered only when the status
    // is Missing, the feature is enabled and it has not been used on this machine.
    return Results.Ok(new
    {
        status = state.Status.ToString().ToLowerInvariant(),
        isLicensed = state.IsLicensed,
        enforced = state.Enforced,
        licensee = state.Licensee,
        edition = state.Edition,
        isTrial = state.IsTrial,
        expiryUtc = state.ExpiryUtc?.ToString("O"),
        graceUntilUtc = state.GraceUntilUtc?.ToString("O"),
        daysUntilExpiry = state.DaysUntilExpiry(now),
        graceDaysLeft = state.GraceDaysLeft(now),
        phase = state.Phase(now),
        highlight = state.Highlight(now),
        runtimeBlocked = state.RuntimeBlocked(now),
        writesBlocked = state.WritesBlocked(now),
        maxActiveLicenses = state.MaxActiveLicenses,
        maxProducts = state.MaxProducts,
        message = state.Message,
        // Instant free trial: offered only to an unlicensed instance that has not used it on this machine.
        instantTrial = new
        {
            available = state.Status == SelfLicenseStatus.Missing && instantTrial.Enabled
                        && !instantTrial.UsedOnThisMachine(),
            active = state.IsInstantTrialActive(now),
            grace = state.IsInstantTrialGrace(now),
            days = 3,
            usedOnThisMachine = instantTrial.UsedOnThisMachine(),
        },
        // Anonymous usage telemetry disclosure, also reporting whether the outbound gate blocks it.
        telemetry = new { enabled = evalTelemetryEnabled && !outboundGate.IsBlocked && !IsPostExpiry(state),
            transportEnabled = evalTelemetryEnabled,
            airGapActive = outboundGate.IsBlocked,
            disableEnv = "VALVORIA_NO_TELEMETRY=1", configurable = true,
            fields = new[] { "random install id (GUID)", "Valvoria version", "coarse OS string", "edition (unlicensed / <edition>-trial)" },
            reference = "https://vendor.example/legal/telemetry" },
    });
});

// Start the instant trial on an unlicensed instance. Gated to Manage like license apply.
app.MapPost("/api/self-license/instant-trial/start", async (HttpContext ctx, TeamService team, ValvoriaDbContext db,
    SelfLicenseHolder self, InstantTrialService instantTrial, AuditService audit) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    if (!instantTrial.Enabled)
        return Results.Json(new { started = false, message = "The 3-day instant trial is not available on this build." }, statusCode: 404);
    // Only the Missing and InstantTrial statuses get through. A call during a running trial still
    // reaches TryStart, which decides the outcome.
    if (self.State.Status != SelfLicenseStatus.Missing && self.State.Status != SelfLicenseStatus.InstantTrial)
        return Results.Json(new { started = false, message = "The instant trial applies only to an unlicensed instance." }, statusCode: 409);

    var now = DateTime.UtcNow;
    // TryStart returns a state even on failure. That state is installed before the 409, so the
    // holder reflects the attempt.
    var (started, state, error) = instantTrial.TryStart(now);
    if (!started)
    {
        // The trial could not start: still take over the state it returned.
        self.State = state;
        return Results.Json(new { started = false, message = error }, statusCode: 409);
    }
    // On success the new state takes effect before Community mode is cleared. A failure to load or
    // save the config is ignored and does not undo the trial.
    self.State = state;
    // Starting a trial ends Community mode.
    try { var c = InstanceConfig.Load(); if (c.CommunityMode) { c.CommunityMode = false; c.Save(); } } catch { }
    // Audit failures are swallowed, so the response still reports started = true.
    try { await audit.RecordAsync(who!, "self-license.instant-trial.start", detail: state.ExpiryUtc?.ToString("O")); } catch { }
    // The days value is fixed at 3, matching the trial length in the messages above.
    return Results.Ok(new
    {
        started = true,
        status = state.Status.ToString().ToLowerInvariant(),
        phase = state.Phase(now),
        expiryUtc = state.ExpiryUtc?.ToString("O"),
        days = 3,
        message = state.Message,
    });
});

// Switch an unlicensed instance to the free Community Edition.
app.MapPost("/api/self-license/community", async (HttpContext ctx, TeamService team, ValvoriaDbContext db,
    SelfLicenseHolder self, AuditService audit) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    // Operator instances are refused before any license state is looked at.
    if (operatorMode) return Results.Json(new { ok = false, message = "This is a multi-tenant SaaS operator instance; self-licensing does not apply." }, statusCode: 409);
    // Only a Valid license blocks the switch. Trial and grace states may move to Community.
    if (self.State.Status == SelfLicenseStatus.Valid)
        return Results.Json(new { ok = false, message = "This instance is licensed. Remove the license to run the free Community Edition." }, statusCode: 409);

    // Persisted so a restart keeps Community mode.
    try { var cfg = InstanceConfig.Load(); cfg.CommunityMode = true; cfg.Save(); }
    catch (Exception persist) { return Results.Json(new { ok = false, message = "Couldn't persist the switch: " + persist.Message }, statusCode: 500); }
    // This point is reached only after the config save succeeded. A save error has already
    // returned 500 with the state unchanged.
    var now = DateTime.UtcNow;
    // The null key is evaluated with the same now passed twice, which yields the unlicensed state
    // for the current moment.
    self.State = SelfLicenseState.Evaluate(null, selfLicensePubKey, selfLicenseProduct, now, now, selfLicenseGraceDays); // back to genuinely Unlicensed - no trial started
    // Audit errors are ignored, so the switch counts as done once it is saved.
    try { await audit.RecordAsync(who!, "self-license.community.on"); } catch { }
    return Results.Ok(new { ok = true, edition = self.State.DisplayEdition, phase = self.State.Phase(now),
        message = "Switched to the free Community Edition. You can resume the full-edition trial any time it still has days left." });
});

// Resume the trial (the inverse of "run for free"): clear the Community switch and return to the evaluation model.
app.MapPost("/api/self-license/community/off", async (HttpContext ctx, TeamService team, ValvoriaDbContext db,
    SelfLicenseHolder self, InstantTrialService instantTrial, AuditService audit) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    if (operatorMode) return Results.Json(new { ok = false, message = "This is a multi-tenant SaaS operator instance; self-licensing does not apply." }, statusCode: 409);
    if (!instantTrial.Enabled) return Results.Json(new { ok = false, message = "The 3-day trial is not available on this build." }, statusCode: 404);
    if (self.State.Status == SelfLicenseStatus.Valid) return Results.Json(new { ok = false, message = "This instance is already licensed." }, statusCode: 409);
    // The config is written only when the flag is actually set, so repeated calls do not rewrite
    // it. A failed save returns 500 before the state changes.
    try { var cfg = InstanceConfig.Load(); if (cfg.CommunityMode) { cfg.CommunityMode = false; cfg.Save(); } }
    catch (Exception persist) { return Results.Json(new { ok = false, message = "Couldn't clear the switch: " + persist.Message }, statusCode: 500); }
    var now = DateTime.UtcNow;
    // The current trial state if there is one, otherwise the state a start attempt yields.
    var state = instantTrial.Evaluate(now) ?? instantTrial.TryStart(now).Item2;
    // The state is installed whether or not a start attempt succeeded, so an ended trial leaves
    // the Community state shown to the caller.
    self.State = state;
    // Whether the trial is active chooses the success message. An expired trial still answers ok =
    // true.
    var active = state.IsInstantTrialActive(now);
    try { await audit.RecordAsync(who!, "self-license.community.off"); } catch { }
    return Results.Ok(new { ok = true, status = state.Status.ToString().ToLowerInvariant(), phase = state.Phase(now), active,
        expiryUtc = state.ExpiryUtc?.ToString("O"), edition = state.DisplayEdition,
        message = active ? "Resumed the full-edition trial." : "The pre-trial has ended, so the instance stays on the Community Edition. Apply a license to unlock the full edition." });
});

// Apply a license/trial key from the dashboard: verify it against the built-in public key,
// persist it into the instance config and swap the in-memory state immediately.
app.MapPost("/api/self-license/apply", async (HttpContext ctx, TeamService team, ValvoriaDbContext db,
    SelfLicenseHolder self, AuditService audit) =>
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    if (operatorMode) return Results.Json(new { ok = false, message = "This is a multi-tenant SaaS operator instance; self-licensing does not apply." }, statusCode: 409);
    // Without a verification key, no pasted key can be evaluated, so the request is refused with
    // 409.
    if (string.IsNullOrEmpty(selfLicensePubKey))
        return Results.Json(new { ok = false, message = "This build has no self-license verification key, so a key cannot be applied." }, statusCode: 409);
    // A key supplied through the environment cannot be changed from the dashboard.
    if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE")) ||
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_FILE")))
        return Results.Json(new { ok = false, message = "This instance's key is supplied by the VALVORIA_SELF_LICENSE environment variable. Update it there and restart - it cannot be changed from the dashboard." }, statusCode: 409);

    // The body is read as string pairs. A missing "license" entry or a null value both end up as
    // null below.
    var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, string>>();
    string license;
    var trimmedLicense = body is not null && body.TryGetValue("license", out var licenseValue) ? licenseValue?.Trim() : null;
    // The trimmed value is assigned inside the test, so "  KEY  " is evaluated and stored as
    // "KEY". An empty or whitespace-only value gets 400.
    if (string.IsNullOrWhiteSpace(license = trimmedLicense))
        return Results.Json(new { ok = false, message = "Paste your license or trial key." }, statusCode: 400);

    // The same kind of evaluation runs at startup, here with the current time for both timestamps.
    // Only a Valid result goes further.
    var st = SelfLicenseState.Evaluate(license, selfLicensePubKey, selfLicenseProduct,
        DateTime.UtcNow, DateTime.UtcNow, selfLicenseGraceDays);
    // Any status other than Valid returns the evaluator's own message with 400, and nothing is
    // saved.
    if (st.Status != SelfLicenseStatus.Valid)
        return Results.Json(new { ok = false, message = st.Message }, statusCode: 400);

    try
    {
        // The config is saved before the in-memory swap, so a write failure leaves the old state
        // running and reports 500.
        var config = InstanceConfig.Load();
        config.SelfLicense = license;
        config.Save();
    }
    catch (Exception persist)
    {
        return Results.Json(new { ok = false, message = "The key is valid but could not be saved to the instance config: " + persist.Message }, statusCode: 500);
    }
    // The new state takes effect immediately, with no restart.
    self.State = st;
    // An audit failure is ignored, because the key is already saved and active.
    try { await audit.RecordAsync(who!, "self-license.apply", detail: st.Edition); } catch { }
    return Results.Ok(new { ok = true, status = st.Status.ToString().ToLowerInvariant(), message = st.Message,
        licensed = st.IsLicensed, edition = st.Edition, isTrial = st.IsTrial, expiryUtc = st.ExpiryUtc?.ToString("O") });
});
