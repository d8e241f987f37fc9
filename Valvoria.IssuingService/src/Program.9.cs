/*
 * Configures and starts the issuing service's HTTP host, then maps its endpoints for tier
 * templates, resellers, team members and member sign-in. Startup binds the listen address,
 * registers a Postgres-backed EF Core context, copies the KeyStore signing keys into
 * configuration, and sets up background services and per-address rate-limit policies. Each admin
 * handler first calls AuthorizeTeamOrOperatorAsync with a capability level and returns any denial
 * result unchanged. Otherwise it uses the returned identity's TenantId and ActorId for its writes
 * and its audit record. Writes are saved before the audit record is made, so a save that throws
 * leaves no audit entry. Sign-in settings are read from the environment once at startup and
 * captured by the /auth handlers, so changing them needs a restart.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Valvoria;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;

var builder = WebApplication.CreateBuilder(args);
// Runs as a Windows service when installed as one; no-op otherwise.
builder.Host.UseWindowsService(options => options.ServiceName = Valvoria.IssuingService.Services.ProductInfo.WindowsServiceName);

// With IssuingPublicUrl unset, the service listens on every IPv4 interface at port 7164 over plain
// HTTP.
string bind = builder.Configuration["IssuingPublicUrl"] ?? "http://0.0.0.0:7164";
builder.WebHost.UseUrls(bind);

// The connection string is resolved once at startup; each request then gets its own context from
// DI, which is scoped by default for AddDbContext.
string connection = DatabaseConfig.ResolveConnectionString(builder.Configuration);
builder.Services.AddDbContext<ValvoriaDbContext>(o => o.UseNpgsql(connection));

// These values are written into configuration before Build, so any reader of Signing:PrivatePem or
// Signing:PublicPem gets the KeyStore values, overriding whatever configuration supplied under
// those keys.
builder.Configuration["Signing:PrivatePem"] = KeyStore.PrivatePem;
builder.Configuration["Signing:PublicPem"] = KeyStore.PublicPem;

builder.Services.AddSingleton<ExpiryWarner>();
// Operator mode is on only when VALVORIA_MODE equals "operator" ignoring case, so "Operator" also
// counts; any other value, or an unset variable, leaves it off.
var operatorMode = string.Equals(
    Environment.GetEnvironmentVariable("VALVORIA_MODE"),
    "operator",
    StringComparison.OrdinalIgnoreCase);
// These three option sets, like operatorMode, are captured by the /auth/config and /auth/sso
// lambdas below, so those endpoints reflect startup values only.
var supabaseAuth = SupabaseAuthOptions.FromEnvironment();
var oauth = OAuthOptions.FromEnvironment();
var sso = SsoOptions.FromEnvironment();
var selfSignupPlan = Environment.GetEnvironmentVariable("VALVORIA_SELF_SIGNUP_PLAN") ?? "";  // where login sends users for a cloud "Get started"; off when unset

// These options take effect through UseForwardedHeaders, which must run before HTTPS redirection
// so that redirection sees the scheme the client originally used.
builder.Services.Configure<ForwardedHeadersOptions>(options => options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto);

// Keeps the Postgres connections warm so the first request after a quiet spell doesn't time out.
builder.Services.AddSingleton<DbKeepAlive>();
// The hosted service is resolved from the singleton above, so one shared instance serves both
// injection and the host's start and stop lifecycle.
builder.Services.AddHostedService(sp => sp.GetRequiredService<DbKeepAlive>());
builder.Services.AddValvoriaAsyncAudit();

builder.Services.AddRateLimiter(options =>
{
    // Each policy below keys its fixed window on the connection address plus a prefix ("signup:",
    // "auth:", "sso:"), so one address keeps separate counters per surface, while exempt callers
    // share a single no-limit partition. The built-in fallbacks are 30 permits per hour for signup
    // and 10 per hour for auth and sso, with QueueLimit 0, so excess requests are rejected at once
    // rather than queued.
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.OnRejected = async (ctx, ct) =>
    {
        // The limiter's RetryAfter hint is rounded up to whole seconds with a floor of 1, so 2.3 s
        // gives 3 and 0.2 s gives 1; without a lease or the hint, 15 is sent.
        var after = ctx.Lease != null && ctx.Lease.TryGetMetadata(System.Threading.RateLimiting.MetadataName.RetryAfter, out var ra) ? Math.Max(1, (int)Math.Ceiling(ra.TotalSeconds)) : 15;
        ctx.HttpContext.Response.Headers["Retry-After"] = after.ToString();
        // The matched policy names the surface, so the message tells the caller which path got throttled.
        var policy = ctx.HttpContext.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.RateLimiting.EnableRateLimitingAttribute>()?.PolicyName;
        // The sso and auth policies share the same text, and any other or missing policy name
        // falls through to the generic message.
        var message =
            policy == "signup" ? "Too many new accounts from this address in the last hour. Try again later."
            : policy == "sso" ? "Too many sign-in attempts from this address. Try again shortly."
            : policy == "auth"  ? "Too many sign-in attempts from this address. Try again shortly."
            : "Too many requests. Try again later.";
        await ctx.HttpContext.Response.WriteAsJsonAsync(new { error = message }, cancellationToken: ct);
    };
    // Self-serve signup: an hourly ceiling per connection address; exempt callers pass through.
    options.AddPolicy("signup", ctx => RateLimitAdmission.IsExempt(ctx)
        ? System.Threading.RateLimiting.RateLimitPartition.GetNoLimiter(RateLimitAdmission.ExemptPartitionKey)
        : System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter("signup:" + ctx.Connection.RemoteIpAddress, _ => RateLimitAdmission.ParseFixedWindowOptions(UnlimitedSignupEnv("RATELIMIT_SIGNUP_IP_PER_HOUR"), "30:3600") ?? new FixedWindowRateLimiterOptions { PermitLimit = 30, Window = TimeSpan.FromHours(1), QueueLimit = 0 }));
    // Login: counted by connection address only; forwarded headers are never used for the limit key.
    options.AddPolicy("auth", ctx => RateLimitAdmission.IsExempt(ctx)
        ? System.Threading.RateLimiting.RateLimitPartition.GetNoLimiter(RateLimitAdmission.ExemptPartitionKey)
        : System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter("auth:" + ctx.Connection.RemoteIpAddress, _ => RateLimitAdmission.ParseFixedWindowOptions(UnlimitedAuthEnv("RATELIMIT_AUTH_PER_IP_HOUR"), "10:3600") ?? new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromHours(1), QueueLimit = 0 }));
    // SSO verifies a token before it knows a tenant or member, so it is throttled separately by connection address.
    options.AddPolicy("sso", ctx => RateLimitAdmission.IsExempt(ctx)
        ? System.Threading.RateLimiting.RateLimitPartition.GetNoLimiter(RateLimitAdmission.ExemptPartitionKey)
        : System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter("sso:" + ctx.Connection.RemoteIpAddress, _ => RateLimitAdmission.ParseFixedWindowOptions(UnlimitedAuthEnv("RATELIMIT_SSO_PER_IP_HOUR"), "10:3600") ?? new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromHours(1), QueueLimit = 0 }));
});

// This configure delegate runs each time a "registry" client is created, so the trace header
// carries the trace id current at creation. When there is no trace id, no header is added, and
// TryAddWithoutValidation skips header format checks.
builder.Services.AddHttpClient("registry", h =>
{
    var trace = Valvoria.IssuingService.Services.RequestContextMiddleware.CurrentTraceIdOrNull();
    if (!string.IsNullOrWhiteSpace(trace)) h.DefaultRequestHeaders.TryAddWithoutValidation(Valvoria.IssuingService.Services.RequestContextMiddleware.HeaderName, trace);
});
builder.Services.AddSingleton<IdempotencyStore>();

var app = builder.Build();
// Order matters: forwarded headers are applied first, then HTTPS redirection, then static files,
// so asset requests are answered before the rate limiter runs, and the limiter runs last.
app.UseForwardedHeaders();
app.UseHttpsRedirection();
app.UseStaticFiles();  // serves the portal's help images (wwwroot/assets/img)
app.UseRateLimiter();

app.MapGet("/tiers", async (HttpContext ctx, TeamService team, ValvoriaDbContext db) =>
{
    var (denied, _) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Read, team, db);
    if (denied != null) return denied;
    // A tier with null or empty EntitlementsJson is returned with an empty entitlements object,
    // matching how POST stores an empty map.
    var tiers = await db.TierTemplates.OrderBy(t => t.Name).ToListAsync();
    return Results.Ok(tiers.Select(t => new {
        name = t.Name,
        entitlements = string.IsNullOrEmpty(t.EntitlementsJson) ? new Dictionary<string, string>() : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(t.EntitlementsJson)
    }));
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapPost("/tiers", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, UpsertTierRequest req) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") });
    var name = req.Name.Trim();
    // An empty or missing entitlements map is stored as null rather than "{}"; the response and
    // later GETs both present it as an empty object.
    var json = req.Entitlements is { Count: > 0 } ? System.Text.Json.JsonSerializer.Serialize(req.Entitlements) : null;
    // The upsert is keyed on the caller's tenant and the trimmed name. IgnoreQueryFilters removes
    // the context's global filters, so the explicit TenantId condition is the only tenant scoping
    // here; " Gold " and "Gold" update the same row.
    var existing = await db.TierTemplates.IgnoreQueryFilters().FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Name == name);
    if (existing == null) { existing = new TierTemplate { TenantId = who.TenantId, Name = name, EntitlementsJson = json }; db.TierTemplates.Add(existing); }
    else existing.EntitlementsJson = json;
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "tier.upsert", name, null, true);
    return Results.Ok(new { name, entitlements = req.Entitlements ?? new Dictionary<string, string>() });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapDelete("/tiers/{name}", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string name) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    // The route value is trimmed the same way POST trims names, so a tier saved as "Gold" can be
    // deleted via "/tiers/ Gold".
    name = name.Trim();
    var existing = await db.TierTemplates.IgnoreQueryFilters().FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Name == name);
    if (existing == null) return Results.NotFound(new { error = $"Tier '{name}' not found." });
    db.TierTemplates.Remove(existing);
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "tier.delete", name, null, true);
    return Results.Ok(new { deleted = true, name });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

// The response carries the new reseller's token exactly once.
app.MapPost("/admin/resellers", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, CreateResellerRequest req, ResellerService svc) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") });
    var (r, token) = await svc.CreateAsync(who.TenantId, req.Name, req.SeatAllocation, req.Product);
    await audit.RecordAsync(who, "reseller.create", r.Id, r.Name, true);
    return Results.Created($"/admin/resellers/{r.Id}", new CreateResellerResponse(r.Id, r.Name, r.SeatAllocation, r.Product, token));
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapGet("/admin/resellers", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, ResellerService svc) =>
{
    var (denied, _) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Read, team, db);
    if (denied != null) return denied;
    return Results.Ok(await svc.ListAsync());
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapPost("/admin/resellers/{id}", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, UpdateResellerRequest req, ResellerService svc) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Manage, team, db);
    if (denied != null) return denied;
    // UpdateAsync returns null when no reseller matches the id; that path returns 404 and writes
    // no audit record.
    var updated = await svc.UpdateAsync(id, req.SeatAllocation, req.Enabled);
    if (updated != null) await audit.RecordAsync(who, "reseller.update", updated.Id, null, true);
    return updated == null ? Results.NotFound(new { error = UiMessages.Format("err.resellerNotFound", id) }) : Results.Ok(new { id = updated.Id, name = updated.Name, seatAllocation = updated.SeatAllocation, enabled = updated.Enabled, product = updated.Product });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapPost("/admin/team", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, NotificationService notify, CreateMemberRequest req) =>
{
    // Creating a member needs Capability.Own, as does every /admin/team route below.
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Own, team, db);
    if (denied != null) return denied;
    // A missing name becomes "" and a missing role becomes "viewer"; CreateAsync returning null
    // turns into a 400 naming the required fields.
    var created = await team.CreateAsync(who.TenantId, req.Name ?? "", req.Role ?? "viewer", req.Email);
    if (created is null) return Results.BadRequest(new { error = UiMessages.Get("err.memberFieldsRequired") });
    await audit.RecordAsync(who, "team.create", created.Member.Id, created.Member.Role, true);
    var emailed = false;  // true only when the invite email actually went out — the UI must never claim "email sent" when an operator hand-off is still required
    // Any exception from the tenant lookup or the send leaves emailed false, while the member
    // stays created and the response still returns the token so it can be handed over another way.
    if (!string.IsNullOrWhiteSpace(req.Email)) try
    {
        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == who.TenantId);
        await notify.SendTeamInviteAsync(req.Email.Trim(), tenant?.Name ?? "your workspace", created.Member.Role, created.Token);
        emailed = true;
    }
    catch { }
    return Results.Created($"/admin/team/{created.Member.Id}", new { created.Member.Id, created.Member.Name, created.Member.Role, created.Token, emailed });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapGet("/admin/team", async (HttpContext ctx, TeamService team, ValvoriaDbContext db) =>
{
    var (denied, _) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Own, team, db);
    if (denied != null) return denied;
    return Results.Ok(await team.ListAsync());
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapPost("/admin/team/{id}", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, UpdateMemberRequest req) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Own, team, db);
    if (denied != null) return denied;
    var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
    if (m == null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
    TeamRole? newRole = null;
    // Role strings that TryParseRole rejects return 400 before anything is changed.
    if (req.Role != null) { if (!TeamService.TryParseRole(req.Role, out var parsedRole)) return Results.BadRequest(new { error = "role must be owner, admin, support, billing, or viewer." }); newRole = parsedRole; }
    string? newName = null;
    // A name of only whitespace trims to empty and is rejected, whereas an omitted name leaves the
    // stored name alone.
    if (req.Name != null) { newName = req.Name.Trim(); if (newName.Length == 0) return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") }); }
    // Lockout guard: a workspace must always keep at least one enabled owner — without one, the only person who can fix the team is locked out of the portal.
    var roleChanges = newRole != null && !string.Equals(m.Role, newRole.Value.ToString().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);  // an idempotent re-save (same role) must NOT trigger the guard
    // This check runs only for a real role change, so saving yourself with your current role still
    // succeeds.
    if (roleChanges && m.Id == who.ActorId)
        return Results.Conflict(new { error = "You cannot change your own role." });
    // The owner check is needed when a role moves to anything but Owner or an enabled member is
    // disabled; for example, disabling the only enabled owner returns 409 and nothing is saved.
    var wouldLoseOwner = (roleChanges && newRole!.Value != TeamRole.Owner) || (req.Enabled == false && m.Enabled);
    if (wouldLoseOwner && await IsOnlyEnabledOwnerAsync(m, db))
        return Results.Conflict(new { error = "This is the workspace's only enabled owner; add another owner first." });
    var changes = new List<string>();
    // Each field is applied only when it differs from the stored value, and each applied change
    // adds a phrase to the audit detail.
    if (req.Enabled.HasValue && req.Enabled.Value != m.Enabled) { m.Enabled = req.Enabled.Value; changes.Add(req.Enabled.Value ? "enabled" : "disabled"); }
    // The phrase is built before m.Role is overwritten so it records old and new, e.g. "role
    // viewer->admin".
    if (roleChanges) { changes.Add($"role {m.Role}->{newRole!.Value.ToString().ToLowerInvariant()}"); m.Role = newRole.Value.ToString().ToLowerInvariant(); }
    if (newName != null && newName != m.Name) { m.Name = newName; changes.Add("renamed"); }
    // A request that changes nothing saves nothing and writes no audit record, yet still returns
    // 200 with the current values.
    if (changes.Count > 0) { await db.SaveChangesAsync(); await audit.RecordAsync(who, "team.update", id, string.Join(", ", changes), true); }
    return Results.Ok(new { id, enabled = m.Enabled, role = m.Role, name = m.Name });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapDelete("/admin/team/{id}", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Own, team, db);
    if (denied != null) return denied;
    var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
    if (m == null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
    // Deleting the only enabled owner is refused with 409, whatever the request contains.
    if (await IsOnlyEnabledOwnerAsync(m, db)) return Results.Conflict(new { error = "This is the workspace's only enabled owner; add another owner first." });
    var sessions = await db.AuthSessions.Where(s => s.TenantId == m.TenantId && s.MemberId == m.Id).ToListAsync();  // revoke before the member row disappears
    // Session removal and member removal go through the same SaveChangesAsync call, so they are
    // committed together.
    db.AuthSessions.RemoveRange(sessions);
    db.TeamMembers.Remove(m);
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "team.delete", id, $"{m.Name} ({m.Role})", true);
    return Results.Ok(new { deleted = true, id });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

// Member management, self-serve: an owner resets a member's MFA, or directly sets a member's password.
app.MapPost("/admin/team/{id}/mfa-reset", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Own, team, db);
    if (denied != null) return denied;
    var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
    if (m == null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
    // The secret and the enrollment flag are cleared together, so the member is left with no stale
    // secret.
    m.TotpSecret = null;
    m.MfaEnrolled = false;
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "team.reset-mfa", id, null, true);
    return Results.Ok(new { id, mfaEnrolled = false });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

app.MapPost("/admin/team/{id}/set-password", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, SetPasswordRequest req, AuthService auth) =>
{
    var (denied, who) = await AuthorizeTeamOrOperatorAsync(ctx, Capability.Own, team, db);
    if (denied != null) return denied;
    // A password that is empty or only whitespace is rejected before AuthService is called; a
    // false result from SetPasswordAsync is reported as 404 with no audit record.
    if (string.IsNullOrWhiteSpace(req.Password)) return Results.BadRequest(new { error = UiMessages.Get("err.passwordRequired") });
    var ok = await auth.SetPasswordAsync(id, req.Password);
    if (ok) await audit.RecordAsync(who, "team.set-password", id, null, true);
    return ok ? Results.Ok(new { id }) : Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
}).RequireAuthorization(PolicyNames.AuthenticatedOrOperator);

// What login needs to know about sign-in configuration, so the page shows only the configured options.
app.MapGet("/auth/config", () => Results.Ok(new {
    operatorSignIn = !operatorMode || (!(supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey)) && !oauth.Has("google") && !oauth.Has("github")),  // stays available until a sign-in provider is configured
    supabase = supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey),      // ready for browser code
    google = oauth.Has("google"),
    github = oauth.Has("github"),
    sso = sso.Enabled,
    selfSignup = !string.IsNullOrEmpty(selfSignupPlan) && supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey)  // self-signup needs Supabase sign-in too
})).AllowAnonymous();

// Member SSO: exchanges an OIDC id token for a portal session.
app.MapPost("/auth/sso", async (HttpContext ctx, ValvoriaDbContext db, SsoRequest req, AuthService auth) =>
{
    // A disabled SSO returns 503 before the request body is checked, so callers can tell "not
    // configured" apart from a bad request.
    if (!sso.Enabled) return Results.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: 503);
    if (string.IsNullOrWhiteSpace(req.IdToken)) return Results.BadRequest(new { error = UiMessages.Get("err.idTokenRequired") });
    // The context's TenantFilter is set from the request before the login call, so it is already
    // in place for queries made through this context during the call.
    db.TenantFilter = TenantIdForFilter(ctx);
    // A null token means the login failed and yields a bare 401; otherwise the session token is
    // returned with kind "session".
    string? token = await auth.SsoLoginAsync(req.IdToken, DateTime.UtcNow, 12);
    return token == null ? Results.Unauthorized() : Results.Ok(new { token, kind = "session" });
}).AllowAnonymous().RequireRateLimiting("sso");

// Run blocks until the host shuts down, so statements placed after it would not run while the
// service is serving.
app.Run();

public partial class Program { }
