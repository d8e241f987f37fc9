using Valvoria;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Net;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using System.Text.Json;
using System.Threading.RateLimiting;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);

// KEY_ENCRYPTION_KEY (base64) enables AES encryption at rest for tenant signing-key seeds.
string? kekB64 = builder.Configuration["KEY_ENCRYPTION_KEY"];
// A present but malformed value throws here, at startup, rather than on first key use. When the
// setting is absent, `kek` stays null and is passed to `TenantSigning.Generate` as null.
byte[]? kek = string.IsNullOrWhiteSpace(kekB64) ? null : Convert.FromBase64String(kekB64);

var app = builder.Build();

var supabaseAuth = builder.Configuration.GetSection("SupabaseAuth").Get<SupabaseAuthOptions>() ?? new SupabaseAuthOptions();
var oauth = builder.Configuration.GetSection("OAuth").Get<OAuthOptions>() ?? new OAuthOptions();
var sso = builder.Configuration.GetSection("Sso").Get<SsoOptions>() ?? new SsoOptions();
string selfSignupPlan = builder.Configuration["SelfSignupPlan"] ?? ""; // plan auto-assigned to new self-signup workspaces; empty = disabled
string oauthBase = builder.Configuration["OAUTH_PUBLIC_BASE_URL"] ?? "";
bool operatorMode = string.Equals(builder.Configuration["MODE"], "operator", StringComparison.OrdinalIgnoreCase);

// Public app login.
static string Login() => "/login/";

// Create a self-serve tenant + its first owner from a provider-verified identity. This is the public
// signup path: a domain-sanitized slug, an auto-generated unpredictable webhook secret, and an owner
// that is forced to set up MFA. The owner receives no token here (the caller issues its own session).
static async Task<TeamMember> ProvisionSelfTenant(ValvoriaDbContext db, TeamService team, byte[]? kek, string email, string selfSignupPlan)
{
    string slug = Provisioning.TenantSlugFromEmail(email);
    int attempt = 0;
    // The retry counter advances only when the slug is taken, so this tries the plain slug and
    // then at most 8 random four-hex-digit suffixes. A later `AnyAsync` check still runs, so
    // hitting the cap never reuses a taken slug.
    while (await db.Tenants.AnyAsync(t => t.Slug == slug) && ++attempt <= 8)
        slug = $"{Provisioning.TenantSlugFromEmail(email)}-{RandomNumberGenerator.GetHexString(4).ToLowerInvariant()}";
    // This catches the case where all 8 suffixed attempts collided. The check is separate from any
    // insert, so two concurrent signups can still pass it with the same slug.
    if (await db.Tenants.AnyAsync(t => t.Slug == slug))
        throw new InvalidOperationException("Could not derive a unique workspace id.");

    (string pub, string encSeed) = TenantSigning.Generate(kek);
    var tenant = new Tenant
    {
        Name = Provisioning.TenantNameFromEmail(email), Slug = slug, Plan = selfSignupPlan,
        WebhookSecret = GenerateSecret(), SigningKeyEnc = encSeed, SigningPublicKey = pub,
    };
    db.Tenants.Add(tenant);
    // The tenant is saved before the owner is created, so the owner row refers to a tenant that
    // already exists in the database.
    await db.SaveChangesAsync();
    // A null role is passed with `forceMfa: true`. Which role this becomes is decided inside
    // `TeamService`.
    var created = await team.CreateAsync(tenant.Id, $"{tenant.Name} (owner)", null, email, forceMfa: true);
    return created.Member;
}

// Update a team member's enabled flag, role or display name (owners only).
app.MapPatch("/team/{id}", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, UpdateMemberRequest req) =>
{
    var (denied, who) = await RequireCapability(ctx, Capability.Own, team, db);
    if (denied is not null) return denied;
    var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
    if (m is null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });

    TeamRole? newRole = null;
    if (req.Role is not null)
    {
        if (!TeamService.TryParseRole(req.Role, out var parsed))
            return Results.BadRequest(new { error = "role must be owner, admin, support, billing, or viewer." });
        newRole = parsed;
    }
    string? newName = null;
    if (req.Name is not null)
    {
        newName = req.Name.Trim();
        if (newName.Length == 0) return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") });
    }

    // Roles are stored as lowercase enum names, so comparing against the lowercased parsed role
    // treats "Admin" and "admin" as no change.
    bool roleChanges = newRole is not null && !string.Equals(m.Role, newRole.Value.ToString().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
    // The check runs only when the role actually changes, so an owner may resend their own current
    // role without a conflict.
    if (roleChanges && m.Id == who.ActorId)
        return Results.Conflict(new { error = "You cannot change your own role." });
    // Demoting or disabling the last enabled owner would lock the workspace out.
    bool losesOwner = (roleChanges && newRole != TeamRole.Owner) || (req.Enabled == false && m.Enabled);
    // The owner check runs only for changes that take away an enabled owner. Renaming, or
    // re-enabling, never triggers it.
    if (losesOwner && await IsLastEnabledOwnerAsync(m, db))
        return Results.Conflict(new { error = "This is the workspace's only enabled owner; add another owner first." });

    var changes = new List<string>();
    // Each field is changed only when it differs from the stored value. An identical request saves
    // nothing and writes no audit entry.
    if (req.Enabled is bool enabled && enabled != m.Enabled)
    {
        m.Enabled = enabled;
        changes.Add(enabled ? "enabled" : "disabled");
    }
    if (roleChanges)
    {
        changes.Add("role " + m.Role + "->" + newRole!.Value.ToString().ToLowerInvariant());
        m.Role = newRole.Value.ToString().ToLowerInvariant();
    }
    if (newName is not null && newName != m.Name)
    {
        m.Name = newName;
        changes.Add("renamed");
    }
    // The audit entry is written after the save succeeds, and only when something changed. Its
    // detail lists the changes in a fixed order, e.g. "disabled, role owner->admin".
    if (changes.Count > 0)
    {
        await db.SaveChangesAsync();
        await audit.RecordAsync(who, "team.update", id, string.Join(", ", changes), true);
    }
    return Results.Ok(new { id, m.Enabled, m.Role, m.Name });
});

// Remove a team member and revoke its sessions (owners only).
app.MapDelete("/team/{id}", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id) =>
{
    var (denied, who) = await RequireCapability(ctx, Capability.Own, team, db);
    if (denied is not null) return denied;
    var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
    if (m is null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
    // This runs for every member. For a non-owner it is expected to pass, so deletion goes ahead.
    if (await IsLastEnabledOwnerAsync(m, db))
        return Results.Conflict(new { error = "This is the workspace's only enabled owner; add another owner first." });
    // Sessions are matched on both tenant and member, then removed in the same save as the member,
    // so no session outlives its member.
    var sessions = await db.AuthSessions.Where(s => s.TenantId == m.TenantId && s.MemberId == m.Id).ToListAsync();
    db.AuthSessions.RemoveRange(sessions);
    db.TeamMembers.Remove(m);
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "team.delete", id, m.Name + " (" + m.Role + ")", true);
    return Results.Ok(new { deleted = true, id });
});

// Clear a member's authenticator so it enrolls again on next login (owners only).
app.MapPost("/team/{id}/reset-mfa", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id) =>
{
    var (denied, who) = await RequireCapability(ctx, Capability.Own, team, db);
    if (denied is not null) return denied;
    var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
    if (m is null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
    // Clearing the secret and the enrolled flag together makes the member enroll again on next
    // login. Existing sessions are left untouched.
    m.TotpSecret = null;
    m.MfaEnrolled = false;
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "team.reset-mfa", id, null, true);
    return Results.Ok(new { id, mfaEnrolled = false });
});

// Set a member's password (owners only).
app.MapPost("/team/{id}/password", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, SetPasswordRequest req, AuthService auth) =>
{
    var (denied, who) = await RequireCapability(ctx, Capability.Own, team, db);
    if (denied is not null) return denied;
    if (string.IsNullOrWhiteSpace(req.Password))
        return Results.BadRequest(new { error = UiMessages.Get("err.passwordRequired") });
    // A false result means no member matched `id`, which is why it maps to 404. The audit entry is
    // written only on success.
    bool ok = await auth.SetPasswordAsync(id, req.Password);
    if (ok) await audit.RecordAsync(who, "team.set-password", id, null, true);
    return ok ? Results.Ok(new { id }) : Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
});

// Public, unauthenticated config the login page reads to decide which providers to offer.
app.MapGet("/auth/config", () =>
{
    bool supabase = supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey);
    bool google = oauth.Has("google");
    bool github = oauth.Has("github");
    return Results.Ok(new
    {
        operatorMode = !operatorMode || (!supabase && !google && !github),
        supabase,
        google,
        github,
        sso = sso.Enabled,
        register = !string.IsNullOrEmpty(selfSignupPlan) && supabase,
    });
});

// Exchange a provider-verified OIDC id_token (Okta/Azure AD/Google Workspace/any OIDC provider) for a
// console session. 400 for a missing token; 401 for an invalid, unverifiable or unknown one.
app.MapPost("/auth/sso", async (HttpContext ctx, ValvoriaDbContext db, SsoRequest req, AuthService auth) =>
{
    if (!sso.Enabled) return Results.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: 503);
    if (string.IsNullOrWhiteSpace(req.IdToken)) return Results.BadRequest(new { error = UiMessages.Get("err.idTokenRequired") });
    // The tenant filter is set before the SSO lookup, so member matching in `SsoLoginAsync` runs
    // under this request's tenant scope.
    db.TenantFilter = TenantFilterFor(ctx);
    string? token = await auth.SsoLoginAsync(req.IdToken, DateTime.UtcNow, 12);
    if (token is null) return Results.Unauthorized();
    return Results.Ok(new { token, mode = "session" });
});

// Exchange a Supabase access token (what the public login page receives after signing in the person)
// for a ValvoRia console session. The identity is PROVISIONED (no directory pre-registration):
//   - if the token's email already belongs to an enabled member, that member signs in;
//   - otherwise, when self-signup is enabled, a fresh custom tenant + its owner are provisioned from
//     the verified email and a session is minted.
// 404 for an unprovisioned email when self-signup is off; 400 for a missing token; 401 for an invalid
// or unverifiable one.
app.MapPost("/auth/session", async (HttpContext ctx, ValvoriaDbContext db, SupabaseSessionRequest req, AuthService auth, TeamService team) =>
{
    if (!auth.SupabaseEnabled) return Results.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: 503);
    string? tok = req.AccessToken;
    if (string.IsNullOrWhiteSpace(tok))
    {
        string h = ctx.Request.Headers["Authorization"].ToString();
        // "Bearer " is 7 characters, so `h[7..]` takes the rest of the header. The body token is
        // preferred, and the header is read only when the body is blank.
        if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) tok = h[7..].Trim();
    }
    if (string.IsNullOrWhiteSpace(tok)) return Results.BadRequest(new { error = UiMessages.Get("err.idTokenRequired") });

    // The same `now` is used for both session attempts, so a session minted after provisioning has
    // the same lifetime basis as the first try.
    DateTime now = DateTime.UtcNow; bool created = false;
    var pair = await auth.SupabaseSessionAsync(tok, now, 12);
    if (pair is null)
    {
        // No enabled member for this identity. Provision one from the verified email (self-signup), or 404.
        string? email = await auth.SupabaseEmailFromTokenAsync(tok);
        if (email is null) return Results.Unauthorized();
        if (string.IsNullOrEmpty(selfSignupPlan))
            return Results.Json(new { error = UiMessages.Get("err.noAccountForEmail") }, statusCode: 404);
        // After provisioning, the session is requested again. The new owner should now be found by
        // email; if it still is not, the response is the same 404.
        await ProvisionSelfTenant(db, team, kek, email, selfSignupPlan);
        pair = await auth.SupabaseSessionAsync(tok, now, 12);
        if (pair is null) return Results.Json(new { error = UiMessages.Get("err.noAccountForEmail") }, statusCode: 404);
        created = true;
    }

    var (token, member) = pair.Value;
    // The tenant is looked up separately for the response body. A null result yields `tenant:
    // null` instead of an error.
    var t = await db.Tenants.FirstOrDefaultAsync(t => t.Id == member.TenantId);
    return Results.Ok(new
    {
        token, mode = "session", role = member.Role, email = member.Email, created,
        tenant = t is null ? null : new { id = t.Id, slug = t.Slug, name = t.Name, plan = t.Plan },
    });
});

// --- Self-hosted OAuth (Google / GitHub) authorization-code code exchange ---
// The login page fetches /auth/config to learn which providers are enabled, redirects to
// /auth/oauth/{provider}/login; the provider redirects back to /auth/oauth/{provider}/callback,
// which exchanges the code, extracts the email, mints a session and hands it to the SPA via a
// URL fragment. Disabled providers are simply not offered.

// The callback address registered with the provider (public base URL when configured).
string OAuthCallbackUri(HttpContext ctx, string provider)
    => (string.IsNullOrEmpty(oauthBase) ? $"https://{ctx.Request.Host}" : oauthBase.TrimEnd('/')) + "/auth/oauth/" + provider + "/callback";

// The provider-verified email decides identity.
async Task<IResult> OAuthLandAsync(HttpContext ctx, ValvoriaDbContext db, TeamService team, AuthService auth, string provider, string code, string state, string? error)
{
    var app = oauth.Get(provider);
    if (app is null) return OAuthError(UiMessages.Get("err.authFailed"));
    // The cookie is read and then deleted before any check, so each state value can be used for at
    // most one callback, whether it succeeds or fails.
    string? cookie = ctx.Request.Cookies["kr_oauth_state"];
    ctx.Response.Cookies.Delete("kr_oauth_state", new CookieOptions { Path = "/auth/oauth" });
    // A provider error is shown to the user only after the cookie has been cleared.
    if (!string.IsNullOrEmpty(error)) return OAuthError(error);
    // The state in the query must equal the state in the cookie set by /login. If any of code,
    // state or cookie is empty, the request fails.
    if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(cookie) || !ConstantTimeEq(state, cookie))
        return OAuthError(UiMessages.Get("err.authFailed"));
    string? email = await OAuthProviders.ExchangeEmailAsync(provider, app, code, OAuthCallbackUri(ctx, provider));
    if (string.IsNullOrEmpty(email)) return OAuthError(UiMessages.Get("err.authFailed"));
    // The email is normalized to lowercase here, so member lookup and provisioning use one form of
    // the address.
    email = email.Trim().ToLowerInvariant();

    // An enabled member logs in (custom workspaces first, newest first); otherwise self-provision a custom workspace + owner.
    TeamMember? m = await db.TeamMembers.IgnoreQueryFilters().Where(x => x.Email == email && x.Enabled)
        .OrderByDescending(x => x.TenantId != "default").ThenByDescending(x => x.CreatedAt).FirstOrDefaultAsync();
    if (m is null)
    {
        if (string.IsNullOrEmpty(selfSignupPlan)) return OAuthError(UiMessages.Get("err.noAccountForEmail"));
        m = await ProvisionSelfTenant(db, team, kek, email, selfSignupPlan);
    }
    DateTime now = DateTime.UtcNow;
    string session = await auth.IssueSessionAsync(m, now, 12);
    // The session is placed in the URL fragment, which browsers do not send to the server on the
    // redirect. The SPA reads it from there.
    return Results.Redirect("/dashboard#kr_session=" + Uri.EscapeDataString(session), permanent: false);
}
app.MapGet("/auth/oauth/{provider}/login", (HttpContext ctx, string provider) =>
{
    var app = oauth.Get(provider);
    if (app is null) return OAuthError(UiMessages.Get("err.authFailed"));
    // 16 random bytes become a 32-character lowercase hex state.
    string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    // SameSite=Lax is needed so the cookie is still sent on the provider's top-level redirect back
    // to the callback. The path limits the cookie to the OAuth routes, and it expires after 10
    // minutes.
    ctx.Response.Cookies.Append("kr_oauth_state", state, new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Lax, Path = "/auth/oauth", MaxAge = TimeSpan.FromMinutes(10) });
    return Results.Redirect(OAuthProviders.AuthorizeUrl(provider, app, OAuthCallbackUri(ctx, provider), state));
});
app.MapGet("/auth/oauth/{provider}/callback", OAuthLandAsync);

// Create a tenant with its own unpredictable webhook secret and an initial owner.
app.MapPost("/platform/tenants", async (HttpContext ctx, ValvoriaDbContext db, TeamService team, CreateTenantRequest req) =>
{
    if (OperatorForbidden(ctx) is { } fb) return fb;
    if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.Slug))
        return Results.BadRequest(new { error = UiMessages.Get("err.nameSlugRequired") });
    // Slugs are stored trimmed and lowercase, so "Acme " and "acme" count as duplicates.
    string slug = req.Slug.Trim().ToLowerInvariant();
    if (await db.Tenants.AnyAsync(t => t.Slug == slug))
        return Results.Conflict(new { error = UiMessages.Format("err.slugExists", slug) });
    var (pub, encSeed) = TenantSigning.Generate(kek);
    var tenant = new Tenant { Name = req.Name.Trim(), Slug = slug, Plan = req.Plan, WebhookSecret = GenerateSecret(),
        SigningKeyEnc = encSeed, SigningPublicKey = pub, SubscriptionRenewsUtc = ParseRenews(req.RenewsUtc), SubscriptionStatus = string.IsNullOrWhiteSpace(req.Status) ? null : req.Status };
    db.Tenants.Add(tenant);
    await db.SaveChangesAsync();
    // `owner.Token` is returned only in this creation response.
    var owner = await team.CreateAsync(tenant.Id, req.Name.Trim() + " (owner)", "owner", req.OwnerEmail);
    return Results.Created($"/platform/tenants/{tenant.Id}", new
    {
        tenantId = tenant.Id, tenant.Name, tenant.Slug, tenant.Plan,
        ownerToken = owner.Token, tenant.WebhookSecret,
        webhook = $"/webhooks/fulfill/{tenant.Slug}",
        tenant.SigningPublicKey,
    });
});

app.MapPatch("/platform/tenants/{id}", async (HttpContext ctx, ValvoriaDbContext db, string id, UpdateTenantRequest req) =>
{
    if (OperatorForbidden(ctx) is { } fb) return fb;
    var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
    if (t is null) return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", id) });
    if (req.Enabled is not null) t.Enabled = req.Enabled.Value;
    // The plan is normalized here. `Plan` and `Status` are changed only when a non-blank value is
    // given, so an empty string leaves the stored value.
    if (!string.IsNullOrWhiteSpace(req.Plan)) t.Plan = req.Plan.Trim().ToLowerInvariant();
    // Any non-null `RenewsUtc` replaces the stored date with whatever `ParseRenews` returns.
    if (req.RenewsUtc is not null) t.SubscriptionRenewsUtc = ParseRenews(req.RenewsUtc);
    if (!string.IsNullOrWhiteSpace(req.Status)) t.SubscriptionStatus = req.Status;
    await db.SaveChangesAsync();
    return Results.Ok(new { id = t.Id, t.Enabled, t.Plan });
});

// The plan catalog, including each plan's detail sheet.
app.MapGet("/platform/plans", async (HttpContext ctx, ValvoriaDbContext db) =>
{
    if (OperatorForbidden(ctx) is { } fb) return fb;
    var plans = await db.Plans.OrderBy(p => p.SortOrder).ToListAsync();
    return Results.Ok(new { plans = plans.Select(p => (object)ToPlanJson(p, includeSheet: true)) });
});

app.Run();

// Constant-time string equality (for CSRF token comparison).
static bool ConstantTimeEq(string a, string b)
{
    // Strings of different lengths return at once. For equal lengths, every character is compared
    // and differences are OR-ed together, so the time taken does not depend on where the first
    // mismatch is.
    if (a.Length != b.Length) return false;
    int diff = 0;
    for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
    return diff == 0;
}

// Redirect to the login page with the message shown there.
static IResult OAuthError(string message) { return Results.Redirect(Login() + "?err=" + Uri.EscapeDataString(message), permanent: false); }

public partial class Program
{
}
