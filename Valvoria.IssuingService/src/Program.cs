/*
 * Starts the issuing web service. Startup runs in a fixed order: host and logging setup, service
 * registration, then database migration and seeding, which must finish before any request is
 * served. After that it builds the request pipeline: forwarded headers, a bearer-token gate on
 * mutating requests, cookie authentication and authorization, and a chained rate limiter that
 * reads endpoint metadata. Portal, login and health routes are mapped next, and app.Run blocks
 * until shutdown. The static helpers after app.Run turn entities into response views, parse
 * optional UTC dates and entitlement JSON, and classify request paths.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Valvoria.Licensing;
using Valvoria.Tooling;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Http;

var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(args);

// When ServiceInstaller.Handle reports that it consumed the arguments, the process returns here,
// before any service registration or database work.
if (ServiceInstaller.Handle(args, builder.Environment.ContentRootPath)) return;
// When the process is not running under the Windows service control manager, this call leaves the
// default console lifetime in place.
builder.Host.UseWindowsService();

// Removing the default providers leaves console as the only log sink. The filter then hides
// rate-limiter messages below Warning.
builder.Logging.ClearProviders();
builder.Logging.AddFilter("Microsoft.AspNetCore.RateLimiting", LogLevel.Warning);
builder.Logging.AddConsole();

// Precedence is the VALVORIA_DB environment variable, then the configuration key of the same name,
// then the built-in fallback string.
var connectionString = Environment.GetEnvironmentVariable("VALVORIA_DB")
               ?? builder.Configuration["VALVORIA_DB"]
               ?? "Host=localhost;Database=valvoria;Username=valvoria;Password=CHANGE_ME";
// EF looks for migrations in the named assembly, so the MigrateAsync call further down applies the
// migrations compiled into it.
builder.Services.AddDbContext<ValvoriaDbContext>(db =>
    db.UseNpgsql(connectionString,
        npgsql => npgsql.MigrationsAssembly("Valvoria.IssuingService")));

builder.Services.Configure<ForwardedHeadersOptions>(o =>
{
    o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto |
                         ForwardedHeaders.XForwardedHost;
    // Only the exact value "1" clears the known proxy and network lists, so forwarded headers are
    // then accepted from any sender. Other values keep the framework default of loopback-only
    // proxies.
    if (Environment.GetEnvironmentVariable("VALVORIA_BEHIND_PROXY_TRUST") == "1")
    {
        o.KnownNetworks.Clear();
        o.KnownProxies.Clear();
    }
});
// IssuingKey.Create runs once, at registration, and every consumer shares that one instance.
builder.Services.AddSingleton(IssuingKey.Create());
builder.Services.AddSingleton<LogTail>();
builder.Services.AddSingleton<IPublisher>(NotificationPublisher.FromEnvironment());
builder.Services.AddSingleton<WebhookDispatcher>();
// The factory resolves the same singleton, so the hosted background loop and any class that
// injects WebhookDispatcher share one object.
builder.Services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<WebhookDispatcher>());
// The ValvoriaDbContext passed in is resolved once, when this singleton is first created, and
// stays with it for its lifetime.
builder.Services.AddSingleton(sp => new EventPublisher(sp.GetRequiredService<ValvoriaDbContext>()));
builder.Services.AddHostedService<InstanceHeartbeat>();
builder.Services.AddSingleton<AttestationSubsystem>();
builder.Services.AddHostedService<AttestationService>();
builder.Services.AddSingleton<IToolLauncher, ToolLauncher>();
// Platform identity (Auth). Google OIDC is optional; password login is always available.
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
builder.Services.AddSingleton<EmailService>();
builder.Services.AddSingleton<CompareRateLimiter>();
// The Google configuration is read from the environment once here. The later startup log reads it
// again separately.
builder.Services.AddSingleton(GoogleConfigService.FromEnvironment());
builder.Services
    .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        // With SameAsRequest the cookie gets the Secure flag only on HTTPS requests. A sliding
        // 30-day expiry is renewed when a request arrives after more than half of the window has
        // passed.
        o.Cookie.Name = "KR_SESSION";
        o.Cookie.HttpOnly = true;
        o.Cookie.SameSite = SameSiteMode.Lax;
        o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        o.SlidingExpiration = true;
        o.ExpireTimeSpan = TimeSpan.FromDays(30);
        // Unauthenticated requests to endpoints that require authorization are redirected here by
        // the cookie challenge.
        o.LoginPath = "/login";
        o.LogoutPath = "/logout";
    });
builder.Services.AddScoped<ValvoriaAuth>();
builder.Services.AddScoped<TeamService>();
builder.Services.AddScoped<Valvoria.Tooling.Coverage.ICoverageIssuedStateProvider, SqlCoverageIssuedStateProvider>();
builder.Services.AddScoped<CoverageService>();
builder.Services.AddScoped<CreditService>();
builder.Services.AddSingleton<PublicUrlService>();
builder.Services.AddScoped<SelfLicenseService>();
// "RequirePortal" needs both a signed-in user and a PortalAccessRequirement, which the scoped
// PortalAccessHandler decides. Endpoints use it only when they name it.
builder.Services.AddAuthorization(o =>
    o.AddPolicy("RequirePortal", p =>
    {
        p.RequireAuthenticatedUser();
        p.AddRequirements(new PortalAccessRequirement());
    }));
builder.Services.AddScoped<IAuthorizationHandler, PortalAccessHandler>();

var app = builder.Build();
// One context, taken from the root provider, serves migration, seeding and the later fingerprint
// logging, all before the first request.
var st = app.Services.GetRequiredService<ValvoriaDbContext>();
// A missing, non-numeric, zero or negative DB_MIGRATE_TIMEOUT_SEC falls back to 300 seconds. For
// example, "0" gives 300 and "600" gives 600.
st.Database.SetCommandTimeout(int.TryParse(
    Environment.GetEnvironmentVariable("DB_MIGRATE_TIMEOUT_SEC"), out var mig) && mig > 0 ? mig : 300);
// Pending migrations are applied before seeding. This call sits outside the try block below, so a
// failure here ends startup with the raw exception.
await st.Database.MigrateAsync();
if (builder.Environment.IsDevelopment())
{
    // The secrets source is optional, so a Development machine without a secrets store starts
    // normally.
    builder.Configuration.AddUserSecrets<Program>(optional: true);
}

// DiagnosticDetails is appended with a leading space only when it is not null, so the log line has
// no trailing blank.
var googleAtStartup = GoogleConfigService.FromEnvironment();
app.Logger.LogInformation(
    "Google login: {State}{Details}",
    googleAtStartup.DiagnosticState,
    googleAtStartup.DiagnosticDetails is null ? "" : " " + googleAtStartup.DiagnosticDetails);
app.Logger.LogInformation("Server starting up. HttpListener requests will be forwarded to dotnet Kestrel.dll for handling, configure parameters in CommandLine.cs and put in appsettings.json");
// Registered first, so the token gate, authentication and the rate limiter's ClientIp all see the
// forwarded client address and scheme.
app.UseForwardedHeaders();
// Seeding gets its own timeout, 90 seconds unless DB_INIT_TIMEOUT_SEC holds a positive integer.
st.Database.SetCommandTimeout(int.TryParse(
    Environment.GetEnvironmentVariable("DB_INIT_TIMEOUT_SEC"), out var init) && init > 0 ? init : 90);
try
{
    // Both catalog calls run before the emptiness check. If they insert products, the starter
    // catalog below is skipped.
    await ProductCatalog.EnsureEfPreviewSlimAsync(st);
    await ProductCatalog.SyncProductsAsync(st);

    // The starter tiers and products are added only to an empty Products table and saved in one
    // SaveChangesAsync. Each starter product gets one trial tier marked DefaultTrial.
    if (!await st.Products.AnyAsync())
    {
        st.ProductTiers.AddRange(new[]
        {
            new ProductTier { Product = "acme-plant", Name = "developer", Seats = 5, MaxActiveDevices = 10 },
            new ProductTier { Product = "acme-plant", Name = "trial", Seats = 1, MaxActiveDevices = 2, DefaultTrial = true },
            new ProductTier { Product = "acme-shield", Name = "personal", Seats = 5, MaxActiveDevices = 50 },
            new ProductTier { Product = "acme-shield", Name = "trial", Seats = 1, MaxActiveDevices = 2, DefaultTrial = true },
        });
        st.Products.AddRange(new[]
        {
            new Product
            {
                Key = "acme-plant",
                Name = "acme-plant — Lab Connector",
                Description = "Software product. Set display name and description in Product Management.",
                AutoTrial = true
            },
            new Product
            {
                Key = "acme-shield",
                Name = "acme-shield — Antivirus Shield",
                Description = "Software product. Set display name and description in Product Management.",
                AutoTrial = true
            },
        });
        await st.SaveChangesAsync();
    }

    // Ensure the valvoria vendor fleet exists and is enabled.
    var fleetKeys = new[]
    {
        "valvoria_io", "valvoria_ls", "valvoria_cert",
        "acme-plant", "acme-shield", "acme-loop", "acme-guardian",
    };
    // Matched rows must have distinct keys, otherwise ToDictionaryAsync throws and startup fails
    // through the catch below. The starter products seeded above are already present here, so they
    // take the update path.
    var existing = await st.Products.Where(p => fleetKeys.Contains(p.Key)).ToDictionaryAsync(p => p.Key);
    foreach (var key in fleetKeys)
    {
        if (!existing.TryGetValue(key, out var p))
        {
            // Missing keys get a fresh row from ValvoriaFleetDefaults. Unknown keys would get the
            // key as their name and a generic description, and every key gets AutoTrial set.
            st.Products.Add(ValvoriaFleetDefaults(key));
            continue;
        }
        if (p.TenantId != TenantService.DefaultTenant) continue; // never mutate another tenant's rows
        // Rows belonging to the default tenant are reset to the built-in defaults on every start.
        // Any Name, Description or AutoTrial edits made there are overwritten, and the product is
        // re-enabled.
        var d = ValvoriaFleetDefaults(key);
        p.Enabled = true;
        p.AutoTrial = d.AutoTrial;
        p.Name = d.Name;
        p.Description = d.Description;
    }

    // All additions and updates from the fleet loop are committed together.
    await st.SaveChangesAsync();
}
catch (Exception ex)
{
    // The error is logged and then rethrown, keeping its stack trace, so the process stops instead
    // of serving with a half-initialized database.
    app.Logger.LogError(ex, "Database initialization failed (credential, schema, or permission issue).");
    app.Logger.LogError("Fix the connection string, then run: dotnet ef database update --project src\\ValvoriaIssuingService");
    throw;
}
var issuingKey = app.Services.GetRequiredService<IssuingKey>();
app.Logger.LogInformation("issuing.database: Postgres");
// The public key fingerprint is logged so operators can match it against verifiers.
app.Logger.LogInformation("issuing.pub_sha256: {Pub}", issuingKey.PubFingerprint);
app.Logger.LogInformation("Database connection {Status}", "ready");
app.Logger.LogInformation("Ready to receive requests. HttpListener requests will be forwarded to http://localhost:{Port} -> https://127.0.0.1:7720", 10901);

app.Use(async (ctx, next) =>
{
    // The two health paths pass through regardless of method, so probes work even when no admin
    // token is configured.
    if (ctx.Request.Path == "/healthz" || ctx.Request.Path == "/health/ready")
    {
        await next(ctx);
        return;
    }

    var method = ctx.Request.Method;
    // Every POST, PUT, PATCH or DELETE is gated, whatever its path and whether or not a cookie
    // session exists. This middleware runs before authentication.
    var isMutation = method == "POST" || method == "PUT" || method == "PATCH" || method == "DELETE";
    if (!isMutation)
    {
        await next(ctx);
        return;
    }

    // The token is read from the environment on each request. When it is unset or blank, every
    // mutating request gets 503.
    var configured = Environment.GetEnvironmentVariable("ISSUING_ADMIN_TOKEN")?.Trim();
    if (string.IsNullOrEmpty(configured))
    {
        ctx.Response.StatusCode = 503;
        await ctx.Response.WriteAsJsonAsync(new { error = "set ISSUING_ADMIN_TOKEN and send Authorization: Bearer <token> with every admin request" });
        return;
    }
    // The scheme prefix must be exactly "Bearer " with that case. The remainder is trimmed before
    // comparison, so "Bearer  abc " compares "abc".
    var header = ctx.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
        !FixedTimeEquals(header[7..].Trim(), configured))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "admin authorization required" });
        return;
    }
    await next(ctx);
});
// Inputs of different lengths return false without a byte comparison. Equal-length inputs are
// compared in time that does not depend on where the bytes differ.
static bool FixedTimeEquals(string a, string b)
{
    var x = System.Text.Encoding.UTF8.GetBytes(a);
    var y = System.Text.Encoding.UTF8.GetBytes(b);
    return x.Length == y.Length && CryptographicOperations.FixedTimeEquals(x, y);
}

// Returns true only when me is an enabled owner and no other enabled owner exists in the same
// tenant. me.Role is compared ignoring case, while the database filter compares Role with "owner"
// as the provider translates it.
static async Task<bool> SyncOwnersGroupAsync(ValvoriaDbContext db, TeamMember me)
{
    if (!me.Enabled || !string.Equals(me.Role, "owner", StringComparison.OrdinalIgnoreCase)) return false;
    var exists = await db.TeamMembers.AnyAsync(x => x.TenantId == me.TenantId && x.Id != me.Id && x.Enabled && x.Role == "owner");
    return !exists;
}

// The message is escaped into the URL fragment, so "bad key" becomes
// "/dashboard#kr_error=bad%20key". Browsers do not send fragments to the server, so only page
// script can read it.
IResult PortalErr(string msg) => Results.Redirect("/dashboard#kr_error=" + Uri.EscapeDataString(msg));

// Self-serve workspace provisioning: a fresh tenant row + a per-tenant signing key
// (encrypted at rest under the server KEK), its first team member, and a webhook secret.
static async Task<TeamMember> ProvisionWorkspaceAsync(ValvoriaDbContext db, TeamService team, byte[] kek, string email, string planKey)
{
    var name = WorkspaceNameFromEmail(email);
    var slug = (Slugify(name) + "-" + Guid.NewGuid().ToString("N").Substring(0, 5)).ToLowerInvariant();
    var (signingPublicKey, signingKeyEnc) = TenantSigning.Generate(kek);
    var t = new Tenant
    {
        Name = name,
        Slug = slug,
        Plan = planKey,
        WebhookSecret = NewWebhookSecret(),
        SigningKeyEnc = signingKeyEnc,
        SigningPublicKey = signingPublicKey
    };
    db.Tenants.Add(t);
    await db.SaveChangesAsync();
    await team.CreateAsync(t.Id, name + " (owner)", "owner", email);
    return await db.TeamMembers.IgnoreQueryFilters().FirstAsync(m => m.TenantId == t.Id && m.Role == "owner");
}

static async Task<Plan?> PlanOf(string tenantId, ValvoriaDbContext db)
{
    // Returns null when the tenant is missing, when it has no plan, or when no plan has that key.
    var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == tenantId);
    if (string.IsNullOrEmpty(t?.Plan)) return null;
    return await db.Plans.FirstOrDefaultAsync(p => p.Key == t.Plan);
}

// Grants use the tier's catalog allowance, unit and cadence; refill tops the pool back up once per period.
async Task SeedIncludedTierPoolAsync(License license, CreditService credits, ValvoriaDbContext db, DateTime now, bool refill)
{
    // Query filters are bypassed and the tier is matched by tenant, product and tier name. A
    // missing tier, or an allowance that is null, zero or negative, ends the method with no pool.
    var tier = await db.ProductTiers.IgnoreQueryFilters().FirstOrDefaultAsync(t =>
        t.TenantId == license.TenantId && t.Product == license.Product && t.Name == license.Tier);
    if (tier?.CreditAllowance is not > 0) return;
    var allowance = tier.CreditAllowance.Value;
    // Blank tier fields fall back to the unit "credits", the cadence "monthly" and the overage
    // policy "hard_stop".
    var unit = string.IsNullOrWhiteSpace(tier.CreditUnit) ? "credits" : tier.CreditUnit;
    var cadence = string.IsNullOrWhiteSpace(tier.CreditCadence) ? "monthly" : tier.CreditCadence;
    var overage = string.IsNullOrWhiteSpace(tier.CreditOveragePolicy) ? "hard_stop" : tier.CreditOveragePolicy;
    var pool = await db.CreditPools.IgnoreQueryFilters().FirstOrDefaultAsync(p =>
        p.LicenseId == license.Id && p.Product == license.Product && p.Name == unit);
    // A first call creates the pool and grants the full allowance, with a reference of
    // "tier-initial:" plus the license id. Only pools with the cadence "once" are toppable.
    if (pool == null)
    {
        pool = await credits.CreatePoolAsync(new CreditPool
        {
            TenantId = license.TenantId, LicenseId = license.Id, Product = license.Product, Name = unit, Unit = unit,
            OveragePolicy = overage,
            Toppable = cadence == "once", Rollover = false, ResetCadence = cadence,
            LicenseExpiryInvalidates = true
        });
        await credits.AppendAsync(pool.Id, license.TenantId, allowance, "grant", "included",
            "tier-initial:" + license.Id, now);
        return;
    }
    // Existing pools change only on refill calls, and pools with the cadence "once" never refill.
    if (!refill || cadence == "once") return;
    // Annual cadence labels the period with the year and any other cadence uses year-month. That
    // label goes into the refill reference next to the license id.
    var period = cadence == "annual" ? now.ToString("yyyy") : now.ToString("yyyy-MM");
    var bal = await credits.BalanceAsync(pool.Id);
    // The refill brings the balance back to the allowance and never above it. With an allowance of
    // 1000 and a balance of 250, 750 is appended as a "reset". With a balance of 1200, nothing is
    // appended.
    var top = allowance - bal;
    if (top > 0)
        await credits.AppendAsync(pool.Id, license.TenantId, top, "reset", "included",
            "tier-refill:" + license.Id + ":" + period, now);
}

// The connection address, as UseForwardedHeaders sets it for trusted proxies. It can return null.
static string GetClientIp(HttpContext ctx)
{
    return ctx.Connection.RemoteIpAddress?.ToString();
}

var selfLicenseService = app.Services.GetRequiredService<SelfLicenseService>();
// The self license is read once at startup. The /portal route captures this value, so the
// dashboard shows the startup state until the process restarts.
var currentSelfLicense = await selfLicenseService.GetAsync();
var selfDiag = app.Services.GetRequiredService<SelfDiagnosticsService>();
var hasSelfLicense = IsLicensedEdition(currentSelfLicense);
app.Logger.LogInformation("Self-issuing license: {State}", hasSelfLicense ? "valid" : "not installed");

AuthEndpoints.Map(app);

// These run after the token gate and before the rate limiter. WebApplication inserts routing at
// the start of the pipeline, so endpoint metadata is already available here.
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/platform", PortalPages.Redirect);
app.MapGet("/login", (HttpContext ctx) => PortalPages.Page(ctx, PortalPages.Login())).AllowAnonymous();
app.MapGet("/dashboard", (HttpContext ctx) => Results.Redirect("/portal"));
// An anonymous visitor is challenged and redirected to /login by the cookie settings above.
app.MapGet("/portal", (HttpContext ctx) => PortalPages.Page(ctx, PortalPages.Dashboard(currentSelfLicense))).RequireAuthorization();
app.MapGet("/portal/logout", async (HttpContext ctx) =>
{
    // GET is not a mutating method, so logout passes the token gate. The redirect to /portal then
    // leads back to /login through the challenge.
    await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    return Results.Redirect("/portal");
}).RequireAuthorization();

// ---- Liveness / readiness ----------------------------------------------------------------
var instanceName = Environment.GetEnvironmentVariable("ISSUING_INSTANCE_NAME") ?? "ValvoriaIssuingService";

// HealthProbe is resolved from the request's scope on each call.
app.MapGet("/healthz", (HttpContext ctx) =>
    ctx.RequestServices.GetRequiredService<HealthProbe>().Check());

// Cheap readiness: confirms this process answers HTTP only -- no database or key work.
app.MapGet("/health/ready", () => Results.Ok(new
{
    status = "ready",
    instance_name = instanceName,
    server_utc = DateTimeOffset.UtcNow
}));
app.UseRateLimiter(new RateLimiterOptions
{
    RejectionStatusCode = 429,
    OnRejected = async (context, token) =>
    {
        var http = context.HttpContext;
        var home = http.GetEndpoint()?.Metadata.GetMetadata<WriteEndpointAttribute>()?.Which;
        // The switch has only a discard arm, so the rejection text always says "public-error".
        var source = home switch
        {
            _ => "public-error",
        };
        // The Retry-After header uses the lease's retry metadata rounded up to whole seconds, so
        // 12.3 seconds becomes 13. Without that metadata it defaults to 60.
        http.Response.Headers.RetryAfter = ((int)Math.Ceiling(context.Lease.TryGetMetadata(MetadataName.RetryAfter, out TimeSpan retryAfter) ? retryAfter.TotalSeconds : 60)).ToString();
        await http.Response.WriteAsync($"rate limit exceeded ({source}); slow down or retry later", token);
    },
    GlobalLimiter = PartitionedRateLimiter.CreateChained(
        PartitionedRateLimiter.Create<HttpContext, string>(ctx =>
        {
            // The two limiters are chained, so a request needs a permit from each. Only endpoints
            // whose attribute kind is Billable are limited here, and every other request gets the
            // no-limit partition.
            if (ctx.GetEndpoint()?.Metadata.GetMetadata<WriteEndpointAttribute>() is not
                { Which: WriteEndpointKind.Billable } attr)
                return RateLimitPartition.GetNoLimiter("no-limit");
            // A named bucket is shared by every client of endpoints using that name, while unnamed
            // buckets are per client IP. A limiter is created once per key, so the first endpoint
            // that reaches a shared bucket sets its Perm and window. With QueueLimit 0, requests
            // over the limit are rejected at once.
            return RateLimitPartition.GetFixedWindowLimiter(attr.BucketName ?? ClientIp(ctx), _ =>
                new FixedWindowRateLimiterOptions
                {
                    PermitLimit = attr.Perm,
                    Window = TimeSpan.FromMinutes(attr.Minutes),
                    QueueLimit = 0
                });
        }),
        PartitionedRateLimiter.Create<HttpContext, string>(ctx =>
        {
            // The same scheme applies to endpoints whose attribute kind is Write, with separate
            // limiters from the billable ones.
            if (ctx.GetEndpoint()?.Metadata.GetMetadata<WriteEndpointAttribute>() is not
                { Which: WriteEndpointKind.Write } attr)
                return RateLimitPartition.GetNoLimiter("no-limit");
            return RateLimitPartition.GetFixedWindowLimiter(attr.BucketName ?? ClientIp(ctx), _ =>
                new FixedWindowRateLimiterOptions
                {
                    PermitLimit = attr.Perm,
                    Window = TimeSpan.FromMinutes(attr.Minutes),
                    QueueLimit = 0
                });
        })
    )
});

app.MapGet("/diagnostics/self", () => selfDiag.Self());
// Blocks until the host shuts down. The declarations below are local functions used by the code
// above.
app.Run();
// ---- helpers -----------------------------------------------------------------------------

static Product ValvoriaFleetDefaults(
    string key) => new()
    {
        Key = key,
        Name = key switch
        {
            "valvoria_io" => "Valvoria Issuing Service",
            "valvoria_cert" => "Valvoria.Cert API",
            "valvoria_ls" => "valvoria LS",
            "acme-plant" => "acme-plant — Lab Connector",
            "acme-shield" => "acme-shield — Antivirus Shield",
            "acme-loop" => "acme-loop — Sandbox Orchestrator",
            "acme-guardian" => "acme-guardian — ALRAVIO USER assistant",
            _ => key,
        },
        Description = key switch
        {
            "valvoria_io" => "License verifier, activation, billing & admin API backend; includes the client SDK build artifacts.",
            "valvoria_cert" => "Submission evidence certification CLI, ledger verifier, badges, and public profile pages.",
            "valvoria_ls" => "Product documentation search, random system-prompt rotation, and LLM proxy.",
            "acme-plant" => "Strongly guarded endpoint agent (Windows service, MAC/Application allowlist + liveness). For deep app-survival protection ValvoriaIssuingService itself, see Antivirus Shield (valvoria_tools\\ValvoriaIssuingService).",
            "acme-shield" => "Deep guarded protection for ValvoriaIssuingService itself — operated remotely from Multi-Agent Shield (valvoria_tools\\ValvoriaIssuingService).",
            "acme-loop" => "Multi-agent Claude sandbox instance supervisor with crash recovery.",
            "acme-guardian" => "ALRAVIO USER guided assistant with plan quality/progress review and readiness coaching.",
            _ => "Software product (Valvoria / ALRAVIO USER).",
        },
        AutoTrial = true,
    };

// True only for a non-trial state with a non-blank edition other than "unlicensed", compared
// ignoring case.
static bool IsLicensedEdition(SelfLicenseState s) =>
    !s.IsTrial && !string.IsNullOrWhiteSpace(s.Edition) &&
    !string.Equals(s.Edition, "unlicensed", StringComparison.OrdinalIgnoreCase);

// Returns null unless both environment variables are set and non-empty.
static OAuthApp? OAuthAppFromEnvironment(string idKey, string secretKey)
{
    var id = Environment.GetEnvironmentVariable(idKey);
    var secret = Environment.GetEnvironmentVariable(secretKey);
    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret)) return null;
    return new OAuthApp(id, secret);
}

// Requests without a remote address all fall into the single rate-limit partition "unknown".
static string ClientIp(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";

// JsonArray("a", "b") yields ["a","b"].
static string JsonArray(params string[] items) => JsonSerializer.Serialize(items);

// A null license gives a null summary. The expiry uses the round-trip "O" format.
static LicenseSummary? Summarize(License? l) =>
    l == null ? null : new LicenseSummary(l.Licensee, l.Product, l.Tier, l.ExpiryUtc?.ToString("O"), l.Trial, l.Revoked);

// Malformed entitlement JSON is swallowed and leaves entitlements null, so a view is still
// returned. The used-seat count comes from the caller.
static AdminLicenseView ToAdminView(License l, int used)
{
    Dictionary<string, string>? entitlements = null;
    if (!string.IsNullOrEmpty(l.EntitlementsJson))
    {
        try { entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(l.EntitlementsJson); }
        catch { }
    }
    return new AdminLicenseView(l.Id, l.Licensee, l.Product, l.Tier, l.Seats, used, l.ExpiryUtc?.ToString("O"),
        l.Revoked, l.Trial, l.CreatedAt.ToString("O"), l.ContactEmail, l.Notes, l.OrderRef, l.ResellerId,
        entitlements, l.CoverageConfigured, l.CoverageMode, l.CoverageSupportUntilUtc?.ToString("O"));
}

static IResult ActivationResult(ActivationOutcome o, string lease, string? coverageBlock = null, CoverageDecisionDto? coverage = null) =>
    Results.Ok(new ActivateResponse(o.Status, o.Seats, o.Used, Summarize(o.License), lease, coverageBlock, coverage));

// The 24 random bytes become 48 lowercase hex characters after the "whsec_" prefix, 54 characters
// in all.
static string NewWebhookSecret() =>
    "whsec_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

static string TenantFromHeader(HttpContext ctx)
{
    // A missing or empty X-Tenant header selects "default".
    var tenant = ctx.Request.Headers["X-Tenant"].ToString();
    return !string.IsNullOrEmpty(tenant) ? tenant : "default";
}

static string WorkspaceNameFromEmail(string email)
{
    var at = email.IndexOf('@');
    var local = at > 0 ? email.Substring(0, at) : email;
    var domain = at > 0 ? email.Substring(at + 1) : "";
    var freeMailDomains = new[] { "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "yahoo.com", "icloud.com", "proton.me", "protonmail.com", "aol.com" };
    var labels = domain.Split('.');
    var organisation = labels.Length > 0 && labels[0].Length > 0 ? labels[0] : local;
    var name = (string.IsNullOrEmpty(domain) || Array.IndexOf(freeMailDomains, domain.ToLowerInvariant()) >= 0 ? local : organisation).Trim();
    if (string.IsNullOrEmpty(name)) return "My workspace";
    return char.ToUpperInvariant(name[0]) + name.Substring(1);
}

// Blank input and unparseable input both give null. Values without an offset are taken as UTC, and
// values with an offset are converted to UTC.
static DateTime? ParseOptionalUtc(string? s)
{
    if (string.IsNullOrWhiteSpace(s)) return null;
    return DateTime.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;
}

// Any non-alphanumeric character becomes a dash, then runs are collapsed and the ends trimmed, so
// "Acme, Inc." becomes "acme-inc". Slugs are cut to 40 characters and re-trimmed. An empty result
// becomes "workspace". Non-ASCII letters are kept.
static string Slugify(string? s)
{
    var chars = (s ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
    var slug = new string(chars).Trim('-');
    while (slug.Contains("--")) slug = slug.Replace("--", "-");
    if (slug.Length > 40) slug = slug.Substring(0, 40).Trim('-');
    return !string.IsNullOrEmpty(slug) ? slug : "workspace";
}

// Blank parts are dropped, so ("Windows", null, "2.1") gives "Windows · v2.1". If no part remains,
// the result is null.
static string? DeviceLabel(string? os, string? hostname, string? appVersion)
{
    var parts = new[] { os, hostname, string.IsNullOrWhiteSpace(appVersion) ? null : "v" + appVersion }
        .Where(s => !string.IsNullOrWhiteSpace(s));
    var label = string.Join(" · ", parts);
    return label.Length != 0 ? label : null;
}

// Any read or parse failure, such as malformed JSON or a wrong content type, returns null. A JSON
// body of null also gives null.
static async Task<ActivateRequest?> ReadActivateRequestAsync(HttpContext ctx)
{
    try { return await ctx.Request.ReadFromJsonAsync<ActivateRequest>(); }
    catch { return null; }
}

// Allows any origin for POST and preflight requests that carry only a content-type header, and
// forbids caching the response.
static void ApplyCorsHeaders(HttpContext ctx)
{
    var headers = ctx.Response.Headers;
    headers["Access-Control-Allow-Origin"] = "*";
    headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
    headers["Access-Control-Allow-Headers"] = "content-type";
    headers["Cache-Control"] = "no-store";
}

// Missing licenses and grants map to 404 and conflicts to 409. Every other coverage error maps to
// 400.
static IResult CoverageErrorResult(CoverageException e) => e.Error switch
{
    CoverageError.LicenseNotFound => Results.NotFound(new { error = e.Message }),
    CoverageError.GrantNotFound => Results.NotFound(new { error = e.Message }),
    CoverageError.Conflict => Results.Conflict(new { error = e.Message }),
    _ => Results.BadRequest(new { error = e.Message }),
};

// The balance is computed by the caller. Dates use the round-trip "O" format.
static CreditPoolView ToPoolView(CreditPool p, long balance) =>
    new(p.Id.ToString(), p.LicenseId, p.Product, p.Name, p.Unit, p.Toppable, p.Rollover, p.ResetCadence,
        p.ExpiryUtc?.ToString("O"), p.LicenseExpiryInvalidates, p.OveragePolicy, p.LowThreshold, balance,
        p.CreatedAt.ToString("O"), p.BurnOrder);

// Only POST counts. The path must start with "/admin/" and either equal one of the three
// collection paths or end with one of the four action suffixes. "/admin/licenses/abc/grant"
// matches, while "/portal/abc/grant" and any GET do not.
static bool PortalIssuePath(PathString path, string method)
{
    if (!HttpMethods.IsPost(method)) return false;
    var value = path.Value ?? "";
    return value.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase) &&
        (value.Equals("/admin/licenses", StringComparison.OrdinalIgnoreCase) ||
         value.Equals("/admin/products", StringComparison.OrdinalIgnoreCase) ||
         value.Equals("/admin/credit-pools", StringComparison.OrdinalIgnoreCase) ||
         value.EndsWith("/grant", StringComparison.OrdinalIgnoreCase) ||
         value.EndsWith("/blocks", StringComparison.OrdinalIgnoreCase) ||
         value.EndsWith("/tiers", StringComparison.OrdinalIgnoreCase) ||
         value.EndsWith("/trial", StringComparison.OrdinalIgnoreCase));
}

// Matches whole paths only, ignoring case, so subpaths such as "/portal/logout" are not included.
static bool IsPublicPath(PathString path)
{
    var value = path.Value ?? "";
    return value.Equals("/health", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/health/ready", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/admin/self-license", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/admin/self-license/instant-trial", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/admin/self-license/use-community", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/admin/self-license/use-trial", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/admin/self-license/apply", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/admin/self-diagnostics", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/dashboard", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/portal", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/platform", StringComparison.OrdinalIgnoreCase) ||
           value.Equals("/branding", StringComparison.OrdinalIgnoreCase);
}

// Requires the trailing slash, so "/portal" itself does not match.
static bool IsPortalPath(PathString path) =>
    (path.Value ?? "").StartsWith("/portal/", StringComparison.OrdinalIgnoreCase);

// Blank input succeeds with a null value and only unparseable text returns false, which lets
// callers tell "not given" apart from "invalid".
static bool TryParseOptionalUtc(string? s, out DateTime? value)
{
    value = null;
    if (string.IsNullOrWhiteSpace(s)) return true;
    if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
    {
        value = parsed;
        return true;
    }
    return false;
}

// Malformed JSON throws here rather than being swallowed. A JSON null becomes an empty dictionary.
static Dictionary<string, string> ParseEntitlements(string? j)
{
    if (string.IsNullOrEmpty(j)) return new Dictionary<string, string>();
    return JsonSerializer.Deserialize<Dictionary<string, string>>(j) ?? new Dictionary<string, string>();
}

// Blank or malformed policy JSON both give null.
static CoveragePolicyInput? ParseCoveragePolicy(string? j)
{
    if (string.IsNullOrEmpty(j)) return null;
    try { return JsonSerializer.Deserialize<CoveragePolicyInput>(j); }
    catch { return null; }
}

// A null or unparseable string gives null, with the same UTC handling as ParseOptionalUtc.
static DateTime? ParseUtc(string? s) =>
    DateTime.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;

// Grace counts as active alongside Covered.
static bool IsCoverageActive(Valvoria.Coverage.CoverageStatus s) =>
    s == Valvoria.Coverage.CoverageStatus.Covered || s == Valvoria.Coverage.CoverageStatus.Grace;

// A support date becomes one interval with an open start that ends on that calendar date, with the
// time of day dropped. Without a date, the intervals are null. Either way the grant is marked as a
// backfill.
static Valvoria.IssuingService.Coverage.CoverageService.GrantInput BackfillGrant(DateTime? supportUntil)
{
    var intervals = supportUntil.HasValue
        ? new[]
        {
            new Valvoria.Coverage.DateInterval(null,
                new Valvoria.Coverage.CalendarDate(supportUntil.Value.Year, supportUntil.Value.Month, supportUntil.Value.Day))
        }
        : null;
    return new Valvoria.IssuingService.Coverage.CoverageService.GrantInput(null, null, intervals, null,
        Valvoria.Coverage.GrantReason.Backfill, "backfill");
}

// Parses the same way as ParseUtc.
static DateTime? ParseSupportUntilUtc(string? s) =>
    DateTime.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;

// Features come from FeaturesJson, and blank JSON or JSON null gives an empty list, while
// malformed JSON throws. The two variant fields are included only when includeVariants is set.
static object PlanView(Plan p, bool includeVariants) => new
{
    p.Key,
    p.Name,
    p.Currency,
    p.PriceMonthly,
    p.PriceAnnual,
    p.MaxActiveLicenses,
    p.MaxActiveDevices,
    p.MaxProducts,
    p.CoreTypesOnly,
    p.Sso,
    p.Sla,
    p.WhiteLabel,
    p.EventWebhooksEnabled,
    p.UsageHistoryRetentionDays,
    p.MaxCreditBlockAmount,
    p.CreditBlockSyncIntervalHours,
    p.SelfServe,
    p.IsPublic,
    p.Highlight,
    p.Tagline,
    p.LimitLabel,
    Features = !string.IsNullOrEmpty(p.FeaturesJson)
        ? JsonSerializer.Deserialize<List<string>>(p.FeaturesJson) ?? new List<string>()
        : new List<string>(),
    LsVariantMonthly = includeVariants ? p.LsVariantMonthly : null,
    LsVariantAnnual = includeVariants ? p.LsVariantAnnual : null,
    p.SortOrder,
};

// Entitlement parse failures are swallowed, as in ToAdminView. ToUniversalTime converts values of
// Local or Unspecified kind from local time and leaves UTC values unchanged.
static LicenseDocument ToLicenseDocument(License l)
{
    Dictionary<string, string>? entitlements = null;
    if (!string.IsNullOrEmpty(l.EntitlementsJson))
    {
        try { entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(l.EntitlementsJson); }
        catch { }
    }
    return new LicenseDocument
    {
        Licensee = l.Licensee,
        ExpiryUtc = l.ExpiryUtc?.ToUniversalTime().ToString("O"),
        Tier = l.Tier,
        Trial = l.Trial,
        Product = l.Product,
        LicenseId = l.Id,
        Entitlements = entitlements,
    };
}

public partial class Program { }
