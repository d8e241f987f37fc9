// Valvoria Licensing Service — ASP.NET Core port (is-081 .NET entry).
// Mirrors ../Program.cs endpoint-for-endpoint. Run from this directory:
//   dotnet run        (ASPNETCORE_URLS=http://localhost:8003)
using System.Net.Http.Headers;
using Valvoria;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using System.Threading.RateLimiting;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;

// EF Core — SQLite in dev, PostgreSQL in production.
builder.Services.AddDbContext<ValvoriaDbContext>(o =>
{
    // SQLite is chosen when VALVORIA_DB is "sqlite" in any case, or when DATABASE_URL is missing
    // or blank. A blank DATABASE_URL therefore never reaches the Npgsql branch.
    var useSqlite = string.Equals(cfg["VALVORIA_DB"], "sqlite", StringComparison.OrdinalIgnoreCase)
        || string.IsNullOrWhiteSpace(cfg["DATABASE_URL"]);
    if (useSqlite)
    {
        // A relative default, so the database file lands in the process working directory.
        var path = cfg["VALVORIA_DB_PATH"] ?? "./valvoria.db";
        o.UseSqlite($"Data Source={path}");
    }
    else
    {
        // Non-null here because the SQLite branch already took every missing or blank
        // DATABASE_URL.
        var url = cfg["DATABASE_URL"]!;
        // Accept either a postgres:// URI (dashboards hand these out) or an
        // ordinary Npgsql key/value connection string.
        o.UseNpgsql(url.StartsWith("postgres", StringComparison.OrdinalIgnoreCase)
            ? PgConnectionString.From(url)
            : url);
    }
});

// Team management: WorkOS admin-portal connections, JIT user upsert, RBAC.
builder.Services.AddHttpClient();
builder.Services.AddScoped<TeamService>();
// Audit trail: actor attribution + NDJSON export + JWT checkpoints.
builder.Services.AddScoped<AuditService>();
// Credit pools: ledger + ledger-derived balances + burn-order insurance.
builder.Services.AddSingleton<CreditService>();
// App-layer rate limiting for the unauthed surface (defense in depth;
// the edge limiter is the first line).
builder.Services.AddRateLimiter(o =>
{
    // Rejected requests answer 429 Too Many Requests instead of the rate limiter's default 503.
    o.RejectionStatusCode = 429;
    // The partition key is a constant, so all callers share one bucket: 20 activations per
    // 60-second fixed window across the whole service, not per client.
    o.AddPolicy("activate", _ => RateLimitPartition.GetFixedWindowLimiter("activate",
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 20,  Window = TimeSpan.FromSeconds(60) }));
    // Also a single shared bucket: 120 refreshes per 60-second window for all callers together.
    o.AddPolicy("refresh",  _ => RateLimitPartition.GetFixedWindowLimiter("refresh",
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 120, Window = TimeSpan.FromSeconds(60) }));
});

var app = builder.Build();

// Database wiring. Dev/SQLite builds the schema; a Postgres schema is
// provisioned out-of-band (CI/migrations), so production SKIPS EnsureCreated
// — which would otherwise run at FIRST REQUEST (not at startup) and fail once
// into the service's negative cache, permanently poisoning provisioning until
// a restart. This is the service-side half of the is-775 incident fix.
// The one-time bootstrap also lives here (on the async RunStartupAsync path)
// because `builder.Build()` establishes no HttpContext presence and a
// synchronous analysis in the EF provider factory would be unsafe.
bool devDb;
// The DbContext is registered scoped, so it is resolved inside an explicit scope that is disposed
// once startup work ends.
using (var scope = app.Services.CreateScope())
{
    var ctx = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
    // Only a provider name containing "Npgsql" counts as production. Any other provider, including
    // SQLite, builds its schema here and turns on the dev-only endpoints.
    var productionDb = ctx.Database.ProviderName?.Contains("Npgsql") == true;
    // `devDb` gates every dev-only route below, which answer 404 when it is false.
    devDb = !productionDb;
    if (!productionDb)
        ctx.Database.EnsureCreated();

    // Awaited before `app.Run`, so no request is served until startup work has finished.
    await scope.ServiceProvider.GetRequiredService<ILicenseStore>().RunStartupAsync();
}

// DEMO auth model: `Authorization: Bearer <tenantId>`. Swap for
// `Authorization: Bearer <tenant API key>` without touching endpoints.
KeyMaterial? AuthorizedTenant(HttpContext ctx, ValvoriaDbContext db)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    // Case-sensitive, with exactly one space. An empty or missing header, or "bearer x", yields
    // null and a 401 from the caller.
    if (!auth.StartsWith("Bearer ")) return null;
    var bearer = auth["Bearer ".Length..].Trim();
    // Lowercase hex SHA-256 of the trimmed bearer text (64 characters), compared against the
    // stored ApiKeyHash.
    var keyHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(bearer))).ToLowerInvariant();
    // One value may match either a raw tenant id or an API-key hash. The first matching row wins.
    var t = db.Tenants.FirstOrDefault(t => t.Id == bearer || t.ApiKeyHash == keyHash);
    return t is null ? null : new KeyMaterial(t.Id, t.PrivateKeyPem, t.PublicKeyPem);
}

// JWT revocation fence: every handler checks the caller's JWT `iat` against
// the tenant's revocation watermark. Returns the 401 result to short-circuit
// with, or null when the token is current.
async Task<IResult?> CheckRevokedAsync(HttpContext ctx, TeamService team, AuditService audit,
    ValvoriaDbContext db, KeyMaterial tok, string event_, string target)
{
    // Receives the whole Authorization header, prefix included, not the stripped token.
    if (!await team.TokenRevokedAsync(tok.TenantId, ctx.Request.Headers.Authorization.ToString()))
        return null;
    // Recorded with a null actor and a failed outcome, under the caller's event name with
    // ".denied" appended.
    await audit.RecordAsync(null, event_ + ".denied", target,
        "JWT revoked (signed-out watermark)", false);
    // Saved before returning, so the denial entry outlives the rejected request.
    db.SaveChanges();
    return Results.Unauthorized();
}

// Team-management API auth. `Authorization: Bearer <session or tenant JWT>`
// is validated against the tenant's public key; canManageTeam adds the RBAC
// gate for role mutation. Returns the 401/403 result to short-circuit with,
// or null + the principal. Mirrors the Node requireTeamAuth exactly.
async Task<(IResult? denied, Principal? who)> RequireTeamAuth(
    HttpContext ctx, Capability cap, TeamService team, ValvoriaDbContext db)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer "))
        return (Results.Json(new { status = "denied", reason = "team API requires a Bearer token" },
            statusCode: 401), null);
    var jwt = auth["Bearer ".Length..].Trim();
    Principal who;
    // Signature or claim failures surface as TokenException, whose Reason is returned as-is in the
    // 401 body.
    try { who = team.VerifyTeamJwt(jwt); }
    catch (TokenException e)
    {
        return (Results.Json(new { status = "denied", reason = e.Reason }, statusCode: 401), null);
    }
    // Checked only after the signature verifies, so the tenant id used for the watermark lookup
    // comes from trusted claims.
    if (await team.TokenRevokedAsync(who.TenantId, auth))
        return (Results.Json(new { status = "denied", reason = "JWT revoked; sign in again" },
            statusCode: 401), null);
    // A valid, current token without the capability gets 403, not 401, so clients can tell "sign
    // in again" from "not allowed".
    if (!Team.Can(who.Role, cap))
        return (Results.Json(new
        {
            status = "denied",
            reason = $"role '{who.Role}' lacks the '{cap.Wire()}' capability",
        }, statusCode: 403), null);
    // FirstAsync throws when no tenant row has the verified tenant id, and that becomes a server
    // error rather than a 401.
    var tenant = await db.Tenants.FirstAsync(t => t.Id == who.TenantId);
    // Runs on every authorized team call, not only on sign-in.
    await team.BackfillFirstOwnerAsync(tenant, who.Member);
    return (null, who);
}

// ── DEV-ONLY membership bootstrap (pre-SSO). The production provisioning
//   path is SSO JIT. Mirrors the Node guard exactly (is-497).
app.MapPost("/dev/members/bootstrap", async (HttpContext ctx, TeamService team, AuditService audit,
    ValvoriaDbContext db, BootstrapMemberRequest req) =>
{
    // 404 rather than 403, so outside dev builds the route looks like it does not exist.
    if (!devDb)
        return Results.NotFound(new { status = "error", error = "not found" });
    var tok = AuthorizedTenant(ctx, db);
    if (tok is null) return Results.Unauthorized();
    // A whitespace-only email counts as missing. Other emails are stored trimmed.
    var email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email!.Trim();
    if (email is null || Team.NormalizeRole(req.Role) is null)
        return Results.BadRequest(new { status = "denied", reason = "email (string) and valid role are required" });
    // Receives the normalized role. The check above guarantees it is non-null.
    var member = await team.UpsertMemberAsync(tok.TenantId, email, Team.NormalizeRole(req.Role)!, null);
    await team.BackfillFirstOwnerAsync(await db.Tenants.FirstAsync(t => t.Id == tok.TenantId), member);
    await audit.RecordAsync(TeamService.PrincipalOf(member), "member.bootstrap", member.Email,
        $"dev bootstrap: upserted member ({member.Role})", true);
    db.SaveChanges();
    return Results.Ok(new { status = "ok", member = TeamService.MemberView(member) });
});

// ── 1. Onboard a tenant ────────────────────────────────────────────────
app.MapPost("/admin/tenants", async (HttpContext ctx, ValvoriaDbContext db, TenantHooks hooks,
    TeamService team, CreateTenantRequest req) =>
{
    // Tenant onboarding is only reachable on dev databases.
    if (!devDb) return Results.NotFound(new { status = "error", error = "not found" });
    var tok = AuthorizedTenant(ctx, db);
    if (tok is null) return Results.Unauthorized();
    if (string.IsNullOrWhiteSpace(req.Name))
        return Results.BadRequest(new { error = "name is required" });

    // Only Name and LeaseTtlSeconds are forwarded. Any other request fields are dropped.
    var tenant = await hooks.CreateTenantAsync(new CreateTenantRequest
    {
        Name = req.Name,
        LeaseTtlSeconds = req.LeaseTtlSeconds,
    });
    // Relies on CreateTenantAsync having set OwnerEmail. That address becomes the first member,
    // with role "owner".
    var primary = await team.UpsertMemberAsync(tenant.Id, tenant.OwnerEmail!, "owner", null);
    return Results.Ok(new { status = "ok", tenant, ownerRole = primary.Role });
});

// ── 1b. Team management (RBAC) ─────────────────────────────────────────
app.MapGet("/admin/members", async (HttpContext ctx, TeamService team, ValvoriaDbContext db) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    var members = await team.ListMembersAsync(who!.TenantId);
    return Results.Ok(new { members = members.Select(TeamService.MemberView) });
});

app.MapPost("/admin/members/role", async (HttpContext ctx, TeamService team, ValvoriaDbContext db,
    AuditService audit, SetRoleRequest req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.ManageMembers, team, db);
    if (denied is not null) return denied;
    // A missing role and an unknown role are rejected separately, so only the unknown-role case
    // lists the accepted values.
    if (string.IsNullOrWhiteSpace(req.Email) || req.Role is null)
        return Results.BadRequest(new { status = "denied", reason = "email (string) and role are required" });
    if (Team.NormalizeRole(req.Role) is null)
        return Results.BadRequest(new { status = "denied",
            reason = $"unknown role '{req.Role}' — expected one of: {Team.Roles.Wire(Team.Roles.Owner)}, " +
                $"{Team.Roles.Wire(Team.Roles.Admin)}, {Team.Roles.Wire(Team.Roles.Member)}, " +
                $"{Team.Roles.Wire(Team.Roles.Viewer)}, {Team.Roles.Wire(Team.Roles.ReadOnly)}" });
    try
    {
        // Receives the role exactly as sent, not the normalized form. Rule violations inside
        // SetRoleAsync come back as TokenException and map to 400 below.
        var member = await team.SetRoleAsync(who!.TenantId, req.Email, req.Role,
            who.Sub, who.Member.Email);
        await audit.RecordAsync(who.ToPrincipal(), "member.role.change", member.Email,
            $"role -> {member.Role} (by {who.Member.Email})", true);
        // The role change and its audit entry are persisted by this one save.
        db.SaveChanges();
        return Results.Ok(new { status = "ok", member = TeamService.MemberView(member) });
    }
    catch (TokenException e)
    {
        return Results.BadRequest(new { status = "denied", reason = e.Reason });
    }
});

app.MapPost("/admin/directory", async (HttpContext ctx, Configuration c, TeamService team,
    ValvoriaDbContext db, AuditService audit, DirectoryRequest? req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    // A key in the request body wins over the configured WORKOS_KEY. A key that is empty after
    // trimming is refused.
    string key = (req?.Key ?? c.WorkOsKey)!.Trim();
    if (key == "") return Results.BadRequest(new { status = "denied", reason =
        "no directory API key — pass {key} or set WORKOS_KEY" });
    // An organization in the body wins over the tenant's stored directory.
    string org = (req?.Organizations ?? await c.DirectoryForAsync(who!.TenantId))!.Trim();
    if (org == "") return Results.BadRequest(new { status = "denied", reason =
        "no WorkOS organization — pass {organizations}" });
    try
    {
        var rep = await team.ReconcileDirectoryAsync(who!.TenantId, key, org);
        await audit.RecordAsync(who.ToPrincipal(), "directory.reconcile", org,
            $"reconcile: {rep.Updated} updated, {rep.Unchanged} unchanged, {rep.Missing.Count} missing", true);
        db.SaveChanges();
        return Results.Ok(new
        {
            status = "ok",
            updated = rep.Updated,
            unchanged = rep.Unchanged,
            missing = rep.Missing,
            users = rep.Users.Select(s => TeamService.MemberView(s.Member) with
            {
                upstreamRole = s.UpstreamRole,
                changed = s.Changed,
            }),
        });
    }
    catch (TokenException e) when (e.Reason == "directory_unreachable")
    {
        return Results.Json(new { status = "denied", reason = e.Reason }, statusCode: 502);
    }
    catch (TokenException e)
    {
        return Results.BadRequest(new { status = "denied", reason = e.Reason });
    }
});

// ── Tenant-level WorkOS configuration ──────────────────────────────────
app.MapGet("/admin/team-config", async (HttpContext ctx, TeamService team, ValvoriaDbContext db) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    return Results.Ok(new
    {
        status = "ok",
        teamConfig = TeamService.TeamConfigView(await db.Tenants.FirstAsync(t => t.Id == who!.TenantId)),
    });
});

app.MapPost("/admin/team-config", async (HttpContext ctx, TeamService team, ValvoriaDbContext db,
    AuditService audit, TeamConfigRequest req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    var t = await db.Tenants.FirstAsync(t => t.Id == who!.TenantId);
    // An empty string leaves the stored value unchanged.
    if (req.WorkosApiKey != "") t.WorkosApiKey = req.WorkosApiKey!;
    if (req.WorkosOrganizationId != "") t.WorkosOrganizationId = req.WorkosOrganizationId!;
    // The configuration is committed before the audit call, so it stays saved even if auditing
    // fails. The second save then persists the audit entry.
    db.SaveChanges();
    await audit.RecordAsync(who!.ToPrincipal(), "team.config.set", t.WorkosOrganizationId ?? "",
        "tenant WorkOS organization configuration updated");
    db.SaveChanges();
    return Results.Ok(new { status = "ok", teamConfig = TeamService.TeamConfigView(t) });
});

// ── 2. Generate a license bound to a tenant ────────────────────────────
app.MapPost("/admin/licenses", async (HttpContext ctx, IIdGenerator ids,
    ValvoriaDbContext db, CreateLicenseRequest req) =>
{
    if (!devDb) return Results.NotFound(new { status = "error", error = "not found" });
    var tok = AuthorizedTenant(ctx, db);
    if (tok is null) return Results.Unauthorized();
    // `is not > 0` rejects null, zero and negative values in one test.
    if (req.ExpiresDays is not > 0)
        return Results.BadRequest(new { error = "expiresDays must be a positive number" });

    // Defaults: product "valvoria", 5 seats, no features. ExpiresAt is an ISO 8601 round-trip
    // string. For example, ExpiresDays 30 gives the current UTC time plus 30 days.
    var license = new License
    {
        Id = $"lic_{ids.Next()}",
        TenantId = tok.TenantId,
        Product = req.Product ?? "valvoria",
        SeatLimit = req.SeatLimit ?? 5,
        Features = req.Features ?? [],
        ExpiresAt = DateTime.UtcNow.AddDays(req.ExpiresDays.Value).ToString("O"),
        Status = "issued",
    };
    db.Licenses.Add(license);
    db.SaveChanges();
    return Results.Ok(new { status = "ok", license });
});

// ── 3. PUBLIC: claim & activate against the live set ───────────────────
app.MapPost("/licenses/activate", async (ILicenseStore store, LicenseLogic logic,
    WebhookDispatcher Hook, HttpContext _stack, ActivateRequest req) =>
{
    // Only a null payload is rejected here. All other validation happens in ActivateAsync.
    if (req.Payload is null) return Results.BadRequest(new { error = "payload is required" });
    return ActivateResult.To(Results.Json(await logic.ActivateAsync(store, req)));
}).RequireRateLimiting("activate");

// Single source for the candidate unrevoked seat set (ikey order: oldest
// first). AcquireAsync and RefreshAsync both go through this so the
// position-5 waiter and the reclaimed seat are derived exactly one way.
// `claimed` is the unrevoked set; `entitled` adds the never-claimed tail,
// which is what decides whether a non-member would wait for a seat.
async Task<(List<string> claimed, List<string> entitled)> SeatRingAsync(
    ILicenseStore store, string licenseId)
{
    // Builds the seat ring from two reads: `slots` maps an invocation to its slot value, and
    // `entries` lists every assignment in ikey order, oldest first.
    var slots = await store.SlotsAsync(licenseId);
    var entries = await store.AllAssignmentsAsync(licenseId);
    var live = new List<string>();
    var liveSet = new HashSet<string>();
    var orphans = new List<string>();
    var seen = new HashSet<string>();
    // Orphans first, in recency order, so they queue ahead of live holders.
    for (int i = entries.Count - 1; i >= 0; i--)
    {
        var inv = entries[i].Invocation;
        if (!seen.Add(inv)) continue;
        if (slots.TryGetValue(inv, out var already)) { if (!string.IsNullOrEmpty(already)) { liveSet.Add(already); live.Add(already); } continue; }
        orphans.Add(inv);
    }
    // The orphan pass discovered bare reservations before their holder's
    // keypair existed; now that every holder is claimed, a bare reservation
    // whose holder resolved in that pass is superseded (it was live here).
    for (int i = 0; i < orphans.Count; i++)
    {
        if (entries[orphans.Count - 1 - i].PublicKeyPem != null) continue;
        var cand = orphans[i];
        if (slots.TryGetValue(cand, out var resolved) && !string.IsNullOrEmpty(resolved) && liveSet.Contains(resolved))
            orphans[i] = null!;
    }
    // Slot holders from the first pass come first in `live`, and surviving orphans are appended
    // after them in newest-first order.
    foreach (var o in orphans) if (o != null) { liveSet.Add(o); live.Add(o); }
    var entitled = new List<string>(live);
    // Tops `entitled` up from the oldest entries not already listed, stopping once it has as many
    // names as there are slots. With 3 slots and 1 live name, at most 2 more are added. If `live`
    // already has 3 or more, nothing is added.
    for (int i = 0; i < entries.Count && entitled.Count < slots.Count; i++)
    {
        var inv = entries[i].Invocation;
        if (liveSet.Contains(inv)) continue;
        entitled.Add(inv);
        liveSet.Add(inv);
    }
    // `claimed` is a prefix of `entitled`, so an index into `entitled` below `claimed.Count`
    // points at a live name.
    return (live, entitled);
}

// ── 3b. PUBLIC: atomic seat acquisition — the honor-system fix ───────────────
app.MapPost("/licenses/acquire", async (ILicenseStore store, ValvoriaDbContext db, LicenseLogic logic,
    WebhookDispatcher Hook, HttpContext _stack, AcquireRequest req) =>
{
    // Transport validation only — an unknown/forged license yields the
    // generic denial, same as activate.
    var reject = await logic.CheckPayloadAsync(store, req.Payload, ProbeInvocation.Value);
    if (reject is not null) return ActivateResult.To(Results.Json(reject));

    // The `!` relies on CheckPayloadAsync having already rejected unknown license ids. A null here
    // would throw on `license.Id`.
    var license = db.Licenses.FirstOrDefault(l => l.Id == req.Payload!.LicenseId)!;
    var invocation = req.Invocation;
    var team = await store.LicenseTeamAsync(license.Id);
    // A missing or non-string public key is sent as "". Metadata that is not a dictionary becomes
    // an empty one.
    var result = await store.TryAcquireAsync(license.Id, invocation!,
        req.PublicKeyPem as string ?? "",
        (req.Metadata as Dictionary<string, object?>) ?? [],
        logic.HolderScope(team, license.SeatLimit));

    // Acquired and Holds answer 200. SeatsHeld answers 409 with the queue view. Any other outcome
    // answers 400 with the store's reason.
    switch (result.Outcome)
    {
        case SeatAcquireOutcome.Acquired:
            return ActivateResult.To(Results.Json(new
            {
                status = "ok", grant = result.Grant, payload = logic.VerifiedPayload(license),
                entitlement = License.Entitlement(license), acquired = true, buyerVisible = license.SeatFull,
            }));
        case SeatAcquireOutcome.Holds:
            // Idempotent re-acquire: fresh grant + the original position.
            var refreshed = logic.GrantToken(license.Id, invocation!, license.ExpiresAt!,
                req.PublicKeyPem as string);
            return ActivateResult.To(Results.Json(new
            {
                status = "ok", grant = refreshed, payload = logic.VerifiedPayload(license),
                entitlement = License.Entitlement(license), acquired = true,
                buyerVisible = license.SeatFull, alreadyHeld = true, position = result.Position,
            }));
        case SeatAcquireOutcome.SeatsHeld:
            var (claimed, entitled) = await SeatRingAsync(store, license.Id);
            // -1 when the caller is not in the entitled set. Every field below branches on that.
            var idx = entitled.IndexOf(invocation!);
            return ActivateResult.To(Results.Json(new
            {
                status = "denied", reason = "seats_held", acquired = false,
                buyerVisible = license.SeatFull,
                entitlement = License.Entitlement(license),
                seatsUsed = claimed.Count,
                // A full ring holder is already in `claimed`; the waiter's
                // view must still show that seat as held, and show the true
                // count of people a seat is being held for.
                seatLimit = (claimed.Contains(invocation!) ? Math.Max(license.SeatLimit, claimed.Count) : license.SeatLimit) + (idx < 0 ? entitled.Count : entitled.Count - 1),
                waiting = idx >= 0 && idx < license.SeatLimit ? null : entitled.Count,
                position = idx >= 0 ? (int?)idx : null,
                // Floored so a same-day renewal still reads "14".
                availableInDays = result.HeldUntil is null ? (int?)null
                    : (int)Math.Max(0, Math.Floor((result.HeldUntil.Value - DateTimeOffset.UtcNow).TotalDays)),
                heldUntil = result.HeldUntil == null ? (string?)null
                    : result.HeldUntil.Value.ToString("yyyy-MM-dd"),
            }, statusCode: 409));
        default:
            return ActivateResult.To(Results.Json(new { status = "denied", reason = result.Reason }, statusCode: 400));
    }
});

// ── 3c. PUBLIC: refresh + lease keep-alive (revocation checkpoint) ───────────
app.MapPost("/licenses/refresh", async (ILicenseStore store, LicenseLogic logic,
    WebhookDispatcher Hook, HttpContext _stack, RefreshRequest req) =>
{
    if (req.Payload is null) return Results.BadRequest(new { error = "payload is required" });
    return ActivateResult.To(Results.Json(await logic.RefreshAsync(store, req)));
}).RequireRateLimiting("refresh");

// Mirrors the TS ActivateStatus? return convention: a non-null status is the
// HTTP status produced by a helper (e.g. BackfillFirstOwnerAsync). Every such
// call site propagates it with `if (denied is { } s) return Results.Json(...)`
// or `if (status != 200) return Results.Json(...)` — before the IS-639
// nullable conversion, `string?` only ever denoted failure since the
// "acquired"/"ok"/"status" union wasn't a string (it was constant here).
app.MapPost("/admin/licenses/revoke", async (HttpContext ctx, Configuration c, ILicenseStore store,
    ValvoriaDbContext db, TeamService team) =>
{
    var tok = AuthorizedTenant(ctx, db);
    if (tok is null) return Results.Unauthorized();
    // A missing query value reads as "" rather than null.
    var licenseId = ctx.Request.Query["licenseId"].ToString();
    string invocation;
    // ExtractToken signals a missing invocation with an ArgumentException whose ParamName is
    // "invocation". Other ArgumentExceptions are not caught here.
    try { invocation = c.ExtractToken(ctx.Request, "invocation"); }
    catch (ArgumentException e) when (e.ParamName == "invocation")
    {
        return Results.BadRequest(new { error = "invocation is required (query, body, or Authorization header)" });
    }
    if (string.IsNullOrEmpty(licenseId))
        return Results.BadRequest(new { error = "licenseId query param required" });

    // Scoped to the caller's tenant, so another tenant's license id answers 404, the same as an
    // unknown id.
    var license = db.Licenses.FirstOrDefault(l => l.Id == licenseId && l.TenantId == tok.TenantId);
    if (license is null) return Results.NotFound(new { error = "license not found" });

    var slots = await store.SlotsAsync(license.Id);
    // The invocation must be a slot key. Its slot value is what gets passed to RevokeAtAsync as
    // the holder.
    if (!slots.TryGetValue(invocation, out var holder))
        return Results.Json(new { status = "denied", reason = "invocation does not hold this license" }, statusCode: 400);
    await store.RevokeAtAsync(license.Id, invocation, holder, DateTime.UtcNow.ToString("O"));

    // Only team licenses re-run the owner backfill after a revocation.
    if (license.Team) await team.BackfillFirstOwnerAsync(tok, await store.LicenseMemberAsync(license.Id));
    return Results.Ok(new
    {
        status = "ok",
        revoked = invocation,
        seatsUsed = await store.SeatsUsedAsync(license.Id),
        seatLimit = LicenseLogic.SeatLimitFor(license),
    });
});

// ── 4. Lease — "who owns this license right now?" ──────────────────────
app.MapGet("/admin/licenses", async (HttpContext ctx, Configuration c, ILicenseStore store,
    ValvoriaDbContext db, TeamService team, LicenseLogic logic) =>
{
    var tok = AuthorizedTenant(ctx, db);
    if (tok is null) return Results.Unauthorized();
    var licenseId = ctx.Request.Query["licenseId"].ToString();
    string invocation;
    try { invocation = c.ExtractToken(ctx.Request, "invocation"); }
    catch (ArgumentException e) when (e.ParamName == "invocation")
    {
        return Results.BadRequest(new { error = "invocation is required (query, body, or Authorization header)" });
    }
    if (licenseId == "")
        return Results.BadRequest(new { error = "licenseId query param required" });

    var license = db.Licenses.FirstOrDefault(l => l.Id == licenseId && l.TenantId == tok.TenantId);
    if (license is null) return Results.NotFound(new { error = "license not found" });
    bool team2 = license.Team;
    if (team2)
        await team.BackfillFirstOwnerAsync(tok, await store.LicenseMemberAsync(license.Id));

    // No override is passed, so the license and tenant settings decide the TTL.
    int ttl = await logic.EffectiveTtlAsync(license, override_: null);
    var slots = await store.SlotsAsync(license.Id);

    // A non-team license has a single "default" slot. The caller holds it only when that slot's
    // value equals the invocation.
    if (!team2)
    {
        bool held = slots.TryGetValue("default", out var u) && u == invocation;
        // Touched whether or not the caller holds the default slot.
        await store.LeaseTouchAsync(license.Id, "default", invocation, "", ttl);
        return Results.Ok(new { held, used = held ? 1 : 0, seatLimit = 1,
            expiresAt = license.ExpiresAt });
    }

    var (claimed, entitled) = await SeatRingAsync(store, license.Id);
    var seatLimit = LicenseLogic.SeatLimitFor(license);
    var mySlot = slots.TryGetValue(invocation, out var s) ? s : null;
    var pos = entitled.IndexOf(invocation);
    bool heldNow = mySlot != null;
    // On team licenses, only an existing holder's lease is extended. A caller without a slot
    // touches nothing.
    if (heldNow) await store.LeaseTouchAsync(license.Id, mySlot!, invocation, "", ttl);

    // position null ⇒ never claimed.
    // position < seatLimit ⇒ holds a seat right now.
    // position >= seatLimit ⇒ recoverable: queued behind live sub-keys.
    return Results.Ok(new
    {
        held = heldNow,
        slot = mySlot,
        position = pos < 0 ? (int?)null : pos,
        used = claimed.Count,
        seatLimit,
        expiresAt = license.ExpiresAt,
    });
});

// ── 6. Export the tenant's signed set ──────────────────────────────────
app.MapGet("/admin/export", async (HttpContext ctx, ILicenseStore store, ValvoriaDbContext db) =>
{
    // Export is dev-only, like the other tenant-bearer routes that check `devDb`.
    if (!devDb)
        return Results.NotFound(new { status = "error", error = "not found" });
    var tok = AuthorizedTenant(ctx, db);
    if (tok is null) return Results.Unauthorized();
    return Results.Ok(new { status = "ok", set = await store.ExportAsync(tok) });
});

// ── 8. Internal monitoring ─────────────────────────────────────────────
app.MapGet("/admin/audit", async (HttpContext ctx, TeamService team, AuditService audit,
    ValvoriaDbContext db) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    var events = await audit.ListEventsAsync(who!.TenantId);
    return Results.Ok(new { events = events.Select(AuditService.EventView) });
});

app.MapGet("/admin/audit/checkpoints", async (HttpContext ctx, TeamService team,
    AuditService audit, ValvoriaDbContext db) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    var checkpoints = await audit.ListCheckpointsAsync(who!.TenantId);
    // Returns the checkpoint verification key alongside the checkpoints, so their JWS signatures
    // can be checked without another call.
    return Results.Ok(new { jwk = audit.CheckpointJwk(), checkpoints });
});

app.MapGet("/admin/audit/export", async (HttpContext ctx, TeamService team,
    AuditService audit, ValvoriaDbContext db) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    var events = await audit.ListEventsAsync(who!.TenantId);
    var checkpoints = await audit.ListCheckpointsAsync(who.TenantId);
    // One JSON object per line, with every line ending in "\n". All events come first, followed by
    // all checkpoints.
    var lines = events.Select(e => JSON.Stringify(new Dictionary<string, object?>
    {
        ["id"] = e.Id, ["at"] = e.At, ["actor"] = e.Actor,
        ["action"] = e.Action, ["target"] = e.Target,
        ["detail"] = e.Detail, ["outcome"] = e.Outcome,
    })).Select(line => line + "\n")
      .Concat(checkpoints.Select(c => JSON.Stringify(new Dictionary<string, object?>
      {
        ["type"] = "checkpoint", ["at"] = c.At,
        ["eventCount"] = c.EventCount, ["merkleRoot"] = c.Root,
        ["prevRoot"] = c.PrevRoot, ["jws"] = c.Jws,
            }) + "\n"));
    return Results.Content(string.Concat(lines), "application/x-ndjson",
        System.Text.Encoding.UTF8);
});

// ── 9. Credit pools — health, creation, grants, balances ──────────────
// A pool is a balance scoped to one license + product. The product's
// /credits/* endpoints draw it down with tenant API keys; your admin
// backend grants against this management API. Pools are created once
// per (license, product) and persist across renewals.
app.MapPost("/admin/credit-pools", async (HttpContext ctx, TeamService team,
    AuditService audit, CreditService credits, ValvoriaDbContext db, CreatePoolRequest req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    if (string.IsNullOrWhiteSpace(req.LicenseId) || string.IsNullOrWhiteSpace(req.Name))
        return Results.BadRequest(new { error = "licenseId and name are required." });
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.LicenseId && l.TenantId == who!.TenantId);
    if (license is null)
        return Results.BadRequest(new { error = $"License '{req.LicenseId}' not found." });
    DateTime? expiry = null;
    if (!string.IsNullOrEmpty(req.ExpiryUtc))
    {
        // A timestamp without an offset is read as UTC. One with an offset is converted to UTC.
        if (!DateTime.TryParse(req.ExpiryUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var e))
            return Results.BadRequest(new { error = "expiryUtc is not a valid timestamp." });
        expiry = e;
    }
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
    // Validated after defaults are applied and before CreatePoolAsync, so a bad policy persists
    // nothing.
    if (pool.OveragePolicy is not ("hard_stop" or "soft" or "auto_topup"))
        return Results.BadRequest(new { error = "overagePolicy must be hard_stop, soft, or auto_topup." });
    await credits.CreatePoolAsync(pool);
    await audit.RecordAsync(who, "credits.pool.create", pool.Id.ToString(),
        $"{pool.Product} · {pool.Name}");
    // Reads pool.Id after CreatePoolAsync. A new pool is reported with a balance of 0.
    return Results.Created($"/admin/credit-pools/{pool.Id}", CreditPoolView(pool, 0));
});

app.MapGet("/admin/credit-pools", async (HttpContext ctx, TeamService team,
    CreditService credits, ValvoriaDbContext db, string? license) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    var query = db.CreditPools.Where(p => p.TenantId == who!.TenantId);
    if (!string.IsNullOrEmpty(license)) query = query.Where(p => p.LicenseId == license);
    // Newest pools first. Each pool's balance is then computed by its own call, one after another.
    var pools = await query.OrderByDescending(p => p.CreatedAt).ToListAsync();
    var now = DateTime.UtcNow;
    var views = new List<CreditPoolView>(pools.Count);
    foreach (var p in pools)
        views.Add(CreditPoolView(p, await credits.EffectiveBalanceAsync(p, now)));
    return Results.Ok(new { asOf = now.ToString("O"), pools = views });
});

app.MapGet("/admin/credit-pools/{id}", async (HttpContext ctx, TeamService team,
    CreditService credits, ValvoriaDbContext db, string id) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    // A malformed id answers 404, the same as an id that does not exist.
    if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
    var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
    if (pool is null) return Results.NotFound();
    return Results.Ok(CreditPoolView(pool, await credits.EffectiveBalanceAsync(pool, DateTime.UtcNow)));
});

// Derived balance. Customer dashboards show this for "out of credits"
// prediction so reads stay independent of per-product API availability.
app.MapGet("/admin/credit-pools/{id}/balance", async (HttpContext ctx, TeamService team,
    CreditService credits, ValvoriaDbContext db, string id, string? asOf) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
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
    // Without asOf, the effective balance is computed at the current time. With asOf, the ledger
    // balance at that instant is used. In the response, asOf stays null when it was omitted.
    var balance = at is null
        ? await credits.EffectiveBalanceAsync(pool, DateTime.UtcNow)
        : await credits.BalanceAsync(poolId, at);
    return Results.Ok(new { poolId = pool.Id.ToString(), unit = pool.Unit, balance, asOf = at?.ToString("O") });
});

app.MapPost("/admin/credit-pools/{id}/grants", async (HttpContext ctx, TeamService team,
    AuditService audit, CreditService credits, ValvoriaDbContext db, string id,
    GrantCreditsRequest req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
    var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
    if (pool is null) return Results.NotFound();
    // Zero and negative grants are refused. Debits go through the deductions endpoint instead.
    if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
    if (!ParseExpiry(req.ExpiresUtc, out var grantExpiry))
        return Results.BadRequest(new { error = "expiresUtc is not a valid timestamp." });
    var (entry, created) = await credits.AppendAsync(poolId, who!.TenantId, req.Amount,
        string.IsNullOrWhiteSpace(req.Reason) ? "grant" : req.Reason,
        req.Source, req.IdempotencyKey, DateTime.UtcNow, grantExpiry);
    // Audited only when a new entry was written, so replaying the same idempotency key adds no
    // second audit entry.
    if (created) await audit.RecordAsync(who, "credits.grant", pool.Id.ToString(), $"+{req.Amount} {pool.Unit}");
    // Read after the append, so the reported balance includes this grant.
    var balance = await credits.BalanceAsync(poolId);
    return Results.Ok(new { poolId = pool.Id.ToString(), created, entryId = entry.Id.ToString(), balance, unit = pool.Unit });
});

// Mid-term top-up: adds credits under the pool's capacity model and
// reports what was actually added (the rest is capped).
app.MapPost("/admin/credit-pools/{id}/top-up", async (HttpContext ctx, TeamService team,
    AuditService audit, CreditService credits, ValvoriaDbContext db, string id,
    TopUpRequest req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
    var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
    if (pool is null) return Results.NotFound();
    if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
    // The source defaults to "purchased" and is lowercased before validation.
    var source = string.IsNullOrWhiteSpace(req.Source) ? "purchased" : req.Source.Trim().ToLowerInvariant();
    if (source is not ("purchased" or "promotional" or "rollover"))
        return Results.BadRequest(new { error = "source must be purchased, promotional, or rollover." });
    if (!ParseExpiry(req.ExpiresUtc, out var topExpiry))
        return Results.BadRequest(new { error = "expiresUtc is not a valid timestamp." });
    var outcome = await credits.TopUpAsync(pool, req.Amount, source, req.IdempotencyKey, DateTime.UtcNow, topExpiry);
    // Nothing is audited when the capacity cap let nothing through (Added is 0).
    if (outcome.Added > 0) await audit.RecordAsync(who, "credits.topup", pool.Id.ToString(), $"+{outcome.Added} {pool.Unit} ({source})");
    return Results.Ok(new { poolId = pool.Id.ToString(), status = outcome.Status, added = outcome.Added,
        balance = outcome.Balance, idempotent = outcome.Idempotent, source, unit = pool.Unit });
});

// Human-facing deduct: debits a pool server-side (dev/test and the
// console's manual controls). Products draw credits with their own
// tenant API keys via the product service's /credits/* API.
app.MapPost("/admin/credit-pools/{id}/deductions", async (HttpContext ctx, TeamService team,
    CreditService credits, ValvoriaDbContext db, string id, DeductCreditsRequest req) =>
{
    // Requires only Write, a separate capability from the Manage gate that grants, top-ups and
    // transfers use. Deductions record no audit entry here.
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Write, team, db);
    if (denied is not null) return denied;
    if (!Guid.TryParse(id, out var poolId)) return Results.NotFound();
    var pool = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == poolId && p.TenantId == who!.TenantId);
    if (pool is null) return Results.NotFound();
    if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
    var outcome = await credits.DeductAsync(poolId, who!.TenantId, req.Amount, req.Source,
        req.IdempotencyKey, DateTime.UtcNow, req.DryRun);
    return Results.Ok(new { poolId = pool.Id.ToString(), status = outcome.Status,
        deducted = outcome.Deducted, balance = outcome.Balance, idempotent = outcome.Idempotent,
        dryRun = req.DryRun, unit = pool.Unit });
});

// Transfer between two pools: both entries commit or neither does, so
// the ledger always sums across a full transfer (no torn state).
app.MapPost("/admin/credit-pools/{id}/transfers", async (HttpContext ctx, TeamService team,
    AuditService audit, CreditService credits, ValvoriaDbContext db, string id,
    TransferCreditsRequest req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    if (!Guid.TryParse(id, out var srcId)) return Results.NotFound();
    if (req.Amount <= 0) return Results.BadRequest(new { error = "amount must be greater than zero." });
    if (!Guid.TryParse(req.ToPoolId, out var dstId))
        return Results.BadRequest(new { error = "toPoolId is not a valid pool id." });
    // Moving credits within a single pool is refused.
    if (srcId == dstId) return Results.BadRequest(new { error = "source and destination pools must differ." });
    if (!ParseExpiry(req.DestExpiresUtc, out var destExpires))
        return Results.BadRequest(new { error = "destExpiresUtc is not a valid timestamp." });
    // Both pools are looked up within the caller's tenant. If either is missing, the answer is 404
    // without saying which one.
    var source = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == srcId && p.TenantId == who!.TenantId);
    var dest = await db.CreditPools.FirstOrDefaultAsync(p => p.Id == dstId && p.TenantId == who!.TenantId);
    if (source is null || dest is null) return Results.NotFound();
    var outcome = await credits.TransferAsync(source, dest, req.Amount, req.IdempotencyKey, DateTime.UtcNow, destExpires);
    // Only a successful, first-time transfer is audited. Replays under the same idempotency key
    // are not.
    if (outcome.Status == "ok" && !outcome.Idempotent)
        await audit.RecordAsync(who, "credits.transfer", source.Id.ToString(),
            $"{outcome.Amount} {source.Unit} -> {dest.Id}");
    return Results.Ok(new { fromPoolId = source.Id.ToString(), toPoolId = dest.Id.ToString(),
        status = outcome.Status, amount = outcome.Amount, sourceBalance = outcome.SourceBalance,
        destBalance = outcome.DestBalance, idempotent = outcome.Idempotent, unit = source.Unit });
});

// ── Per-product action costs ───────────────────────────────────────────
// Maps each product action to a credit cost so products stop hardcoding
// amounts. is-193 resolves cost via GET /v1/credits/cost; the product's
// debit then uses the current ledger when offline (is-194).
app.MapPost("/admin/products/{slug}/action-costs", async (HttpContext ctx, TeamService team,
    AuditService audit, CreditService credits, ValvoriaDbContext db, string slug,
    SetActionCostRequest req) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    if (string.IsNullOrWhiteSpace(req.Action))
        return Results.BadRequest(new { error = "action is required." });
    // Zero is allowed, so an action can be made free without removing its cost entry.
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
    return Results.Ok(new ActionCostView(cost.Product, cost.Action, cost.Credits,
        cost.PoolName, cost.UpdatedAt.ToString("O")));
});

app.MapGet("/admin/products/{slug}/action-costs", async (HttpContext ctx, TeamService team,
    CreditService credits, ValvoriaDbContext db, string slug) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    var costs = await credits.ListActionCostsAsync(who!.TenantId, slug);
    return Results.Ok(new { product = slug, actionCosts = costs.Select(c =>
        new ActionCostView(c.Product, c.Action, c.Credits, c.PoolName, c.UpdatedAt.ToString("O"))) });
});

app.MapDelete("/admin/products/{slug}/action-costs/{action}", async (HttpContext ctx, TeamService team,
    AuditService audit, ValvoriaDbContext db, string slug, string action) =>
{
    var (denied, who) = await RequireTeamAuth(ctx, Capability.Manage, team, db);
    if (denied is not null) return denied;
    action = action.Trim();
    // Bypasses any global query filters on the context, so the tenant, product and action
    // conditions written here are the only scoping.
    var existing = await db.ActionCosts.IgnoreQueryFilters()
        .FirstOrDefaultAsync(c => c.TenantId == who!.TenantId && c.Product == slug && c.Action == action);
    if (existing is null)
        return Results.NotFound(new { error = $"No cost is set for action '{action}' on product '{slug}'." });
    db.ActionCosts.Remove(existing);
    // The deletion is committed before the audit call.
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "credits.cost.delete", $"{slug}/{action}");
    return Results.Ok(new { removed = true, product = slug, action });
});

// ── PUBLIC: team logins ────────────────────────────────────────────
// WorkOS stays at the Node tier (OAuth2); this host is pure JWT sign/verify,
// so the console session must be minted here. The endpoints present the same
// shape as the Node ones, so a console built against either deployment works
// unchanged:
//   GET  /auth/team/config  → {enabled, ssoCapable, authorizationUrl, clientId}
//   POST /auth/team/session {token, workosKey?} → {session, member, retainedByName}
// Capability/verification failures (cannot_introspect, denied, …) answer
// HTTP 401 with the structured body unchanged — they are not success:false
// transport errors.
//
// Accepted inputs differ deliberately: the WorkOS authorization CODE
// (TS accepts {code}) is exchanged only at the Node tier; here we accept
// the TS-equivalent alternatives — a WorkOS ACCESS TOKEN or the raw
// profile — and say so plainly in the 400 when handed a code.
app.MapGet("/auth/team/config", (Configuration c) =>
    Results.Ok(TeamService.AuthConfig(
        authorizationUrl: UpstreamUrl(c, "authorization_url", "WORKOS_AUTHORIZATION_URL",
            TeamService.DefaultAuthorizeEndpoint),
        tokenUrl: UpstreamUrl(c, "token_url", "WORKOS_TOKEN_URL",
            TeamService.DefaultTokenEndpoint),
        userinfoUrl: UpstreamUrl(c, "userinfo_url", "WORKOS_USERINFO_URL",
            TeamService.DefaultUserinfoEndpoint),
        clientId: c.WorkOsClientId is not { } cid ? null : cid,
        organizationId: c.WorkOsOrganizationId is not { } org ? null : org,
        redirectUri: c.WorkOsRedirectUri,
        scopes: c.WorkOsScopes ?? TeamService.DefaultCsvScopes)));

app.MapPost("/auth/team/session", async (TeamService team, LicenseLogic logic,
    ValvoriaDbContext db, SessionRequest req) =>
{
    // Resolves the WorkOS key from the request when one is given, otherwise from the service
    // configuration.
    var wosKey = await logic.WorkosKeyAsync(req.WorkosKey);
    try
    {
        var (jwt, member, retained) = await team.MintSessionAsync(req.Token, req.Code, wosKey);
        return Results.Ok(new
        {
            session = jwt,
            member = member is null ? null : TeamService.MemberView(member),
            retainedByName = retained
                ? new AmbiguousOrg().Retained().Select(TeamService.MemberView)
                : null,
        });
    }
    catch (TokenException e)
    {
        // Every TokenException is mapped by AmbiguousOrg.Refusal to its own status and body.
        // Nothing here is turned into a 200.
        var (status, body) = AmbiguousOrg.Refusal(e);
        return Results.Json(body, statusCode: status);
    }
});

app.MapPost("/auth/team/invite", async (TeamService team, LicenseLogic logic,
    TeamInviteRequest req) =>
{
    // A null or empty key means WorkOS is not configured, which answers 503 before the session is
    // even checked.
    if (await logic.WorkosKeyAsync() is not { Length: > 0 } wosKey)
        return Results.Json(new { status = "error", reason =
            "WorkOS not configured (set WORKOS_KEY in the service environment)" },
            statusCode: 503);
    try
    {
        var inviter = await team.OwnerForInviteAsync(req.Session!);
        // Org from the inviting member's member-JWT first, env only as a
        // fallback; the console no longer mints or transports it.
        var effectiveOrg = TeamService.DecodeClaims(req.Session!).GetValueOrDefault("org")
            ?? req.OrganizationId ?? await team.WorkosOrganizationIdAsync();
        var result = await team.IssueInviteAsync(((Session)inviter!.Context!).TenantId,
            req.Email!.Trim(), effectiveOrg, req.RegisterOnly == true, req.Role, wosKey);
        return Results.Ok(new
        {
            invited = result.Record is not null,
            email = req.Email.Trim(),
            existingUser = result.ExistingUser,
            record = result.Record is null ? null : TeamService.PendingRecordView(result.Record),
        });
    }
    catch (TokenException e) when (e.Reason == "cannot_introspect")
    {
        return Results.Json(new { status = "denied", reason =
            "invite planning needs WORKOS_KEY (or a BYO SSO directory key) to " +
            "look up the invitee — retry here after handing the email to " +
            "the Node tier, or retry when this service's directory key works" },
            statusCode: 401);
    }
    catch (TokenException e)
    {
        var (status, body) = AmbiguousOrg.Refusal(e);
        return Results.Json(body, statusCode: status);
    }
});

// Blocks until shutdown. Nothing after this line runs while the host is serving.
app.Run();

public partial class Program { }
