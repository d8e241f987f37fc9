using System.Buffers;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.IdentityModel.Tokens.Jwt;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.Licensing;
using Valvoria.Signing;
using Valvoria.IssuingService.Feedback;
using Valvoria.IssuingService.Imports;
using Valvoria.IssuingService.Services;
using Valvoria.IssuingService.Updates;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Npgsql;

var builder = WebApplication.CreateBuilder(args);

// ---- Asset paths (env overrides bind mounts in a container, not the wwwroot-derived defaults) ----
// VALVORIA_ASSET_DIR points at the asset store root (brand code/plans + branding); VALVORIA_WWWROOT_DIR points at
// the operator UI (HTML + app CSS/JS), which is separate web content now. Relative values are resolved against the
// content root; unset keeps the wwwroot-derived defaults. Done before brand resolution since it binds
// path-derived services.
{
    var assetEnv = System.Environment.GetEnvironmentVariable("VALVORIA_ASSET_DIR");
    if (!string.IsNullOrWhiteSpace(assetEnv))
    {
        // Added after the default sources, so these keys override the same keys from appsettings
        // and environment variables.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["BrandPacks:Directory"]   = Path.Combine(assetEnv, "Code", "Packs"),
            ["Branding:AssetsDir"]     = Path.Combine(assetEnv, "Branding"),
            ["Plans:ConfigDirectory"]  = Path.Combine(assetEnv, "Code", "Plans"),
        });
    }
    var uiEnv = System.Environment.GetEnvironmentVariable("VALVORIA_WWWROOT_DIR");
    if (!string.IsNullOrWhiteSpace(uiEnv))
    {
        var ui = Path.IsPathRooted(uiEnv) ? uiEnv : Path.GetFullPath(uiEnv, builder.Environment.ContentRootPath);
        // WebRootPath and UseWebRoot are set together so IWebHostEnvironment and static files
        // agree on the UI directory.
        builder.Environment.WebRootPath = ui;
        builder.WebHost.UseWebRoot(ui);   // also (re)points the StaticFiles middleware at the UI dir
    }
}

// ---- Instance / brand configuration (data dir + instance.json resolved once, used for DB creds) ----
var instanceLocation = Valvoria.IssuingService.Services.InstanceConfigLoader.ResolveForProgram(builder.Configuration);
var fileCfg = instanceLocation is null ? null : Valvoria.IssuingService.Services.InstanceConfigLoader.Load(instanceLocation);
// dataRoot is the folder holding instance.json; it is non-null whenever fileCfg is, which the
// dataRoot! below relies on.
string? dataRoot = instanceLocation is null ? null : System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(instanceLocation)!);

// ---- Database credentials: one-time rewrite of well-known literal secrets in instance.json (if any); resolve connection string ----
if (fileCfg is not null)
{
    // Runs before the password fill-in and DatabaseResolver.Resolve, so both see the rewritten
    // values.
    Valvoria.IssuingService.Services.InstanceConfigLoader.MigrateWellKnownSecrets(fileCfg);
}
// In embedded mode an undefined (blank) password becomes a deterministic per-instance value so instance.json
// always ends up with a concrete password (written back to instance.json when generated).
EmbeddedPostgresManager? embeddedPg = fileCfg is not null && fileCfg.Database.Mode == "embedded"
    ? new EmbeddedPostgresManager(dataRoot!)
    : null;
// Set before Resolve so the connection string carries the effective password.
if (embeddedPg is not null) fileCfg!.Database.Password = embeddedPg.EffectivePassword;

// ---- Database configuration: file > legacy env > error (with setup-wizard hint) ----
var (connString, databaseMode) = DatabaseResolver.Resolve(fileCfg, builder.Configuration, embeddedPg);

// ---- Startup data import (SaaSLicensing REST API sync) ----
builder.Services.AddValvoriaImports(builder.Configuration);

builder.Services.AddDbContext<ValvoriaDbContext>(opt =>
    opt.UseNpgsql(connString)
       .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.PossibleIncorrectRequiredNavigationWithQueryFilterInteractionWarning)));

// ---- Outbound safeguards (S1.2): vendor webhooks + vendor emails ----
var vendorEmail = Valvoria.IssuingService.Security.HostGuard.ValidatedVendorEmail(
    Environment.GetEnvironmentVariable("VALVORIA_VENDOR_EMAIL") ?? builder.Configuration["Valvoria:VendorEmail"]);
var publicUrl = Valvoria.IssuingService.Security.HostGuard.ValidatedPublicUrl(
    Environment.GetEnvironmentVariable("VALVORIA_PUBLIC_URL") ?? builder.Configuration["Valvoria:PublicUrl"]);
var outboundPolicy = Valvoria.IssuingService.Security.HostGuard.PolicyFromEnv(builder.Environment.IsDevelopment());
builder.Services.AddSingleton(new OutboundGate(outboundPolicy));
builder.Services.AddSingleton<OutboundGateHandler>();
// OutboundGate was registered as a ready-made instance, so this throwaway provider hands back the
// same object the app container will resolve.
var outboundGate = builder.Services.BuildServiceProvider().GetRequiredService<OutboundGate>();

// ---- Telemetry buffer (S1.4b): usage snapshots queued + flushed in batches ----
builder.Services.AddSingleton(TelemetryBufferOptions.FromEnv());
builder.Services.AddSingleton<TelemetryBuffer>(sp => new TelemetryBuffer(sp.GetRequiredService<TelemetryBufferOptions>()));
var telemetryBuffer = builder.Services.BuildServiceProvider().GetRequiredService<TelemetryBuffer>();

builder.Services.AddSingleton(sp => new NotificationService(sp.GetRequiredService<IEmailSender>(), sp.GetRequiredService<BrandConfig>(), publicUrl));
builder.Services.AddScoped(sp => new NotificationRunner(sp.GetRequiredService<ValvoriaDbContext>(), sp.GetRequiredService<NotificationService>(), vendorEmail,
    sp.GetRequiredService<AlertService>(), sp.GetRequiredService<SelfLicenseHolder>()));
builder.Services.AddHttpClient<OutboundNotifier>().AddHttpMessageHandler(() => new OutboundGateHandler(outboundGate));
builder.Services.AddHostedService<LeaseSweeper>();
builder.Services.AddHostedService<NotificationWorker>();
builder.Services.AddHostedService<ReleaseRefreshWorker>();

// ---- Self licence — this issuing service licenses itself on build/run: a promotional trial, or a paid edition under the developer's own issuer. ----
var selfLicenseProduct = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_PRODUCT") ?? builder.Configuration["Valvoria:SelfLicenseProduct"] ?? "issuing-service";
// An explicit key wins; otherwise "valvoria-platform" selects the platform public key and any
// other product the issuing one.
var selfLicensePubKey = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_PUBKEY") ?? builder.Configuration["Valvoria:SelfLicensePublicKey"]
    ?? (selfLicenseProduct == "valvoria-platform" ? Valvoria.IssuingService.DefaultKeys.PlatformLicenseSigningPublicKey : Valvoria.IssuingService.DefaultKeys.IssuingLicenseSigningPublicKey);
// Unset or unparseable grace gives 0 days.
var selfLicenseGraceDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_GRACE_DAYS") ?? builder.Configuration["Valvoria:SelfLicenseGraceDays"], out var grace) ? grace : 0;

builder.Services.AddSingleton(sp => new UsageTelemetryService(
    sp.GetRequiredService<IServiceScopeFactory>(),
    sp.GetRequiredService<ILogger<UsageTelemetryService>>(),
    sp.GetRequiredService<IHttpClientFactory>(),
    outboundGate,
    telemetryBuffer,
    // self-licence gate for provider telemetry; evaluated fresh per cycle.
    () =>
    {
        // Environment beats configuration, and an inline token beats the token file.
        var selfToken = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE") ?? builder.Configuration["Valvoria:SelfLicense"];
        if (string.IsNullOrWhiteSpace(selfToken))
        {
            var selfFile = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_FILE") ?? builder.Configuration["Valvoria:SelfLicenseFile"];
            if (!string.IsNullOrWhiteSpace(selfFile) && File.Exists(selfFile))
            {
                try { selfToken = File.ReadAllText(selfFile); } catch { /* fall through to unlicensed */ }
            }
        }
        var sl = Valvoria.IssuingService.Services.SelfLicenseState.Evaluate(
            selfToken, selfLicensePubKey, selfLicenseProduct, DateTime.UtcNow, DateTime.UtcNow, selfLicenseGraceDays);
        var permissive = IsPermissive(sl);
        // Example: edition "pro" on a trial reports "pro-trial"; a blank edition reports
        // "unlicensed".
        var edition = string.IsNullOrWhiteSpace(sl.Edition) ? "unlicensed"
            : sl.IsTrial ? sl.Edition + "-trial" : sl.Edition;
        return (permissive, edition);
    }));

// ---- Self-hosted-deployment features: update check + feedback ----
var updateFeedUrl = Environment.GetEnvironmentVariable("VALVORIA_UPDATE_FEED_URL") ?? builder.Configuration["Valvoria:UpdateFeedUrl"];
builder.Services.AddHttpClient<UpdateChecker>().AddHttpMessageHandler(() => new OutboundGateHandler(outboundGate));
builder.Services.AddSingleton(sp => new UpdateChecker(sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILogger<UpdateChecker>>(), updateFeedUrl));
var feedbackUrl = Environment.GetEnvironmentVariable("VALVORIA_FEEDBACK_URL") ?? builder.Configuration["Valvoria:FeedbackUrl"];
builder.Services.AddHttpClient<FeedbackSender>().AddHttpMessageHandler(() => new OutboundGateHandler(outboundGate));
builder.Services.AddSingleton(sp => new FeedbackSender(sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILogger<FeedbackSender>>(), feedbackUrl));

// A dedicated self-licence HttpClient — its own named client so it does not share, contend with, or reconfigure the
// outbound-safeguard pipeline the telemetry/webhook/notification traffic uses.
builder.Services.AddHttpClient("valvoria-selflicense").AddHttpMessageHandler(() => new OutboundGateHandler(outboundGate));
builder.Services.AddSingleton(sp => new SelfLicenseHolder(
    sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILogger<SelfLicenseHolder>>(),
    selfLicensePubKey, selfLicenseProduct, selfLicenseGraceDays, sp.GetRequiredService<ValvoriaDbContext>()));

// ---- Self-licence trial provisioning ----
var selfLicenseTenant = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_TENANT") ?? builder.Configuration["Valvoria:SelfLicenseTenant"] ?? "default";
var selfTrialTier = Environment.GetEnvironmentVariable("VALVORIA_SELF_TRIAL_TIER") ?? builder.Configuration["Valvoria:SelfTrialTier"] ?? "trial";
// Unset or unparseable gives a 30-day trial.
var selfTrialDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_SELF_TRIAL_DAYS") ?? builder.Configuration["Valvoria:SelfTrialDays"], out var trialD) ? trialD : 30;

// bounded in-process outbound channel for plan-change webhooks + renewal/expiry/trial notification emails (async, retried, logged — never blocks)
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton(Valvoria.IssuingService.Services.WebhookQueueOptions.FromEnv());
builder.Services.AddSingleton(sp => new Valvoria.IssuingService.Services.PlanWebhookChannel(sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ILogger<Valvoria.IssuingService.Services.PlanWebhookChannel>>(), outboundGate, builder.Configuration, sp.GetRequiredService<Valvoria.IssuingService.Services.WebhookQueueOptions>()));
// One PlanWebhookChannel instance backs both IWebhookQueue and INotificationQueue, so webhooks and
// notification emails share one bounded queue.
builder.Services.AddSingleton<IWebhookQueue>(sp => sp.GetRequiredService<Valvoria.IssuingService.Services.PlanWebhookChannel>());
builder.Services.AddSingleton<INotificationQueue>(sp => sp.GetRequiredService<Valvoria.IssuingService.Services.PlanWebhookChannel>());

// durable delivery: persist the queue, deliver with retries + cross-instance single-flight, reap abandoned events, expose health + manual retry
builder.Services.AddSingleton(sp => new Valvoria.IssuingService.Services.WebhookDeliveryRunner(sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ILogger<Valvoria.IssuingService.Services.WebhookDeliveryRunner>>(), sp.GetRequiredService<Valvoria.IssuingService.Services.PlanWebhookChannel>(), sp.GetRequiredService<Valvoria.IssuingService.Services.WebhookQueueOptions>(), sp.GetRequiredService<Valvoria.IssuingService.Services.AlertService>()));
// AddHostedService resolves the singleton above, so the background loop and the manual webhook
// trigger share one runner instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<Valvoria.IssuingService.Services.WebhookDeliveryRunner>());

// ---- Billing (plan gating): provider-agnostic normalizer + seamless no-op default (Solo/self-serve, never billed). A real PSP adapter registers its IBillingGateway later. ----
builder.Services.AddSingleton<Valvoria.IssuingService.Services.IBillingGateway, Valvoria.IssuingService.Services.NoopBillingGateway>();

// identity providers (Supabase Auth, OAuth/OIDC). Optional at boot — the UI and every API degrade to "sign-in disabled"
// when IdP isn't configured, so the console boots cleanly in an env with no auth keys at all rather than throwing at startup.
var supabaseAuth = SupabaseAuthOptions.FromConfig(builder.Configuration);
var oauth = OAuthOptions.FromConfig(builder.Configuration);
builder.Services.AddHttpClient<SupabaseAdminClient>();
builder.Services.AddHttpClient<SupabaseAuthClient>();
builder.Services.AddSingleton(supabaseAuth);
builder.Services.AddSingleton(oauth);
// OAuth calls give up after 20 seconds.
var oauthHttp = builder.Services.AddHttpClient<OAuthClient>(c => c.Timeout = TimeSpan.FromSeconds(20));
if (outboundGate != null) { oauthHttp.AddHttpMessageHandler(() => new OutboundGateHandler(outboundGate)); }

// SSO / SCIM (enterprise auth) — domain-verified OIDC + SCIM 2.0 + SAML 2.0 with IdP-initiated just-in-time provisioning.
// All off unless hosting flips SsoOptions.Enabled (SSO is its own flag, distinct from password auth — a Team-tier offering).
var sso = SsoOptions.FromConfig(builder.Configuration);
builder.Services.AddSingleton(sso);
builder.Services.AddSingleton<SamlClient>();

// ---- Branding / theming (WHITE-10) ----
var selfSignupPlan = Environment.GetEnvironmentVariable("VALVORIA_SELF_SIGNUP_PLAN") ?? builder.Configuration["Valvoria:SelfSignupPlan"];
builder.Services.AddSingleton(sp =>
{
    var env = sp.GetRequiredService<IWebHostEnvironment>();
    var imgDir = BrandConfig.ResolveImageDirectory();
    // Reads env.WebRootPath, so a VALVORIA_WWWROOT_DIR override above is honoured.
    return BrandConfig.Load(env.WebRootPath, imgDir);
});

// ---- Rate limiting (S2.3) — built-in fixed window for the auth endpoints ----
builder.Services.AddRateLimiter(limits =>
{
    limits.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // AddFixedWindowLimiter keeps a single window for every caller of the "auth" policy; with 5
    // permits a minute, the sixth auth request from any client in that minute gets 429.
    limits.AddFixedWindowLimiter("auth", fw =>
    {
        fw.PermitLimit = 5;
        fw.Window = TimeSpan.FromMinutes(1);
        fw.QueueLimit = 0; // over the limit → 429 immediately
    });
});

// Unset or unparseable means one trusted hop.
var trustedProxyHops = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_TRUSTED_PROXY_HOPS"), out var h) ? h : 1;
builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    // With both known-proxy lists cleared, forwarded headers from any immediate peer are applied;
    // ForwardLimit caps how many X-Forwarded-For entries are consumed, counting from the right.
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    options.ForwardLimit = trustedProxyHops;
    options.KnownNetworks.Clear();
    options.KnownProxies.Clear();
});

// operator mode name: VALVORIA_OPERATOR_MODE; legacy VALVORIA_PLATFORM_MODE is accepted as a fallback.
var operatorMode = !string.Equals(Environment.GetEnvironmentVariable("VALVORIA_OPERATOR_MODE") ?? Environment.GetEnvironmentVariable("VALVORIA_PLATFORM_MODE"), "false", StringComparison.OrdinalIgnoreCase);

// ---- Plan-coverage entitlements (the save-time gate) — which license plans are entitled to the coverage feature.
// min-version locking itself is per-plan & per-SKU (LicensePlan.Coverage in plans.json); the server only enforces the
// entitlement at save time. Comma-separated plan IDs; unset/empty ⇒ enforcement off (allowed, backward-compatible). ----
var coverageEntitledPlans = Valvoria.IssuingService.Data.EntitlementPolicy.Parse(
    Environment.GetEnvironmentVariable("VALVORIA_ENTITLED_PLANS") ?? builder.Configuration["Valvoria:CoverageEntitledPlans"]);

// lease document lifetime in days (clamped 1–365)
var leaseTtlDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_LEASE_TTL_DAYS"), out var leaseTtlVal)
    ? Math.Clamp(leaseTtlVal, 1, 365) : 7;

// ---- Tenant-key KEK + lease signing config ----
// KEK = sha256(VALVORIA_KEK or fallback to the platform signing secret). Per-tenant signing keys in Tenant.SigningKeyEnc
//       are AES-GCM'd under this KEK.
// Platform key: VALVORIA_SIGNING_KEY (falls back to the default key if unset).
var kek = TenantSigning.Kek(Environment.GetEnvironmentVariable("VALVORIA_KEK") ?? builder.Configuration["Valvoria:Kek"],
                            Environment.GetEnvironmentVariable("VALVORIA_SIGNING_KEY") ?? builder.Configuration["Valvoria:SigningKey"]);
var signingKey = Environment.GetEnvironmentVariable("VALVORIA_SIGNING_KEY") ?? builder.Configuration["Valvoria:SigningKey"] ?? DefaultKeys.PlatformLicenseSigningPrivateKey;
// May be null; ConstantTimeEquals then never matches, which leaves the platform paths closed.
var platformToken = Environment.GetEnvironmentVariable("VALVORIA_PLATFORM_TOKEN") ?? builder.Configuration["Valvoria:PlatformToken"];
var adminToken = Environment.GetEnvironmentVariable("VALVORIA_ADMIN_TOKEN") ?? builder.Configuration["Valvoria:AdminToken"]; // optional single-tenant convenience ("default")
var hstsEnabled = !string.Equals(Environment.GetEnvironmentVariable("VALVORIA_HSTS") ?? builder.Configuration["Valvoria:Hsts"], "false", StringComparison.OrdinalIgnoreCase);
// Default 31536000 seconds is 365 × 86400, one year.
var hstsMaxAge = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_HSTS_MAX_AGE") ?? builder.Configuration["Valvoria:HstsMaxAge"], out var hstsAge) ? hstsAge : 31536000;
// Falls back to "0.0.0" when the assembly carries no version.
var appVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";
var cronSecret = Environment.GetEnvironmentVariable("VALVORIA_CRON_SECRET") ?? builder.Configuration["Valvoria:CronSecret"];

builder.Services.AddScoped<BootstrapService>();
builder.Services.AddScoped<DefaultPlansProvisioner>();
builder.Services.AddScoped<SelfLicenseProvisioner>();
// The async factory is waited on when IEmailSender is first resolved, so the singleton holds a
// finished sender.
builder.Services.AddSingleton<IEmailSender>(sp => Valvoria.IssuingService.Services.EmailSenders.CreateAsync(sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<OutboundGate>(), sp.GetRequiredService<ILogger<IEmailSender>>()).GetAwaiter().GetResult());
builder.Services.AddScoped<TeamService>();
builder.Services.AddScoped<InviteService>();
builder.Services.AddHostedService<TrialGraceSweeper>();

// ---- In embedded mode, install + set up the bundled PostgreSQL cluster (after the app's own infra is wired) ----
if (embeddedPg is not null)
{
    builder.Services.AddHostedService<EmbeddedPostgresEnsureService>();
    builder.Services.AddSingleton(embeddedPg);
}

var app = builder.Build();
// Must run before the header middleware so Request.IsHttps reflects X-Forwarded-Proto when
// deciding on HSTS.
if (embeddedPg is not null) app.UseForwardedHeaders(); // first: container is behind localhost proxy/port-forward
app.Use(async (ctx, next) =>
{
    // Headers are set before next() because they cannot be changed once the response has started.
    var h = ctx.Response.Headers;
    h["X-Content-Type-Options"] = "nosniff";
    h["X-Frame-Options"] = "DENY";
    h["Referrer-Policy"] = "strict-origin-when-cross-origin";
    // Browsers ignore Strict-Transport-Security received over plain HTTP, so it is sent only on
    // HTTPS requests.
    if (hstsEnabled && ctx.Request.IsHttps)
        h["Strict-Transport-Security"] = "max-age=" + hstsMaxAge.ToString(System.Globalization.CultureInfo.InvariantCulture);
    await next();
});
// Liveness only: no database call, so it stays 200 while the database is down.
app.MapGet("/healthz", () => Results.Ok(new
{
    status = "ok",
    service = "valvoria-issuing",
    version = appVersion,
    database = new { mode = databaseMode },
}));
// Readiness returns 503 while the database cannot be reached.
app.MapGet("/ready", async (ValvoriaDbContext db) => await db.Database.CanConnectAsync()
    ? Results.Ok(new { status = "ready", service = "valvoria-issuing", version = appVersion })
    : Results.Json(new { status = "not_ready", reason = "database_unreachable" }, statusCode: StatusCodes.Status503ServiceUnavailable));
app.UseStaticFiles();   // admin-ui/*.html served at /, /platform, /team
// Only endpoints that opt into the "auth" policy are limited, and files served by UseStaticFiles
// stop before reaching the limiter.
app.UseRateLimiter();

// ---- Portal secret ----
var portalSecret = Environment.GetEnvironmentVariable("VALVORIA_PORTAL_SECRET") ?? builder.Configuration["Valvoria:PortalSecret"] ?? DefaultKeys.RevalidationPortalToken;

// Resolving here runs the BrandConfig factory at startup rather than on the first request.
var brand = app.Services.GetRequiredService<BrandConfig>();

// ---- Coverage eligibility: is this licence entitled to run the requested product version? ----
app.MapPost("/api/coverage/eligibility", async (CoverageEligibilityRequest req, ValvoriaDbContext db) =>
{
    // All three are required; a version that is not valid semver is a 400, not a 404.
    if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.Product) || !SemVer.TryParse(req.Version, out var version))
        return Results.BadRequest(new { error = "key, product and a semantic version are required" });

    // The caller presents only a licence key, so the lookup bypasses the tenant query filter and
    // matches key and product together; a key for another product gets 404, not a decision.
    var license = await db.Licenses.IgnoreQueryFilters().FirstOrDefaultAsync(l => l.Id == req.Key && l.Product == req.Product);
    if (license is null)
        return Results.NotFound(new { error = "license not found for this product" });

    // One timestamp feeds both the entitlement-date lookup and the active check, so they agree.
    var now = DateTime.UtcNow;
    var coverage = new CoverageService(db);
    var entitlementDate = await coverage.ResolveEntitlementDateAsync(license.TenantId, license.Product, req.Version, req.On, now);
    var view = await coverage.ReadAsync(license.TenantId, license.Id);
    var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
    var decision = CoverageEvaluator.Evaluate(set, version, entitlementDate, req.Channel);

    // An expiry equal to now counts as expired; no expiry means active until revoked.
    var licenseActive = !license.Revoked && (!license.ExpiryUtc.HasValue || license.ExpiryUtc > now);
    // Unrestricted counts as covered.
    var covered = decision.Status is CoverageStatus.Covered or CoverageStatus.Unrestricted;
    // Eligibility needs both flags, yet status is still reported on its own: an expired licence
    // inside its coverage returns eligible false, active false, status Covered.
    return Results.Ok(new CoverageEligibilityResponse(
        licenseActive & covered,
        licenseActive,
        decision.Status.ToString(),
        decision.Reason.ToString(),
        decision.NewestCovered?.ToString()));
});

app.Run();

// ==================== Helpers ====================
bool ConstantTimeEquals(string? a, string? b)
{
    // A length mismatch returns at once, so only equal-length inputs get the full no-early-exit
    // loop. Null never matches, so an unset token or secret always fails.
    if (a is null || b is null || a.Length != b.Length) return false;
    var diff = 0;
    // Example: "abc" against "abd" leaves diff = 0x63 ^ 0x64 = 0x07, non-zero, after visiting
    // every character.
    for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
    return diff == 0;
}

// Signed lease for a successful activation; null when the activation failed or no signing key is available.
string? BuildLease(ActivationOutcome o, string machineId, string tenantSigningKey)
{
    // Status must be exactly "ok"; a null or empty key also yields no lease.
    if (o.Status != "ok" || string.IsNullOrEmpty(tenantSigningKey) || o.License is null) return null;
    var lic = o.License;
    Dictionary<string, string>? entitlements = null;
    if (!string.IsNullOrEmpty(lic.EntitlementsJson))
    {
        // Values must be JSON strings: {"seats": 5} fails to bind and drops the whole map, not
        // just that entry.
        try { entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(lic.EntitlementsJson); }
        catch { /* malformed entitlements are left out of the lease */ }
    }
    // "O" gives the ISO 8601 round-trip form, ending in Z for UTC values.
    var lease = LeaseSigner.Issue(lic.Id, machineId, lic.Product, lic.Licensee, lic.Tier,
        lic.ExpiryUtc?.ToUniversalTime().ToString("O"), leaseTtlDays, tenantSigningKey, DateTime.UtcNow, entitlements, lic.Trial);
    return lease.ToJson();
}

// Tenant's own signing key (decrypted under the KEK), else the platform key; null if the stored key can't be decrypted.
async Task<string?> ResolveTenantSigningKeyAsync(string tenantId, ValvoriaDbContext db)
{
    var tenant = await db.Tenants.FirstOrDefaultAsync(x => x.Id == tenantId);
    // No tenant row or no tenant key falls back to the platform key; a key that fails to decrypt
    // gives null, and BuildLease then issues no lease instead of signing with the platform key.
    if (tenant is null || string.IsNullOrEmpty(tenant.SigningKeyEnc)) return signingKey;
    try { return TenantSigning.Unprotect(tenant.SigningKeyEnc, kek); }
    catch { return null; }
}

// Product-specific signing key if one is set, else the tenant's.
async Task<string?> ResolveSigningKeyAsync(string tenantId, string? product, ValvoriaDbContext db)
{
    if (!string.IsNullOrEmpty(product))
    {
        // The explicit TenantId match keeps this scoped to the tenant even with query filters
        // bypassed.
        var prod = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Slug == product);
        if (prod is not null && !string.IsNullOrEmpty(prod.SigningKeyEnc))
        {
            // A product key that fails to decrypt returns null; it does not fall back to the
            // tenant key.
            try { return TenantSigning.Unprotect(prod.SigningKeyEnc, kek); }
            catch { return null; }
        }
    }
    return await ResolveTenantSigningKeyAsync(tenantId, db);
}

// Resolves the caller from X-Admin-Token: platform operator (needs X-Tenant), env admin token, or a team member with the required capability.
async Task<(IResult? Denied, Principal Principal)> AuthorizeAsync(HttpContext ctx, Capability need, TeamService team, ValvoriaDbContext db)
{
    // Returned with every denial; callers must check Denied before using the principal.
    var none = new Principal("", "", "", TeamRole.Viewer);
    if (!ctx.Request.Headers.TryGetValue("X-Admin-Token", out var header) || string.IsNullOrEmpty(header.ToString()))
        return (Results.Unauthorized(), none);
    var token = header.ToString();
    // Order matters: platform token first, then the env admin token, then team members. Outside
    // operator mode the platform token falls through to the other checks.
    if (operatorMode && ConstantTimeEquals(token, platformToken))
    {
        var tenant = ctx.Request.Headers["X-Tenant"].ToString();
        if (string.IsNullOrEmpty(tenant))
            return (Results.Json(new { error = "tenant_required", message = UiMessages.Get("err.tenantRequired") }, statusCode: StatusCodes.Status400BadRequest), none);
        // The operator's tenant comes from the X-Tenant header, so one platform token can act on
        // any tenant.
        db.TenantFilter = tenant;
        return (null, new Principal(tenant, "platform", "Platform operator", TeamRole.Owner));
    }
    if (!string.IsNullOrEmpty(adminToken) && ConstantTimeEquals(token, adminToken))
    {
        db.TenantFilter = "default";
        return (null, new Principal("default", "env-admin", "Env admin token", TeamRole.Owner));
    }
    var member = await team.ResolveMemberAsync(token);
    if (member is null) return (Results.Unauthorized(), none);
    // An unparseable stored role yields 403, not 401. The required capability is echoed
    // lowercased, e.g. Write becomes "write".
    if (!TeamService.TryParseRole(member.Role, out var role) || !TeamService.Allows(role, need))
        return (Results.Json(new { error = "insufficient_role", required = need.ToString().ToLowerInvariant() }, statusCode: StatusCodes.Status403Forbidden), none);
    // A member's tenant comes from the stored record, never from a request header.
    db.TenantFilter = member.TenantId;
    return (null, new Principal(member.TenantId, member.Id, member.Name, role));
}

IResult? RequirePlatform(HttpContext ctx)
{
    // With operator mode off this is a 503 regardless of the token sent.
    if (!operatorMode) return Results.Problem(UiMessages.Get("err.platformDisabled"), statusCode: StatusCodes.Status503ServiceUnavailable);
    var tok = ctx.Request.Headers["X-Admin-Token"].ToString();
    return string.IsNullOrEmpty(tok) || !ConstantTimeEquals(tok, platformToken)
        ? Results.Unauthorized() : null;
}

// Cron triggers accept the platform token in operator mode, otherwise the deployment-wide VALVORIA_CRON_SECRET.
IResult? ValidateCronTrigger(HttpContext ctx, string disabledMessage)
{
    // The platform token counts only in operator mode; otherwise only the cron secret is checked.
    if (operatorMode)
    {
        var tok = ctx.Request.Headers["X-Admin-Token"].ToString();
        if (!string.IsNullOrEmpty(tok) && ConstantTimeEquals(tok, platformToken)) return null;
    }
    // With no cron secret configured this returns 503 even in operator mode when the platform
    // token was wrong or missing.
    if (string.IsNullOrEmpty(cronSecret)) return Results.Problem(disabledMessage, statusCode: StatusCodes.Status503ServiceUnavailable);
    var provided = ctx.Request.Headers["X-Cron-Secret"].ToString();
    return string.IsNullOrEmpty(provided) || !ConstantTimeEquals(provided, cronSecret) ? Results.Unauthorized() : null;
}

async Task<IResult> TriggerNotificationsAsync(HttpContext ctx, NotificationRunner runner)
{
    var denied = ValidateCronTrigger(ctx, "Notification trigger disabled: VALVORIA_CRON_SECRET is not configured.");
    if (denied is not null) return denied;
    var sent = await runner.RunOnceAsync(DateTime.UtcNow, null);
    return Results.Ok(new { sent });
}

async Task<IResult> TriggerWebhookDeliveryAsync(HttpContext ctx, WebhookDeliveryRunner runner)
{
    var denied = ValidateCronTrigger(ctx, "Webhook delivery trigger disabled: VALVORIA_CRON_SECRET is not configured.");
    if (denied is not null) return denied;
    // Each manual trigger handles at most 100 events.
    var processed = await runner.RunOnceAsync(DateTime.UtcNow, 100);
    return Results.Ok(new { processed });
}

// ---- SSO / auth method discovery ----
// Which identity-provider sign-in paths are configured, for the login UI.
UiAuthMethods DiscoverAuthMethods()
{
    // Supabase sign-in needs both the enabled flag and an anon key.
    var local = supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey);
    var googleOn = oauth.Has("google");
    var githubOn = oauth.Has("github");
    // && binds tighter than ||, so local sign-in shows when operator mode is off, or when none of
    // Supabase, Google or GitHub is configured; the login page is never left with no way in.
    return new UiAuthMethods(
        Local: !operatorMode || !local && !googleOn && !githubOn,
        Supabase: local,
        Google: googleOn,
        GitHub: githubOn,
        EnterpriseSso: sso.Enabled,
        SelfSignup: !string.IsNullOrEmpty(selfSignupPlan) & local, // a branded signup signs the consumer in via Supabase
        OperatorPasswordGate: false
    );
}

public partial class Program
{
}
