/*
 * Sets up and runs the issuing service's HTTP API, which covers health probes, sign-in, licence
 * issuing and search, revocation lists, team and API-key administration, and audit and insight
 * queries. Shared services are resolved once from the root provider and captured by the endpoint
 * lambdas, while other handlers resolve per-request services from RequestServices. Most admin
 * handlers first call a capability gate and return its result unchanged when it denies. A
 * successful write is recorded in the audit log and appended to the event log before the response,
 * while webhooks, the transparency log, deployment and revocation publishing are started in the
 * background and not awaited.
 */
using System.Net;
using System.Globalization;
using System.Threading.RateLimiting;
using Valvoria;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// Registers the problem-details service so that framework-produced errors use a standard error
// body.
builder.Services.AddProblemDetails();
// Hands the serializer options used by minimal-API JSON reading and writing to KeyJson.Configure,
// so request bodies and Results.Ok payloads share that configuration.
builder.Services.ConfigureHttpJsonOptions(o => KeyJson.Configure(o.SerializerOptions));
// Partitions are keyed by the caller's remote address, so each IP gets its own fixed one-minute
// window of 10 permits, and callers with no remote address share the single "unknown" bucket.
// QueueLimit 0 means an over-limit request is rejected at once instead of waiting for the next
// window.
builder.Services.AddRateLimiter(o =>
{
    o.OnRejected = async (ctx, ct) =>
    {
        // The Retry-After value of 60 seconds matches the one-minute window of the only policy
        // defined here.
        ctx.HttpContext.Response.Headers["Retry-After"] = "60";
        await ctx.HttpContext.Response.WriteAsJsonAsync(
            new { error = "Too many failed sign-in attempts. Try again in a minute." }, ct);
    };
    // 10 failed sign-in attempts per 60s per source IP.
    o.AddPolicy("dashboardSignIn", ctx => RateLimitPartition.GetFixedWindowLimiter(
        partitionKey: ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
        factory: _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = 10,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
        }));
});

// Middleware order matters below: correlation wraps everything, and forwarded headers are applied
// before the rate limiter so its partition key sees the rewritten remote address.
var app = builder.Build();
app.UseMiddleware<CorrelationMiddleware>();
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto | ForwardedHeaders.XForwardedHost,
});
app.UseRateLimiter();

// Resolved once from the root provider at startup, so every request closure that uses these
// variables shares the same instances.
var store = app.Services.GetRequiredService<RedisLicenceStore>();
var auth = app.Services.GetRequiredService<ICurrentPrincipalAccessor>();
var team = app.Services.GetRequiredService<TeamService>();
var revocation = app.Services.GetRequiredService<RevocationService>();
var policies = app.Services.GetRequiredService<ProductPolicyService>();
var profile = app.Services.GetRequiredService<IIssuerProfile>();
var gateway = app.Services.GetRequiredService<IssuingGateway>();
var events = app.Services.GetRequiredService<EventLog>();
var webhooks = app.Services.GetRequiredService<WebhookPublisher>();
var transparency = app.Services.GetRequiredService<TransparencyLog>();
var deployments = app.Services.GetRequiredService<DeploymentService>();
var apiKeys = app.Services.GetRequiredService<ApiKeyService>();
var revocationPublisher = app.Services.GetRequiredService<RevocationPublisher>();
var logger = app.Logger;

// A missing issuer id only logs a warning, and startup continues.
if (string.IsNullOrEmpty(profile.Id))
{
    app.Logger.LogWarning(
        "ISSUER_ID is not set; envelopes carry an empty issuer id, so licences cannot be bound to "
        + "per-issuer signing keys. Set ISSUER_ID to the issuer id the holder resolves from the issuer registry.");
}

// Reports configuration only. It does not probe the signer or Redis, so it returns 200 even when
// they are down.
app.MapGet("/health", () => Results.Ok(new
{
    status = "healthy",
    signer = app.Configuration["SIGNER_URL"] ?? "(unset - real issuance calls return 503 ISSUER_SIGNER_UNAVAILABLE)",
    issuerId = string.IsNullOrEmpty(profile.Id) ? "(unset)" : profile.Id,
}));

// Alive: the process is responsive. Must not touch dependencies - so an orchestrator
// does not restart the pod just because Redis or the signer is briefly down.
app.MapGet("/health/live", () => Results.Ok(new { status = "alive" }));

// Ready: only when the dependencies the issuing path needs are reachable. A failing
// readiness probe takes the pod out of rotation rather than restarting it.
app.MapGet("/health/ready", async (IHttpClientFactory httpFactory, CancellationToken ct) =>
{
    // The signer is ready only on an exact 200 from its /health. Any other status, or any
    // exception such as a refused connection or a cancelled request, counts as unavailable.
    bool signerReady;
    try
    {
        // The relative path resolves against the base address of the named "signer" client.
        using var client = httpFactory.CreateClient("signer");
        using var resp = await client.GetAsync("/health", ct);
        signerReady = resp.StatusCode == System.Net.HttpStatusCode.OK;
    }
    catch
    {
        signerReady = false;
    }

    // The Redis ping runs after the signer check finishes, so the probe's latency is the sum of
    // the two.
    var redisReady = await store.PingAsync(ct);
    // Both dependencies must be up. For example, signer ok and Redis down gives 503 with redis
    // "unavailable".
    var ready = signerReady && redisReady;

    return Results.Json(new
    {
        status = ready ? "ready" : "not ready",
        signer = signerReady ? "ok" : "unavailable",
        redis = redisReady ? "ok" : "unavailable",
    }, statusCode: ready ? 200 : 503);
});

// Redis Cluster readiness: the node list, each node's role, slot ranges and
// health, from CLUSTER SHARDS. `standalone` when running single-node.
app.MapGet("/admin/cluster", async (CancellationToken ct) =>
{
    // A null shard list is reported as standalone mode, with an empty array in place of the
    // shards.
    var (ok, text, shards) = await store.ClusterShardsAsync(ct);
    return Results.Ok(new
    {
        redis = ok ? "ok" : "unavailable",
        mode = shards is null ? "standalone" : "cluster",
        shards = shards ?? [],
        detail = text,
    });
});

// ===== Authentication ====================================================

// Sign-in: trade an OIDC ID token for a Valvoria session token. The response
// carries the principal + the capabilities it holds on the tenant. Rate-limited
// per source IP to slow credential stuffing.
app.MapPost("/auth/session", AuthEndpoints.Login).RequireRateLimiting("dashboardSignIn");
// The portal route is not covered by the sign-in rate-limit policy.
app.MapGet("/auth/portal", AuthEndpoints.Portal);

// ===== Admin: issuing ====================================================

app.MapPost("/admin/licenses", async Task<IResult> (HttpContext ctx, IssueRequest body) =>
{
    // The gate returns a denial result or a principal. Once denied is null, the principal is
    // treated as present, which the null-forgiving uses below rely on.
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.IssueLicence, ctx.RequestServices.GetRequiredService<TeamService>(), ctx.RequestServices.GetRequiredService<ValvoriaDbContext>());
    if (denied is not null) return denied;
    // Exception types map to statuses: ArgumentException gives 400, SignerUnavailableException
    // gives 503 with the signer-unavailable code, and LicenceDataException gives 502 with the
    // licence-data code. Other exceptions are not caught here.
    try
    {
        var issued = await ctx.RequestServices.GetRequiredService<LicenceService>().IssueAsync(body);
        // The audit record and event append are awaited or run inline before the response, so they
        // follow a successful issue and precede the three background publishes.
        await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "licence.issued", "licence", issued.LicenceId, new() { ["licensee"] = issued.Licensee, ["product"] = issued.Product, ["tier"] = issued.Tier });
        events.Append(EventTypes.LicenceIssued, issued.LicenceId, new() { ["licensee"] = issued.Licensee, ["product"] = issued.Product, ["tier"] = issued.Tier });
        // Fire-and-forget: the response does not wait for these tasks, and their failures never
        // reach the caller or change the status code.
        _ = Task.Run(() => webhooks.PublishAsync(EventTypes.LicenceIssued, new { licenceId = issued.LicenceId, licensee = issued.Licensee, product = issued.Product, tier = issued.Tier, expiresAt = issued.ExpiresAt, type = issued.Type, issuerId = issued.IssuerId }));
        _ = Task.Run(() => transparency.AppendAsync(EventTypes.LicenceIssued, issued.LicenceId, new() { ["licensee"] = issued.Licensee, ["product"] = issued.Product, ["tier"] = issued.Tier }));
        _ = Task.Run(() => deployments.PublishAsync(EventTypes.LicenceIssued, issued.LicenceId, new() { ["licensee"] = issued.Licensee, ["product"] = issued.Product, ["tier"] = issued.Tier }));
        return Results.Ok(issued);
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
    catch (SignerUnavailableException ex)
    {
        return Results.Json(new { error = ex.Message, code = ProblemCodes.SignerUnavailable }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    catch (LicenceDataException ex)
    {
        return Results.Json(new { error = ex.Message, code = ProblemCodes.LicenceDataInvalid }, statusCode: StatusCodes.Status502BadGateway);
    }
});

// Every filter below is optional and bound from the query string. Filters combine with AND, so
// status and expiringWithinDays both narrow the same row set.
app.MapGet("/admin/licenses", async Task<IResult> (HttpContext ctx, TeamService team, ValvoriaDbContext db, string? product, string? q, string? status, string? tier, string? reseller, int? expiringWithinDays, string? sort, int? page, int? pageSize) =>
{
    var (denied, _) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;

    var rows = db.Licenses.AsQueryable();
    if (!string.IsNullOrEmpty(product)) rows = rows.Where(l => l.Product == product);
    if (!string.IsNullOrWhiteSpace(q))
    {
        var needle = q.Trim().ToLowerInvariant();
        // The search is case-insensitive because both the needle and each column are lower-cased.
        // It matches a substring of the id, licensee, contact email or order reference, and null
        // email or order columns are skipped.
        rows = rows.Where(l => l.Id.ToLower().Contains(needle)
            || l.Licensee.ToLower().Contains(needle)
            || (l.ContactEmail != null && l.ContactEmail.ToLower().Contains(needle))
            || (l.OrderRef != null && l.OrderRef.ToLower().Contains(needle)));
    }
    if (!string.IsNullOrWhiteSpace(tier)) rows = rows.Where(l => l.Tier == tier);
    if (!string.IsNullOrWhiteSpace(reseller)) rows = rows.Where(l => l.ResellerId == reseller);

    var now = DateTime.UtcNow;
    if (!string.IsNullOrWhiteSpace(status))
    {
        // "Expiring" means not revoked and expiring after now but within 30 days. Licences with no
        // expiry never count as expiring or expired, only as active.
        var soon = now.AddDays(30);
        // Any status value outside the five names returns 400 before the query runs.
        switch (status.Trim().ToLowerInvariant())
        {
            case "active":
                rows = rows.Where(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now));
                break;
            case "expiring":
                rows = rows.Where(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= soon);
                break;
            case "expired":
                rows = rows.Where(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc <= now);
                break;
            case "revoked":
                rows = rows.Where(l => l.Revoked);
                break;
            case "trial":
                rows = rows.Where(l => l.Trial);
                break;
            default:
                return Results.BadRequest(new { error = "status must be active, expiring, expired, revoked, or trial." });
        }
    }
    // A negative day count is clamped to 0, which makes until equal to now. No row can then be
    // both after now and at or before now, so the result is empty.
    if (expiringWithinDays is { } days)
    {
        var until = now.AddDays(Math.Max(0, days));
        rows = rows.Where(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= until);
    }

    // The default sort is newest created first. A leading '-' selects descending, so "-expiry"
    // sorts by ExpiryUtc from latest to earliest, and "seats" sorts ascending.
    var key = string.IsNullOrWhiteSpace(sort) ? "-created" : sort.Trim().ToLowerInvariant();
    var descending = key.StartsWith('-');
    if (descending) key = key.Substring(1);
    IQueryable<Valvoria.IssuingService.Data.License>? ordered = key switch
    {
        "created" => descending ? rows.OrderByDescending(l => l.CreatedAt) : rows.OrderBy(l => l.CreatedAt),
        "expiry" => descending ? rows.OrderByDescending(l => l.ExpiryUtc) : rows.OrderBy(l => l.ExpiryUtc),
        "licensee" => descending ? rows.OrderByDescending(l => l.Licensee) : rows.OrderBy(l => l.Licensee),
        "product" => descending ? rows.OrderByDescending(l => l.Product) : rows.OrderBy(l => l.Product),
        "seats" => descending ? rows.OrderByDescending(l => l.Seats) : rows.OrderBy(l => l.Seats),
        _ => null,
    };
    if (ordered is null)
        return Results.BadRequest(new { error = "sort must be created, expiry, licensee, product, or seats (prefix '-' for descending)." });
    rows = ordered;

    // The count is taken after filtering and ordering but before paging, so X-Total-Count is the
    // full match count, not the page length.
    var total = await rows.CountAsync();
    ctx.Response.Headers["X-Total-Count"] = total.ToString(CultureInfo.InvariantCulture);
    // Without a page parameter every matching row is returned. A page below 1 is clamped to 1. The
    // page size defaults to 50 when it is missing or not positive and is capped at 500, so page 3
    // with size 50 skips 100 rows and takes 50.
    if (page is { } requested)
    {
        var current = Math.Max(requested, 1);
        int size = pageSize is > 0 ? Math.Min(pageSize.Value, 500) : 50;
        ctx.Response.Headers["X-Page"] = current.ToString(CultureInfo.InvariantCulture);
        ctx.Response.Headers["X-Page-Size"] = size.ToString(CultureInfo.InvariantCulture);
        rows = rows.Skip((current - 1) * size).Take(size);
    }
    // The activation count is projected in the same query, so each licence's used count is loaded
    // without fetching the activations themselves.
    var found = await rows.Select(l => new { License = l, Used = l.Activations.Count }).ToListAsync();
    return Results.Ok(found.Select(r => ToAdminView(r.License, r.Used)).ToList());
});
// Under the "licences" spelling the list route is served by Admin.List, not by the inline handler
// above. The remaining routes map both spellings to the same Admin handler.
app.MapGet("/admin/licences", Admin.List);
app.MapGet("/admin/licenses/export", Admin.Export);
app.MapGet("/admin/licenses/{id}", Admin.Get);
app.MapGet("/admin/licences/{id}", Admin.Get);
app.MapPost("/admin/licenses/{id}/regenerate", Admin.Regenerate);
app.MapPost("/admin/licences/{id}/regenerate", Admin.Regenerate);
app.MapPost("/admin/licenses/{id}/revoke", Admin.Revoke);
app.MapPost("/admin/licences/{id}/revoke", Admin.Revoke);
app.MapPost("/admin/licenses/{id}/delete", Admin.Delete);
app.MapPost("/admin/licences/{id}/delete", Admin.Delete);

// ===== Admin: CRL / OCSP =================================================

app.MapGet("/admin/products/{product}/revocations", async (HttpContext ctx, string product) =>
{
    // Uses the synchronous gate, which returns a denial result or null, with no principal lookup.
    if (GateResult(ctx, Capability.Read) is { } denied) return denied;
    var crl = await revocation.GetCrlAsync(product);
    return Results.Ok(crl);
});

app.MapPost("/admin/products/{product}/revocations", async (HttpContext ctx, string product, RevokeRequest body) =>
{
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.EditPolicy, ctx.RequestServices.GetRequiredService<TeamService>(), ctx.RequestServices.GetRequiredService<ValvoriaDbContext>());
    if (denied is not null) return denied;
    // A missing or whitespace-only hash is rejected. Otherwise the hash is trimmed before every
    // use below, so the store, audit, events and publishers all see the same value.
    if (string.IsNullOrWhiteSpace(body.LicenceHash))
        return BadRequest("revocation update must name the licenceHash to revoke");
    await revocation.RevokeAsync(product, body.LicenceHash.Trim(), body.Reason);
    await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "revocation.added", "product", product, new() { ["licenceHash"] = body.LicenceHash.Trim(), ["reason"] = body.Reason });
    events.Append(EventTypes.RevocationChanged, product, new() { ["licenceHash"] = body.LicenceHash.Trim(), ["revoked"] = "true" });
    _ = Task.Run(() => webhooks.PublishAsync(EventTypes.RevocationChanged, new { product, licenceHash = body.LicenceHash.Trim(), revoked = true, reason = body.Reason }));
    // The list is read back after the revoke so that the response and the background publisher
    // carry the updated state.
    var crl = await revocation.GetCrlAsync(product);
    _ = Task.Run(() => transparency.AppendAsync(EventTypes.RevocationChanged, product, new() { ["licenceHash"] = body.LicenceHash.Trim(), ["revoked"] = "true" }));
    _ = Task.Run(() => deployments.PublishAsync(EventTypes.RevocationChanged, product, new() { ["licenceHash"] = body.LicenceHash.Trim(), ["revoked"] = "true" }));
    _ = Task.Run(() => revocationPublisher.PublishAsync(crl));
    return Results.Ok(crl);
});

app.MapPost("/admin/products/{product}/revocations/clear", async (HttpContext ctx, string product, ClearRevocationsRequest body) =>
{
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.EditPolicy, ctx.RequestServices.GetRequiredService<TeamService>(), ctx.RequestServices.GetRequiredService<ValvoriaDbContext>());
    if (denied is not null) return denied;
    // Only a body with All set to true gets past this check. Every other body, including one that
    // lists hashes, receives the 400.
    if (body.All is not true)
        return BadRequest("revocation clear must name specific licenceHashes, or all=true");
    if (body.All is true)
    {
        await revocation.ClearAllAsync(product);
        await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "revocation.cleared", "product", product, new() { ["all"] = "true" });
        events.Append(EventTypes.RevocationChanged, product, new() { ["all"] = "true", ["revoked"] = "false" });
        _ = Task.Run(() => webhooks.PublishAsync(EventTypes.RevocationChanged, new { product, all = true, revoked = false }));
        // As in the revoke route, the list is re-read after clearing so that the response and the
        // published copy reflect the empty state.
        var crlAll = await revocation.GetCrlAsync(product);
        _ = Task.Run(() => transparency.AppendAsync(EventTypes.RevocationChanged, product, new() { ["all"] = "true", ["revoked"] = "false" }));
        _ = Task.Run(() => deployments.PublishAsync(EventTypes.RevocationChanged, product, new() { ["all"] = "true", ["revoked"] = "false" }));
        _ = Task.Run(() => revocationPublisher.PublishAsync(crlAll));
        return Results.Ok(crlAll);
    }
    return BadRequest("revocation clear must name specific licenceHashes, or all=true");
});

// Served with no capability check, so any caller can fetch a product's revocation list.
app.MapGet("/crl/{product}", async (string product) =>
{
    var crl = await revocation.GetCrlAsync(product);
    return Results.Ok(crl);
});

// ===== Teams (tenant administration: members + service identities) =======
app.MapGet("/admin/team", async (HttpContext ctx) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    // Uses the team service captured at startup together with a per-request database context.
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.TeamRead, team, db);
    if (denied is not null) return denied;
    return Results.Ok(TeamEndpoints.TeamOf(await team.GetAsync(principal!)));
});

app.MapGet("/admin/team/members", async (HttpContext ctx) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.TeamRead, team, db);
    if (denied is not null) return denied;
    var t = await team.GetAsync(principal!);
    return Results.Ok(new { tenant = t.Definition.TenantId, members = t.Members });
});

app.MapPost("/admin/team/members", async (HttpContext ctx, MemberChangeRequest body) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.TeamManage, team, db);
    if (denied is not null) return denied;
    // A null email is passed on as an empty string. The returned team state is what the audit
    // record and the response describe.
    var t = await team.EnsureMemberAsync(principal!, body.Subject, body.DisplayName, body.Assign, body.Role, body.Email ?? string.Empty);
    // When the body carries no role, the audit entry records the role now stored for that subject
    // in the returned members.
    await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "team.member.upserted", "tenant", t.Definition.TenantId, new() { ["subject"] = body.Subject, ["assign"] = body.Assign, ["role"] = body.Role ?? t.Members[body.Subject] });
    return Results.Ok(new { tenant = t.Definition.TenantId, members = t.Members });
});

app.MapDelete("/admin/team/members/{subject}", async (HttpContext ctx, string subject) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.TeamManage, team, db);
    if (denied is not null) return denied;
    var t = await team.RemoveMemberAsync(principal!, subject);
    await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "team.member.removed", "tenant", t.Definition.TenantId, new() { ["subject"] = subject });
    return Results.Ok(new { tenant = t.Definition.TenantId, members = t.Members });
});

app.MapGet("/admin/team/trusted-issuers", async (HttpContext ctx) =>
{
    if (GateResult(ctx, Capability.TeamRead) is { } denied) return denied;
    // The tenant is looked up from the current principal accessor rather than from a principal
    // returned by the gate.
    var t = await team.GetAsync(auth.Current!);
    // A null trusted-issuer list is returned as an empty array.
    return Results.Ok(new { tenant = t.Definition.TenantId, trustedIssuers = t.Definition.TrustedIssuers ?? [] });
});

app.MapPost("/admin/team/trusted-issuers", async (HttpContext ctx, IssuerTrustRequest body) =>
{
    if (GateResult(ctx, Capability.TeamManage) is { } denied) return denied;
    // A missing public key PEM is passed on as an empty string.
    var t = await team.AddTrustedIssuerAsync(auth.Current!, body.IssuerId, body.PublicKeyPem ?? string.Empty, body.Name);
    return Results.Ok(new { tenant = t.Definition.TenantId, trustedIssuers = t.Definition.TrustedIssuers ?? [] });
});

app.MapDelete("/admin/team/trusted-issuers/{issuerId}", async (HttpContext ctx, string issuerId) =>
{
    if (GateResult(ctx, Capability.TeamManage) is { } denied) return denied;
    var t = await team.RemoveTrustedIssuerAsync(auth.Current!, issuerId);
    return Results.Ok(new { tenant = t.Definition.TenantId, trustedIssuers = t.Definition.TrustedIssuers ?? [] });
});

app.MapGet("/admin/team/service-accounts", async (HttpContext ctx) =>
{
    if (GateResult(ctx, Capability.TeamRead) is { } denied) return denied;
    var t = await team.GetAsync(auth.Current!);
    return Results.Ok(new
    {
        tenant = t.Definition.TenantId,
        serviceAccounts = t.ServiceAccounts.Values.Select(a => new { a.Id, a.Description, a.Roles, a.Teams, a.Enabled }),
    });
});

// ===== API keys ==========================================================
app.MapGet("/admin/api-keys", async (HttpContext ctx) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    // The first element of the returned tuple is discarded, and only the key list is returned.
    var (_, keys) = await apiKeys.ListAsync(principal!);
    return Results.Ok(new { keys });
});

app.MapPost("/admin/api-keys", async (HttpContext ctx, ApiKeyCreateRequest body) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    try
    {
        var issued = await apiKeys.CreateAsync(principal!, body);
        await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "apikey.created", "apikey", issued.Id, new() { ["name"] = issued.Name });
        return Results.Ok(issued);
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/admin/api-keys/{id}/revoke", async (HttpContext ctx, string id) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    // A null result from the revoke call becomes 404, and no audit record is written in that case.
    var key = await apiKeys.RevokeAsync(principal!, id);
    if (key is null) return Results.NotFound();
    await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "apikey.revoked", "apikey", key.Id, new() { ["name"] = key.Name });
    return Results.Ok(key);
});

app.MapPost("/admin/api-keys/{id}/rotate", async (HttpContext ctx, string id) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, principal) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    // A null result becomes 404, and the audit record names the id of the rotated key that was
    // returned.
    var issued = await apiKeys.RotateAsync(principal!, id);
    if (issued is null) return Results.NotFound();
    await ctx.RequestServices.GetRequiredService<AuditLog>().RecordAsync(principal!.Name, "apikey.rotated", "apikey", issued.Id, new() { ["name"] = issued.Name });
    return Results.Ok(issued);
});

// ===== Audit + insights ==================================================
app.MapGet("/admin/audit", async (HttpContext ctx, string? action, string? actor, string? q, string? from, string? to, int? page, int? pageSize) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, _) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;

    var rows = db.AuditRecords.AsQueryable();
    if (!string.IsNullOrEmpty(action)) rows = rows.Where(r => r.Action == action);
    if (!string.IsNullOrEmpty(actor)) rows = rows.Where(r => r.Actor == actor);
    if (!string.IsNullOrWhiteSpace(q))
    {
        var needle = q.Trim().ToLowerInvariant();
        rows = rows.Where(r => r.Action.ToLower().Contains(needle) || r.Actor.ToLower().Contains(needle) || r.TargetId.ToLower().Contains(needle));
    }
    // From and to are parsed with the invariant culture and round-trip kind. A value that fails to
    // parse is ignored rather than rejected, and both bounds are inclusive.
    if (DateTime.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var fromDt)) rows = rows.Where(r => r.OccurredAt >= fromDt);
    if (DateTime.TryParse(to, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var toDt)) rows = rows.Where(r => r.OccurredAt <= toDt);

    // The count is taken before ordering and paging, so X-Total-Count covers all filtered records.
    var total = await rows.CountAsync();
    ctx.Response.Headers["X-Total-Count"] = total.ToString(CultureInfo.InvariantCulture);
    rows = rows.OrderByDescending(r => r.OccurredAt);
    // Unlike the licence list, a missing, zero or negative page returns every record. The page
    // size defaults to 50 and is capped at 500, so page 2 with size 20 skips 20 and takes 20.
    if (page is > 0)
    {
        int size = pageSize is > 0 ? Math.Min(pageSize.Value, 500) : 50;
        ctx.Response.Headers["X-Page"] = page.Value.ToString(CultureInfo.InvariantCulture);
        ctx.Response.Headers["X-Page-Size"] = size.ToString(CultureInfo.InvariantCulture);
        rows = rows.Skip((page.Value - 1) * size).Take(size);
    }
    var list = await rows.ToListAsync();
    return Results.Ok(list);
});

app.MapGet("/admin/audit/export", async (HttpContext ctx, string? action, string? q, string? from, string? to) =>
{
    var db = ctx.RequestServices.GetRequiredService<ValvoriaDbContext>();
    var (denied, _) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    // The export passes null for the actor filter and applies no paging, so it returns every
    // record that matches the other filters.
    var list = await AuditRecord.QueryAsync(db, action, null, q, from, to);
    // Every field is wrapped in quotes with inner quotes doubled. For example, a"b becomes "a""b",
    // and null becomes "".
    static string c(string? s) => '"' + (s ?? string.Empty).Replace("\"", "\"\"") + '"';
    var sb = new System.Text.StringBuilder("time,actor,action,target_kind,target_id,detail\n");
    foreach (var r in list)
        sb.AppendLine(string.Join(',', c(r.OccurredAt.ToString("O")), c(r.Actor), c(r.Action), c(r.TargetKind), c(r.TargetId), c(r.Detail)));
    // The Content-Disposition header makes browsers save the body as audit.csv instead of
    // displaying it.
    ctx.Response.Headers.ContentDisposition = "attachment; filename=\"audit.csv\"";
    return Results.Text(sb.ToString(), "text/csv");
});

app.MapGet("/admin/insights", async (HttpContext ctx, TeamService team, ValvoriaDbContext db) =>
{
    var (denied, _) = await GateWithPrincipalAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;
    // A single timestamp is taken so that every product's active count uses the same instant.
    var now = DateTime.UtcNow;
    // All licences are loaded and grouped in memory. Active uses the same rule as the active
    // status filter: not revoked, and with no expiry or an expiry after now.
    var licenses = await db.Licenses.Select(l => new { l.Product, l.Revoked, l.ExpiryUtc, Used = l.Activations.Count }).ToListAsync();
    var rows = licenses.GroupBy(l => l.Product).Select(g => new
    {
        product = g.Key,
        licences = g.Count(),
        activeLicences = g.Count(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now)),
        revokedLicences = g.Count(l => l.Revoked),
        activations = g.Sum(l => l.Used),
    }).OrderBy(s => s.product).ToList();
    return Results.Ok(rows);
});

// Blocks, serving requests until the host shuts down.
app.Run();
