using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Valvoria.Signing;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Hooks;
using Valvoria.IssuingService.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

var b = WebApplication.CreateBuilder(args);

// An unset or whitespace PORT falls back to 8088; binding to localhost means only local or proxied
// traffic reaches the service.
var port = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PORT")) ? "8088" : Environment.GetEnvironmentVariable("PORT");
b.WebHost.UseUrls("http://localhost:" + port);

// Single-tenant / operator mode: no login screen, no tenants. The vendor keeps the admin
// token and manages everything on the dashboard, which renders in "operator" mode. Set to
// "false" to run the multi-tenant SaaS build (sign-in + tenant isolation) again.
var operatorMode = string.Equals(Environment.GetEnvironmentVariable("VALVORIA_OPERATOR_MODE"), "true", StringComparison.OrdinalIgnoreCase);

var publicUrl = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_PUBLIC_URL"));
var vendorEmail = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_VENDOR_EMAIL"));
var dataDir = Environment.GetEnvironmentVariable("VALVORIA_DATA_DIR") ?? "data";
Directory.CreateDirectory(dataDir);
var dbPath = Path.Combine(dataDir, "valvoria.db");
// PaaS providers (Render/Neon/Supabase) hand us a postgres:// URI; .NET wants
// host=...;User ID=... — convert so the same env var works everywhere.
var dbConn = Environment.GetEnvironmentVariable("VALVORIA_DB");
// VALVORIA_DB takes precedence, and DATABASE_URL is converted only when it is absent.
if (dbConn == null && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DATABASE_URL")))
    dbConn = PgConn.FromUrl(Environment.GetEnvironmentVariable("DATABASE_URL")!);

// An unparsable TTL falls back to the library default, but zero or negative values are accepted as
// given.
var leaseTtlDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_LEASE_TTL_DAYS"), out var ttl) ? ttl : Valvoria.Licensing.Defaults.LeaseTtlDays;
// On a real database, never compute the master key from the public constant.
var kek = SecretProtector.PickKek(Environment.GetEnvironmentVariable("VALVORIA_KEK"),
    Environment.GetEnvironmentVariable("VALVORIA_DB"), Environment.GetEnvironmentVariable("DATABASE_URL"));
var signingKey = Environment.GetEnvironmentVariable("VALVORIA_SIGNING_KEY");
// Without VALVORIA_SIGNING_KEY the key is derived from a fixed string, so every such deployment
// shares the same key.
if (string.IsNullOrEmpty(signingKey)) signingKey = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("valvoria-default-signing-key-v1")));

// Abuse hardening (optional, all off by default so the demo keeps working).
var platformToken = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_PLATFORM_TOKEN")) ?? "";
var adminToken = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_ADMIN_TOKEN"));
var hstsEnabled = string.Equals(EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_HSTS")), "true", StringComparison.OrdinalIgnoreCase);
// A missing, unparsable, zero or negative value falls back to 31536000 seconds, which is 365 days.
var hstsMaxAge = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_HSTS_MAX_AGE"), out var hm) && hm > 0 ? hm : 31536000;

// Release version, stamped by the release pipeline (infra/publish-images.sh) into this env var and
// into tools/server.VERSION; the README "Version" chip reads it. Unset in dev ⇒ the fallback.
var appVersion = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_VERSION")) ?? "2.4.2";

// Trigger secret for /ops/notifications/run. If unset, the trigger returns 503 unless a
// platform operator calls it with X-Admin-Token.
var cronSecret = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_CRON_SECRET"));

// Shared secret for the signed fulfillment webhook; the endpoint answers 503 while it is unset.
var webhookSecret = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_WEBHOOK_SECRET"));

// Sign-in: Supabase Auth as the frontend, or a bring-your-own OIDC provider as fallback. The
// blazor server holds the client secrets; the browser only sees the public anon key + the
// allowed redirect hosts, and the SPA always back-channels to this service. Supabase is checked
// first — setting its env vars switches the IdP without removing the OAuth path.
var supabaseAuth = SupabaseAuthOptions.FromEnvironment(publicUrl);
var oauth = OAuthOptions.FromEnvironment(Environment.GetEnvironmentVariable);
var sso = SsoOptions.FromEnvironment(Environment.GetEnvironmentVariable);
// Self-service signup: a work email on a known plan creates an organization. Off unless both the
// plan name and Supabase are configured.
var selfSignupPlan = EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_SELF_SERVE_PLAN"));

// Personal mailbox providers; trials require a work email.
var FreeEmailDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
{
    "gmail.com", "googlemail.com", "yahoo.com", "hotmail.com", "outlook.com", "live.com",
    "icloud.com", "aol.com", "proton.me", "protonmail.com", "gmx.com", "mail.com"
};

// White-label branding for the dashboard + forms (set these in the issuing service's env).
var brand = new BrandConfig(
    EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_BRAND_NAME")),
    EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_BRAND_COMPANY")),
    EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_BRAND_LOGO")),
    EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_BRAND_COLOR")),
    EnvStrip(Environment.GetEnvironmentVariable("VALVORIA_BRAND_SUPPORT_URL")));

// Emails (invites/export/lease links) go through the configured provider; resolved per send.
b.Services.AddScoped(sp => new Valvoria.IssuingService.Services.NotificationService(
    sp.GetRequiredService<IEmailSender>(), sp.GetRequiredService<Valvoria.IssuingService.BrandConfig>(), publicUrl));
b.Services.AddScoped(sp => new NotificationRunner(
    sp.GetRequiredService<ValvoriaDbContext>(), sp.GetRequiredService<Valvoria.IssuingService.Services.NotificationService>(),
    vendorEmail, sp.GetRequiredService<AlertService>(), sp.GetRequiredService<SelfLicenseHolder>()));

var app = b.Build();

// Run behind a reverse proxy (production/PaaS): trust X-Forwarded-* so the request
// scheme is the external HTTPS one — client IPs and absolute URLs (OIDC redirect_uri) stay
// correct. Dormant when no proxy is present.
app.UseForwardedHeaders();

app.Use(async (ctx, next) =>
{
    // Applied to every response (responses don't depend on the request scheme).
    var h = ctx.Response.Headers;
    h["X-Content-Type-Options"] = "nosniff";
    h["X-Frame-Options"] = "DENY";
    h["Referrer-Policy"] = "strict-origin-when-cross-origin";
    // HSTS is only sent on HTTPS requests, which behind a proxy depends on the forwarded headers
    // applied above.
    if (hstsEnabled && ctx.Request.IsHttps)
        h["Strict-Transport-Security"] = "max-age=" + hstsMaxAge.ToString(System.Globalization.CultureInfo.InvariantCulture);
    await next();
});

app.UseRateLimiter();

// Resolve an ADMIN-capability caller for the admin/billing/fulfillment surfaces: a
// tenant-scoped token (admin+ in its team) or, in operator mode only, the platform token.
// Sets db.TenantFilter so every query/save is pushed down to that tenant.
async Task<(IResult? Error, Principal Who)> AuthAsync(HttpContext ctx, Capability need,
    TeamService team, ValvoriaDbContext db)
{
    var empty = new Principal("", "", "", TeamRole.Viewer);
    // A header that is present but empty is treated as absent, so an empty string can never match
    // an unset token.
    if (!ctx.Request.Headers.TryGetValue("X-Admin-Token", out var t) || string.IsNullOrEmpty(t.ToString()))
        return (Results.Unauthorized(), empty);
    var raw = t.ToString();

    // 1) Platform operator token — only in operator mode.
    if (operatorMode && TokenEquals(raw, platformToken))
    {
        // The platform token is not bound to a tenant, so the caller must name one; it is pushed
        // into TenantFilter just like a member's own tenant.
        var tid = ctx.Request.Headers["X-Tenant"].ToString();
        if (string.IsNullOrEmpty(tid)) return (Results.Json(new { error = "tenant_required", message = Valvoria.IssuingService.Resources.UiMessages.Get("err.tenantRequired") }, statusCode: 400), empty);
        db.TenantFilter = tid;
        return (null, new Principal(tid, "platform", "Platform operator", TeamRole.Owner));
    }

    // 2) Single bootstrap/env admin token (VALVORIA_ADMIN_TOKEN) — acts in the "default" org.
    if (!string.IsNullOrEmpty(adminToken) && TokenEquals(raw, adminToken))
    {
        db.TenantFilter = "default";
        return (null, new Principal("default", "env-admin", "Env admin token", TeamRole.Owner));
    }

    // 3) Per-member token: the caller's tenant comes from their token, not a client header.
    var member = await team.ResolveMemberAsync(raw);
    if (member is null) return (Results.Unauthorized(), empty);
    // An unknown role string is refused the same way as a role that is too low, with 403 rather
    // than 401, since the token itself did resolve.
    if (!TeamService.TryParseRole(member.Role, out var role) || !TeamService.Allows(role, need))
        return (Results.Json(new { error = "insufficient_role", need = need.ToString().ToLowerInvariant() }, statusCode: 403), empty);
    // TenantFilter comes from the member record only; no request header can widen a member token
    // to another tenant.
    db.TenantFilter = member.TenantId;
    return (null, new Principal(member.TenantId, member.Id, member.Name, role));
}

// Platform endpoints: operator mode only, and the caller must present the platform token.
IResult? PlatformAuth(HttpContext ctx)
{
    if (!operatorMode)
        return Results.Problem(Valvoria.IssuingService.Resources.UiMessages.Get("err.platformDisabled"), statusCode: 503);
    var token = ctx.Request.Headers["X-Admin-Token"].ToString();
    if (string.IsNullOrEmpty(token) || !TokenEquals(token, platformToken))
        return Results.Unauthorized();
    return null;
}

// Cron triggers: the platform operator (operator mode) or the X-Cron-Secret header.
IResult? CronAuth(HttpContext ctx, string disabledMessage)
{
    if (operatorMode)
    {
        var admin = ctx.Request.Headers["X-Admin-Token"].ToString();
        // In operator mode the platform token passes before the cron-secret check, so the trigger
        // works even while VALVORIA_CRON_SECRET is unset.
        if (!string.IsNullOrEmpty(admin) && TokenEquals(admin, platformToken)) return null;
    }
    // With no cron secret configured the endpoint reports 503 instead of 401, making a missing
    // configuration distinguishable from a wrong header.
    if (string.IsNullOrEmpty(cronSecret))
        return Results.Problem(disabledMessage, statusCode: 503);
    var secret = ctx.Request.Headers["X-Cron-Secret"].ToString();
    if (string.IsNullOrEmpty(secret) || !TokenEquals(secret, cronSecret))
        return Results.Unauthorized();
    return null;
}

// Per-tenant signing-secret resolution. Used when issuing/validating a lease.

async Task<string?> ResolveSigningKeyAsync(string? tenantId, ValvoriaDbContext db)
{
    var tenant = await db.Tenants.FirstOrDefaultAsync(x => x.Id == tenantId);
    // A stored tenant key that fails to decrypt yields null rather than the shared key, so
    // IssueLeaseFor then signs nothing for that tenant instead of signing with the wrong key.
    if (tenant is not null && !string.IsNullOrEmpty(tenant.SigningKeyEnc))
    {
        try { return TenantSigning.Unprotect(tenant.SigningKeyEnc!, kek); } catch { return null; }
    }
    // No tenant key — fall back to the shared startup key.
    return signingKey;
}

async Task<string?> ResolveSigningKeyForProductAsync(string? tenantId, string? product, ValvoriaDbContext db)
{
    if (!string.IsNullOrEmpty(product))
    {
        // Query filters are bypassed because the public activate and validate paths may run before
        // any TenantFilter is set; the explicit TenantId match keeps the lookup inside the
        // license's tenant.
        var p = await db.Products.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Slug == product);
        if (p is not null && !string.IsNullOrEmpty(p.SigningKeyEnc))
        {
            // Same rule per product: an unreadable product key returns null and does not fall
            // through to the tenant or shared key.
            try { return TenantSigning.Unprotect(p.SigningKeyEnc!, kek); } catch { return null; }
        }
    }
    // A product with no key of its own, or no product at all, inherits the tenant key, and a
    // tenant with no key inherits the startup key.
    return await ResolveSigningKeyAsync(tenantId, db);
}

// --- License validation (offline lease flow; Ed25519-signed). ---

// Signs a lease for a successful activation and returns it as JSON; null when there is nothing to sign.
string? IssueLeaseFor(Valvoria.IssuingService.Services.ActivationOutcome o, string machineId, string? tenantSigningKey)
{
    // Only an "ok" outcome with a license and a non-empty key produces a lease; every other
    // outcome returns the result with no lease.
    if (o.Status != "ok" || string.IsNullOrEmpty(tenantSigningKey) || o.License is null) return null;
    var lic = o.License;
    Dictionary<string, string>? ent = null;
    if (!string.IsNullOrEmpty(lic.EntitlementsJson))
    {
        // Entitlements that are not a flat string-to-string object are dropped silently, and the
        // lease is still signed without them.
        try { ent = JsonSerializer.Deserialize<Dictionary<string, string>>(lic.EntitlementsJson); } catch { }
    }
    return Valvoria.Signing.LeaseSigner.Issue(
        lic.Id, machineId, lic.Product, lic.Licensee, lic.Tier,
        lic.ExpiryUtc?.ToUniversalTime().ToString("O"),
        leaseTtlDays, tenantSigningKey!, DateTime.UtcNow, ent, lic.Trial).ToJson();
}

// ---------- app ----------
// GET /healthz — always 200 "ok" (up). GET /readyz — 200 if the DB answers, else 503
// (deploy gate). Both unauthenticated by design: responses leak nothing but status.
app.MapGet("/healthz", () => Results.Ok(new { status = "ok", service = "valvoria-issuing", version = appVersion })).AllowAnonymous();

app.MapGet("/readyz", async (ValvoriaDbContext db) => await db.Database.CanConnectAsync()
    ? Results.Ok(new { status = "ready", service = "valvoria-issuing", version = appVersion })
    : Results.Json(new { status = "not_ready", reason = "database_unreachable" }, statusCode: 503)).AllowAnonymous();

// Manual / external-cron triggers for the expiry notifications and the webhook delivery queue.
app.MapPost("/ops/notifications/run", async (HttpContext ctx, NotificationRunner runner) =>
{
    var denied = CronAuth(ctx, "Notification trigger disabled: VALVORIA_CRON_SECRET is not configured.");
    if (denied is not null) return denied;
    var sent = await runner.RunOnceAsync(DateTime.UtcNow, null);
    return Results.Ok(new { sent });
}).AllowAnonymous();

app.MapPost("/ops/webhooks/run", async (HttpContext ctx, WebhookDeliveryRunner runner) =>
{
    var denied = CronAuth(ctx, "Webhook delivery trigger disabled: VALVORIA_CRON_SECRET is not configured.");
    if (denied is not null) return denied;
    // At most 100 queued deliveries are handled per trigger; larger backlogs need repeated calls.
    var delivered = await runner.RunOnceAsync(DateTime.UtcNow, 100);
    return Results.Ok(new { delivered });
}).AllowAnonymous();

// Auth mode for the login screen's provider buttons: which IdPs are configured, so the
// shell only shows buttons that will actually work.
UiAuthMethods BuildUiAuthMethods()
{
    var supabase = supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey);
    var google = oauth.Has("google");
    var github = oauth.Has("github");
    // In operator mode the login form is shown only when no external provider is configured, so
    // there is always a way to sign in.
    return new(Login: !operatorMode || (!supabase && !google && !github),
        Supabase: supabase,
        Google: google,
        GitHub: github,
        Sso: sso.Enabled,
        SelfServe: !string.IsNullOrEmpty(selfSignupPlan) && supabase);
}

app.MapGet("/", (SelfLicenseHolder self) => Results.Content(DashboardPage.Render(
    brand, supabaseAuth, oauth.Has("google"), oauth.Has("github"),
    self.State, DateTime.UtcNow, BuildUiAuthMethods(), appVersion), "text/html")).AllowAnonymous();

// The operator console page; its API calls carry the platform token as X-Admin-Token
// (see PlatformAuth).
app.MapGet("/ui/platform", () => Results.Content(PlatformPage.Render(brand, operatorMode, appVersion), "text/html")).AllowAnonymous();

// The white-label brand the login/register shells apply (name/logo/colour), from env.
app.MapGet("/ui/brand", () => Results.Ok(new { name = brand.Name, company = brand.Company, logoUrl = brand.LogoUrl, color = brand.Color, supportUrl = brand.SupportUrl })).AllowAnonymous();

// ---------- activate (public) ----------
app.MapPost("/v1/activate", async (HttpContext ctx, ActivateRequest req, ActivationService svc, AuditService audit, ValvoriaDbContext db, SelfLicenseHolder self) =>
{
    var (os, hostname, version) = (req.Os, req.Hostname, req.AppVersion);
    // The recorded lease expiry uses the same TTL the signer applies, so the stored value and the
    // lease agree.
    var meta = new ActivationMeta(os, hostname, version, ClientIp(ctx), DateTime.UtcNow.AddDays(leaseTtlDays));
    var o = await svc.ActivateAsync(req.Key, req.MachineId, req.Product, DateTime.UtcNow, meta);
    // Only first activations are audited; repeat activations of the same machine add no audit
    // entry.
    if (o.NewActivation && o.License is not null)
        await audit.RecordAsync(new Principal(o.License.TenantId, "self-service", req.MachineId, TeamRole.Viewer), "license.activate", o.License.Id, $"os={req.Os} host={req.Hostname} app={req.AppVersion}", true);
    // When no license is found the shared key is chosen, but IssueLeaseFor still signs nothing
    // because it needs a license.
    var key = o.License is null ? signingKey! : (await ResolveSigningKeyForProductAsync(o.License.TenantId, o.License.Product, db))!;
    var (ai, coverageDecision) = await BuildAiProofAsync(o, req, self, db);
    return ActivationResult(o, IssueLeaseFor(o, req.MachineId, key), ai, coverageDecision);
}).AllowAnonymous();

// ---------- /v1/trial: self-service trial from the website (public, open). ----------
// Creates a trial-flagged license on the product for a work email and emails the key; a
// repeated request for the same product and email returns the existing trial.
app.MapPost("/v1/trial", async (HttpContext ctx, TrialRequest req, ValvoriaDbContext db, Valvoria.IssuingService.Services.NotificationService notify) =>
{
    PrepareTrialRequest(ctx);
    if (string.IsNullOrWhiteSpace(req.Product) || string.IsNullOrWhiteSpace(req.Email))
        return Results.BadRequest(new { error = "product and email are required" });
    // Lower-casing before canonicalising means the duplicate check and the stored ContactEmail do
    // not depend on the caller's letter case.
    var rawEmail = req.Email.Trim().ToLowerInvariant();
    if (rawEmail.Length < 3 || !rawEmail.Contains('@') || !rawEmail.Contains('.'))
        return Results.BadRequest(new { error = "a valid email is required" });
    var email = EmailIdentity.Canonical(rawEmail);
    // The domain is taken after the last '@', so an address with several '@' characters is judged
    // by its final part.
    var domain = email.Substring(email.LastIndexOf('@') + 1);
    if (FreeEmailDomains.Contains(domain))
        return Results.BadRequest(new { error = "please use your work email — personal email providers aren't accepted for trials" });

    var slug = req.Product.Trim().ToLowerInvariant();
    var matches = await db.Products.IgnoreQueryFilters()
        .Where(p => p.Slug == slug && (req.Tenant == null || p.TenantId == req.Tenant))
        .ToListAsync();
    if (matches.Count == 0) return Results.NotFound(new { error = "unknown product" });
    if (matches.Count > 1) return Results.BadRequest(new { error = "product exists in multiple tenants; specify tenant" });
    var product = matches[0];
    if (product.TrialDays <= 0)
        return Results.Json(new { error = "trials are not enabled for this product" }, statusCode: 403);

    var existing = await db.Licenses.IgnoreQueryFilters()
        .FirstOrDefaultAsync(l => l.TenantId == product.TenantId && l.Product == slug
            && (l.ContactEmail == email || l.ContactEmail == rawEmail) && l.Trial && !l.Revoked);
    var created = false;
    License lic;
    if (existing is not null)
    {
        lic = existing;
    }
    else
    {
        lic = new License
        {
            Id = "LIC-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(10)),
            TenantId = product.TenantId,
            Product = slug,
            Licensee = string.IsNullOrWhiteSpace(req.Company) ? email : req.Company.Trim(),
            Tier = string.IsNullOrWhiteSpace(product.TrialTier) ? "pro" : product.TrialTier,
            Seats = product.TrialSeats > 0 ? product.TrialSeats : 1,
            ExpiryUtc = DateTime.UtcNow.AddDays(product.TrialDays),
            Trial = true,
            ContactEmail = email,
            Notes = $"Self-service {product.TrialDays}-day trial.",
            CreatedAt = DateTime.UtcNow
        };
        db.Licenses.Add(lic);
        await db.SaveChangesAsync();
        created = true;
    }

    var emailed = false;
    // Only a newly created trial sends an email, so repeating the request does not resend the key.
    if (created)
    {
        try
        {
            await notify.SendTrialAsync(email, product.Name, lic.Id, lic.Tier, product.TrialDays, lic.ExpiryUtc);
            emailed = true;
        }
        catch { }
    }
    return Results.Ok(new
    {
        ok = true,
        product = slug,
        trial = true,
        emailed,
        expiresUtc = lic.ExpiryUtc?.ToString("O"),
        trialDays = product.TrialDays,
        created
    });
}).AllowAnonymous();

// POST /v1/validate — re-checks an activation and returns a fresh signed lease.
app.MapPost("/v1/validate", async (HttpContext ctx, ActivateRequest req, ActivationService svc, ValvoriaDbContext db, SelfLicenseHolder self) =>
{
    var meta = new ActivationMeta(req.Os, req.Hostname, req.AppVersion, ClientIp(ctx),
        DateTime.UtcNow.AddDays(leaseTtlDays));
    var o = await svc.ValidateAsync(req.Key, req.MachineId, req.Product, DateTime.UtcNow, meta);
    // Unlike activate, a null key from an unreadable tenant or product key is passed through and
    // simply yields no lease.
    var key = o.License is null ? signingKey : await ResolveSigningKeyForProductAsync(o.License.TenantId, o.License.Product, db);
    var (ai, coverageDecision) = await BuildAiProofAsync(o, req, self, db);
    return ActivationResult(o, IssueLeaseFor(o, req.MachineId, key), ai, coverageDecision);
}).AllowAnonymous();

// POST /v1/fulfillment/webhook — fulfillment events signed with the shared webhook secret
// (X-Valvoria-Signature over the raw body). No auth — the signature IS the auth.
app.MapPost("/v1/fulfillment/webhook", async (HttpContext ctx, FulfillmentService svc) =>
{
    if (string.IsNullOrEmpty(webhookSecret))
        return Results.Problem(Valvoria.IssuingService.Resources.UiMessages.Get("err.webhookDisabled"), statusCode: 503);
    string body;
    // The raw body is read as text before parsing because the signature covers these exact bytes;
    // re-serialising the parsed event would not reproduce them.
    using (var reader = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8))
        body = await reader.ReadToEndAsync();
    var signature = ctx.Request.Headers["X-Valvoria-Signature"].ToString();
    // The signature is checked before any JSON parsing, so unsigned bodies are rejected without
    // being deserialised.
    if (!WebhookSignature.Verify(webhookSecret, body, signature))
        return Results.Unauthorized();
    FulfillEvent? ev;
    try
    {
        // Web defaults make property names case-insensitive and camelCase, which matches typical
        // fulfillment payloads.
        ev = JsonSerializer.Deserialize<FulfillEvent>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }
    catch
    {
        return Results.BadRequest(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.invalidJsonBody") });
    }
    if (ev is null || string.IsNullOrWhiteSpace(ev.Type))
        return Results.BadRequest(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.eventTypeRequired") });
    var result = await svc.HandleAsync(ev);
    return Results.Ok(new { status = result.Status, licenseId = result.License?.Id, product = result.License?.Product });
}).AllowAnonymous();

// --- per-tenant webhook fulfillment ---

// Token-gated per-tenant credential rotation. The tenant is the caller's OWN (token-derived,
// never a body/URL param); the plaintext is returned exactly once and never again.
app.MapPost("/v1/fulfillment/webhook/rotate", async (HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db) =>
{
    var (denied, who) = await AuthAsync(ctx, Capability.Own, team, db);
    if (denied is not null) return denied;
    var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
    if (t is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.tenantNotFoundGeneric") });
    // The new secret replaces the old one immediately, so senders using the old secret stop
    // verifying as soon as this is saved.
    t.WebhookSecret = CreateWebhookSecret();
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "webhook-secret.rotate", null, null, true);
    return Results.Ok(new { webhookSecret = t.WebhookSecret, endpoint = "/webhooks/fulfill/" + t.Slug });
}).RequireAuthorization(Policies.OrgOwner);

app.Run();
