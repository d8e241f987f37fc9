/*
 * Boots the issuing service as an ASP.NET Core minimal-API host. It reads the port, install
 * identity and database connection from the environment, runs the schema migrations synchronously
 * before the host is built, and registers data, billing, signing, rate-limiting and authentication
 * services. After Build it reads the first plan by sort order only to log a warning. It then
 * assembles the middleware in a fixed order: forwarded headers, a per-request CSP nonce, response
 * security headers, an optional IP guard, static files, antiforgery, rate limiting, authentication
 * and authorization. Endpoints cover health, an embedder snooze switch, the index page, instance
 * identity, the product and tier catalog, and the admin surface for listing, issuing, revoking,
 * reinstating and deleting licenses and attaching coverage grants.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Api;
using Valvoria.IssuingService.Auth;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Entitlement;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Security;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.Threading.RateLimiting;

var builder = WebApplication.CreateBuilder(args);

// Bind PORT env variable to Kestrel (default: 5000)
var port = int.TryParse(Environment.GetEnvironmentVariable("PORT"), out var p) ? p : 5000;
// A PORT value that is missing or not an integer falls back to 5000. The listener is plain HTTP on
// every interface, and HTTPS state seen by later middleware comes from X-Forwarded-Proto via
// UseForwardedHeaders.
builder.WebHost.UseUrls($"http://0.0.0.0:{port}");

// Windows Service host (NSSM or native). Inert under systemd/Docker.
if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
    builder.Host.UseWindowsService();

// Install identity — generated + persisted on first boot, read from env in Docker.
var dataRoot = Path.Combine(AppContext.BaseDirectory, "data");
// Loaded before any service is registered because its InstanceId feeds the core migration runner
// and its PublicKey is registered as a singleton further down.
var identity = InstanceIdentity.LoadOrCreate(dataRoot);
// Only the text "true", ignoring case and surrounding whitespace, enables the flag; unset or any
// other value leaves it false. In this code the flag only drives the startup warning.
var allowLegacy = (Environment.GetEnvironmentVariable("ALLOW_LEGACY_LICENSES") ?? "false")
    .Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
if (allowLegacy)
    Console.WriteLine("[issuing] legacy V1 signed licenses are accepted on /activate. " +
                      "They are UNREVOCABLE once issued — enable only for a migration window.");
builder.Services.AddSingleton(identity);

builder.Services.AddProblemDetails();
// Antiforgery tokens are read from the X-CSRF-Token header. The cookie is HttpOnly and
// SameSite=Strict, and SameAsRequest marks it Secure only when the request itself is HTTPS, which
// behind a proxy follows the forwarded scheme.
builder.Services.AddAntiforgery(options =>
{
    options.HeaderName = "X-CSRF-Token";
    options.Cookie.Name = "__valvoria-csrf";
    options.Cookie.HttpOnly = true;
    options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    options.Cookie.SameSite = SameSiteMode.Strict;
});
builder.Services.ConfigureHttpJsonOptions(options =>
{
    // Enums in minimal-API JSON are written as camelCase strings, and because integer values are
    // disallowed, a request that sends an enum as a number fails to bind.
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false));
});

// Database — required, PostgreSQL
var connectionString = Environment.GetEnvironmentVariable("DATABASE_URL")
    ?? Environment.GetEnvironmentVariable("CONNECTIONSTRINGS__DEFAULT")
    ?? Environment.GetEnvironmentVariable("CONNECTION_STRING")
    ?? builder.Configuration.GetConnectionString("Default");
// The first non-null source wins, so an environment variable set to an empty string stops the ??
// chain and lands on this exception even when a later source holds a value.
if (string.IsNullOrWhiteSpace(connectionString))
    throw new InvalidOperationException("DATABASE_URL (or ConnectionStrings__Default / CONNECTION_STRING) is required for Valvoria IssuingService");

// Each command times out after 30 seconds; sensitive-data logging and detailed errors are both
// off, so parameter values and column-level error detail stay out of EF Core logs.
builder.Services.AddDbContext<ValvoriaDb>(o =>
    o.UseNpgsql(connectionString, npg => npg.CommandTimeout(30))
     .EnableSensitiveDataLogging(false)
     .EnableDetailedErrors(false));

// Schema — core + billing migrations run in order on every boot (each is
// idempotent; a no-op on an up-to-date database).
MigrationRunner.Run(connectionString, identity.InstanceId);
// These follow the core runner, which also receives the instance id, and all run against the raw
// connection string before Build, so the schema exists before the first scoped database context is
// used for the default-plan query.
BillingMigrationRunner.Run(connectionString);
BillingProvisioningMigration.Run(connectionString);

// Single vocabulary — issuer + validator share one System.Text.Json config.
builder.Services.AddSingleton(exchange.LicenseCanonical.SerializerOptions);

// Services
builder.Services.AddSingleton<AppState>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<TenantContextAccessor>();
// The public key is registered as its own singleton in addition to the identity object, so
// handlers can inject either one.
builder.Services.AddSingleton(identity.PublicKey);
builder.Services.AddSingleton(EmailService.FromEnvironment());

// Transactional plane (billing) — subscriptions, entitlement, webhooks.
builder.Services.AddSingleton(BillingConfig.FromEnvironment());
// Plain IHttpClientFactory support; the typed PublicApiClient registered below gets its own
// configured client.
builder.Services.AddHttpClient();
builder.Services.AddScoped<CurrentBillingOptions>();
builder.Services.AddScoped<LevelSource>();
builder.Services.AddScoped<WebhookIdempotency>();
builder.Services.AddScoped<PaddleApi>();
builder.Services.AddScoped<Billing>();
// These background workers are started by the host when app.Run is called, and they run alongside
// request handling.
builder.Services.AddHostedService<DunningWorker>();
builder.Services.AddHostedService<SchedulerWorker>();
builder.Services.AddHostedService<InstanceHeartbeatWorker>();
// The base address comes from BillingConfig.PublicApiUrl, or a built-in default when it is null.
// Trailing slashes are trimmed and exactly one is appended, so relative request paths combine
// under the base path instead of replacing its last segment.
builder.Services.AddHttpClient<exchange.PublicApiClient>((sp, c) =>
{
    var cfg = sp.GetRequiredService<BillingConfig>();
    c.BaseAddress = new Uri((cfg.PublicApiUrl ?? "https://api.licensing.example").TrimEnd('/') + "/");
    c.Timeout = TimeSpan.FromSeconds(30);
});
builder.Services.AddScoped<ApiKeyAuth>();
builder.Services.AddScoped<LicenseSigner>();
builder.Services.AddScoped<AuditLog>();
builder.Services.AddScoped<CreditLedger>();
builder.Services.AddSingleton<ManagedClusterHelper>();
// All three policies use fixed one-minute windows with QueueLimit 0, so a request past the limit
// is rejected at once instead of waiting. For example, the 11th login request from one address
// within the same window gets 429. The "issue" policy partitions by the api-key claim when
// present, otherwise by address.
builder.Services.AddRateLimiter(options =>
{
    // This is the partition key for the address-based policies. It is the connection's remote
    // address, which UseForwardedHeaders may rewrite from X-Forwarded-For; every request without
    // an address shares one "unknown" bucket.
    static string Bound(HttpContext c) => c.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Rejected requests get 429 and, unless the response has already started, a small JSON error
    // body. Writing a body after the headers were sent would throw, which is why HasStarted is
    // checked.
    options.OnRejected = async (context, ct) =>
    {
        if (!context.HttpContext.Response.HasStarted)
        {
            context.HttpContext.Response.ContentType = "application/json; charset=utf-8";
            await context.HttpContext.Response.WriteAsync(
                JsonSerializer.Serialize(new { error = "Too many requests. Please slow down." }), ct);
        }
    };
    // Login: throttle + backoff, keyed to the real client IP (forwarded) so
    // proxied login attempts don't share one 10/min bucket.
    options.AddPolicy("login", c => RateLimitPartition.GetFixedWindowLimiter(
        Bound(c), _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));
    // OAuth provider start / callback — same bound.
    options.AddPolicy("oauth", c => RateLimitPartition.GetFixedWindowLimiter(
        Bound(c), _ => new FixedWindowRateLimiterOptions { PermitLimit = 20, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));
    // Consented license issuance — per principal (api key / session), 12/min.
    options.AddPolicy("issue", c => RateLimitPartition.GetFixedWindowLimiter(
        c.User.FindFirstValue("valvoria:api_key") ?? Bound(c),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 12, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));
});
builder.Services.AddHostedService<LicenseExpiryNotifier>();
builder.Services.AddHostedService<ReportsSchedulerWorker>();
builder.Services.AddSingleton<alert.AlertEcho>();
builder.Services.AddHostedService<alert.AlertWorker>();
// Sets the custom handler as the default scheme, so UseAuthentication runs it for every request
// and fills HttpContext.User for later authorization checks.
builder.Services.AddAuthentication(options => options.DefaultScheme = ValvoriaAuth.Scheme)
    .AddScheme<ValvoriaAuthOptions, ValvoriaAuthHandler>(ValvoriaAuth.Scheme, _ => { });
builder.Services.AddAuthorization();

var app = builder.Build();

// Treats the plan with the lowest SortOrder as the default and loads only the four projected
// fields. The scope created here serves just this one startup query.
var defaultPlan = await app.Services.CreateScope().ServiceProvider
    .GetRequiredService<ValvoriaDb>().Plans.OrderBy(p => p.SortOrder)
    .Select(p => new { p.ShowCredits, p.IncludedCredits, p.Levels, p.Key })
    .FirstOrDefaultAsync();
// A plan counts as credit-based if it shows credits or includes any. For example, ShowCredits
// false with IncludedCredits 50 gives true. With no plans at all the result is false.
bool creditModel = defaultPlan != null
    ? (defaultPlan.ShowCredits || defaultPlan.IncludedCredits > 0)
    : false;
// This is a warning only: startup continues even when a credit-based default plan has no level
// rows.
if (creditModel && defaultPlan != null && !defaultPlan.Levels.Any())
{
    app.Logger.LogWarning("Credit markers on plan '{plan}' but no Plan_Levels " +
        "rows — permissions fallback to the permissive open default until " +
        "set.", defaultPlan.Key);
}

// Proxy-ready: behind a reverse proxy the request scheme/IP arrive via
// X-Forwarded-* — this makes OAuth redirect_uri and rate limiting correct.
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor
        | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto
        | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedHost
});

// Must run before the header middleware below, which reads this nonce from HttpContext.Items to
// build the script-src directive. Page scripts only execute if they carry the same nonce.
app.Use(async (context, next) =>
{
    context.Items[ValvoriaAuth.NonceItem] = CspNonce.New();
    await next();
});
// All headers are set before next is awaited, while the response has not started; headers added
// after the endpoint wrote its body would not be sent.
app.Use(async (context, next) =>
{
    var headers = context.Response.Headers;
    // Pages get a CSP with the per-request nonce; API responses stay clean.
    var endpoint = context.GetEndpoint();
    // Controller-based endpoints count as API. When routing has selected no endpoint, the metadata
    // check yields false and the path checks decide.
    var isApiEndpoint = endpoint?.Metadata?.GetMetadata<Microsoft.AspNetCore.Mvc.ControllerAttribute>() != null;
    var path = context.Request.Path.Value ?? "";
    // A request is a page only if no exclusion applies: it is not a controller endpoint, not
    // health or a favicon, not under the API, client API, webhook, health or alert prefixes, and
    // has no "json" in Accept. For example, GET /settings with Accept text/html is a page, but the
    // same path with Accept application/json is not.
    var isPage = !isApiEndpoint && path != "/health" && path != "/favicon.svg" && path != "/favicon.ico"
                 && !path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                 && !path.StartsWith("/clientapi", StringComparison.OrdinalIgnoreCase)
                 && !path.StartsWith("/webhooks", StringComparison.OrdinalIgnoreCase)
                 && !path.StartsWith("/health", StringComparison.OrdinalIgnoreCase)
                 && !path.StartsWith("/alert", StringComparison.OrdinalIgnoreCase)
                 && !context.Request.Headers.Accept.ToString().Contains("json", StringComparison.OrdinalIgnoreCase);
    if (isPage)
    {
        // Uses an empty string instead of throwing if the item is absent.
        var nonce = context.Items[ValvoriaAuth.NonceItem] as string ?? "";
        // The policy lets Paddle's CDN and checkout hosts load images, open connections and appear
        // in frames. Styles may be inline, but scripts must be same-origin or carry the nonce.
        headers["Content-Security-Policy"] =
            "default-src 'self'; base-uri 'self'; frame-ancestors *; form-action 'self'; " +
            "img-src 'self' https://cdn.paddle.com data:; script-src 'self' 'nonce-" + nonce + "'; " +
            "style-src 'self' 'unsafe-inline'; connect-src 'self' https://cdn.paddle.com " +
            "https://sandbox-checkout.paddle.com https://checkout.paddle.com; frame-src https://buy.paddle.com " +
            "https://sandbox-checkout.paddle.com https://checkout.paddle.com; object-src 'none'";
    }
    headers["X-Content-Type-Options"] = "nosniff";
    headers["X-Frame-Options"] = "DENY";
    // Caches never store pages; other responses may be stored but must be revalidated before
    // reuse.
    headers["Cache-Control"] = isPage ? "no-store" : "no-cache";
    // HSTS is sent only on HTTPS requests, since browsers ignore it over plain HTTP. Behind a
    // proxy, IsHttps reflects the forwarded scheme.
    if (context.Request.IsHttps)
        headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";

    // Grandfathering support: bound versioned read responses stamp expiry headers.
    context.Features.Get<BoundCapture>()?.Stamp(headers);

    // Version/distribution provenance.
    headers["Valvoria-Version"] = ValvoriaVersion.Current;
    headers["Valvoria-Node"] = Environment.MachineName;
    // Entitlement headers are added only on controller endpoints. With no EntitlementTruth feature
    // on the context at this point, the truth header is "n/a". Otherwise it is the source plus the
    // owner-credited flag, for example "<source>; owner-credited: no". The level header is added
    // only when a level key is set.
    if (isApiEndpoint)
    {
        var truth = context.Features.Get<EntitlementTruth>();
        headers["Valvoria-Truth"] = truth == null
            ? "n/a"
            : (truth.OwnerHasCredited ? $"{truth.Source}; owner-credited: yes"
                                      : $"{truth.Source}; owner-credited: no");
        if (truth?.LevelKey is { } active)
            headers["Valvoria-Level"] = active;
    }
    await next();
});

// When the Paddle guard is active, in-scope requests must come from an
// allowlisted Paddle IP.
if (PaddleIpGuard.IsActive(app.Configuration))
{
    // The guard runs only for paths that PaddleIpGuard.InScope accepts, in a branch that rejoins
    // the main pipeline; other paths skip it. Whether the branch exists at all is decided once at
    // startup from configuration.
    app.UseWhen(
        context => PaddleIpGuard.InScope(context.Request.Path),
        inner => inner.UseMiddleware<PaddleIpGuard>());
}

// Sets the .svg mapping explicitly so SVG files are served as image/svg+xml.
var contentTypeProvider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
contentTypeProvider.Mappings[".svg"] = "image/svg+xml";
// Static files sit before antiforgery, rate limiting and authentication, so a request matching a
// file in the web root is answered here without passing through those.
app.UseStaticFiles(new StaticFileOptions { ContentTypeProvider = contentTypeProvider });

app.UseAntiforgery();
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();

// Returns a fixed body without touching the database or any service.
app.MapGet("/health", () => Results.Ok(new
    { status = "healthy", service = "IssuingService" }));

// Embedder snooze handshake: GET returns {snoozed, block}; POST {seconds}
// sets it, POST {seconds:0} clears it (owner "wake").
app.MapGet("/alert/license-snooze", (AppState state) => Results.Ok(new
{
    snoozed = state.EmbedderSnoozedNow(),
    block = state.EmbedderState?.Block ?? state.EmbedderSnoozedUntil.HasValue,
    reason = state.EmbedderState?.Reason,
}));
// The raw body is read as a JsonElement. A missing "seconds" property gives 0, the clear value. A
// non-integer value makes GetInt32 throw, and malformed JSON fails during deserialization.
// Antiforgery is disabled for this route, so callers do not need the CSRF header.
app.MapPost("/alert/license-snooze", async (HttpRequest req, AppState state) =>
{
    var body = await System.Text.Json.JsonSerializer.DeserializeAsync<System.Text.Json.JsonElement>(req.Body);
    int sec = body.TryGetProperty("seconds", out var s) ? s.GetInt32() : 0;
    state.SetEmbedderSnooze(sec);
    return Results.Ok(new { snoozed = state.EmbedderSnoozedNow() });
}).DisableAntiforgery();

// Both favicon routes serve the same SVG file, so .ico requests receive SVG content.
app.MapGet("/favicon.ico", () => Results.File(
    Path.Combine(app.Environment.WebRootPath, "favicon.svg"), "image/svg+xml"));

app.MapGet("/favicon.svg", () => Results.File(
    Path.Combine(app.Environment.WebRootPath, "favicon.svg"), "image/svg+xml"));

// lang is an optional query value. NearestSupported maps it to a supported culture name, which is
// applied to the current culture, the UI culture and UiText.Culture before the page is read.
app.MapGet("/", (string? lang = null) =>
{
    var page = Path.Combine(app.Environment.WebRootPath, "index.html");
    // Returns 404 when the web root has no index.html.
    if (!System.IO.File.Exists(page))
        return Results.NotFound();

    var culture = CultureInfo.CreateSpecificCulture(exchange.UiText.NearestSupported(lang));
    CultureInfo.CurrentCulture = culture;
    CultureInfo.CurrentUICulture = culture;
    exchange.UiText.Culture.Value = culture;

    // The file is read from disk on every request and returned unchanged as UTF-8 HTML.
    return Results.Content(System.IO.File.ReadAllText(page), "text/html; charset=utf-8");
});

// ---- Instance identity ----
app.MapGet("/api/v1/instance", (InstanceIdentity inst, TenantContextAccessor accessor) =>
{
    // Without an effective tenant scope, the control scope is reported, so this endpoint still
    // answers.
    var scope = accessor.EffectiveScope ?? ApiScope.Control();
    // Re-reads the environment variable on each request and compares it untrimmed, independently
    // of the startup flag.
    bool legacy = string.Equals(
        Environment.GetEnvironmentVariable("ALLOW_LEGACY_LICENSES"), "true",
        StringComparison.OrdinalIgnoreCase);
    // tenant prefers the scope's account key and otherwise formats ServerId with the "N" format
    // string.
    return Results.Ok(new
    {
        instanceId = inst.InstanceId,
        publicKey = inst.PublicKey,
        tenant = scope.AccountKey ?? scope.ServerId.ToString("N"),
        applicationKey = scope.ApplicationKey,
        protocol = 2,          // bound protocol (v1 remains for old SDKs)
        legacyUnbound = legacy // if true, pre-upgrade V1 licenses can never be revoked
    });
});

// ---- Product Catalog (Database) ----
var productGroup = app.MapGroup("/api/v1/products")
    .RequireAuthorization(ValvoriaAuth.CapabilityPolicy(Capability.Manage))
    .RequireRateLimiting("issue");

// GET /products
productGroup.MapGet("/", async (ValvoriaDb db, IState state) =>
{
    // Like every route in this group, this one requires the Manage capability and is limited by
    // the "issue" policy. It loads all product rows visible to the context, ordered by name, and
    // deserializes each PinsJson in memory; a null PinsJson gives null pins.
    var productsList = await db.Products.OrderBy(p => p.Name).ToListAsync();
    var result = productsList.Select(p => new
    {
        id = p.Id,
        slug = p.Slug,
        name = p.Name,
        description = p.Description,
        icon = p.Icon,
        identifier = p.Identifier,
        tenantId = p.TenantId,
        pins = p.PinsJson != null ? JsonSerializer.Deserialize<Dictionary<string, string?>>(p.PinsJson) : null,
        createdAt = p.CreatedAt,
        updatedAt = p.UpdatedAt
    });
    return Results.Ok(result);
});

// POST /products
productGroup.MapPost("/", async (ValvoriaDb db, IState state, HttpRequest req, ApiScope who) =>
{
    // Community-blocked instances get 402 before the body is read.
    if (await state.BlockedForCommunity(db, "product.create")) return Results.StatusCode(402);
    var body = await req.ReadFromJsonAsync<ProductRequest>();
    if (body == null || string.IsNullOrWhiteSpace(body.Name))
        return Results.BadRequest(new { error = "Product name is required." });

    // A supplied slug is used exactly as sent; only a missing or blank slug is generated from the
    // name.
    var slug = string.IsNullOrWhiteSpace(body.Slug) ? GenerateSlug(body.Name) : body.Slug;

    // Slug uniqueness is checked per tenant, so two tenants may hold the same slug.
    var existing = await db.Products.FirstOrDefaultAsync(p => p.TenantId == who.TenantId && p.Slug == slug);
    if (existing != null)
        return Results.Conflict(new { error = $"Product with slug '{slug}' already exists." });

    // The name is trimmed; description, icon and identifier are stored as sent, and pins are kept
    // as serialized JSON or null.
    var profile = new Product
    {
        TenantId = who.TenantId,
        Slug = slug,
        Name = body.Name.Trim(),
        Description = body.Description,
        Icon = body.Icon,
        Identifier = body.Identifier,
        PinsJson = body.Pins != null ? JsonSerializer.Serialize(body.Pins) : null
    };

    db.Products.Add(profile);
    await db.SaveChangesAsync();
    // The Location header uses the slug, and the body echoes the request's pins instead of
    // reparsing PinsJson.
    return Results.Created($"/api/v1/products/{slug}", new
    {
        id = profile.Id,
        slug = profile.Slug,
        name = profile.Name,
        description = profile.Description,
        icon = profile.Icon,
        identifier = profile.Identifier,
        pins = body.Pins,
        createdAt = profile.CreatedAt
    });
});

// Entitlement bundles — reusable templates. Tiers are a property OF the product.
var tierGroup = app.MapGroup("/api/v1/products/{productSlug}/tiers")
    .RequireAuthorization(ValvoriaAuth.CapabilityPolicy(Capability.Manage));

// GET /products/{slug}/tiers
tierGroup.MapGet("/", async (string productSlug, ValvoriaDb db, ApiScope who, IState state) =>
{
    // Tiers are tied to a product by its slug string, not its id. A missing product gives 404
    // before any tier is queried.
    var product = await db.Products.FirstOrDefaultAsync(p => p.Slug == productSlug);    if (product == null)
        return Results.NotFound(new { error = $"Product '{productSlug}' not found." });

    // Lists tiers for that slug ordered by name, then deserializes each entitlement map in memory.
    var tiersList = await db.ProductTiers.Where(t => t.Product == productSlug).OrderBy(t => t.Name).ToListAsync();
    var result = tiersList.Select(t => new
    {
        id = t.Id,
        name = t.Name,
        product = t.Product,
        description = t.Description,
        entitlements = t.EntitlementsJson != null ? JsonSerializer.Deserialize<Dictionary<string, string>>(t.EntitlementsJson) : null,
        tenantId = t.TenantId,
        seats = t.Seats
    });
    return Results.Ok(result);
});

// POST /products/{slug}/tiers
tierGroup.MapPost("/", async (string productSlug, ValvoriaDb db, HttpRequest req, ApiScope who) =>
{
    var product = await db.Products.FirstOrDefaultAsync(p => p.Slug == productSlug);    if (product == null)
        return Results.NotFound(new { error = $"Product '{productSlug}' not found." });

    var body = await req.ReadFromJsonAsync<TierRequest>();
    if (body == null || string.IsNullOrWhiteSpace(body.Name))
        return Results.BadRequest(new { error = "Entitlement name is required." });

    // The duplicate check is per tenant, product slug and name, and a match returns 409.
    var existing = await db.ProductTiers.FirstOrDefaultAsync(t => t.TenantId ==who.TenantId && t.Product == productSlug && t.Name == body.Name);
    if (existing != null)
        return Results.Conflict(new { error = $"Entitlement '{body.Name}' already exists for product '{productSlug}'." });

    // Seats default to 1 when omitted, and entitlements are stored as JSON or null.
    var tier = new ProductTier
    {
        TenantId = who.TenantId,
        Name = body.Name.Trim(),
        Product = productSlug,
        Description = body.Description,
        EntitlementsJson = body.Entitlements != null ? JsonSerializer.Serialize(body.Entitlements) : null,
        Seats = body.Seats ?? 1
    };

    db.ProductTiers.Add(tier);
    await db.SaveChangesAsync();
    return Results.Created($"/api/v1/products/{productSlug}/tiers/{tier.Id}", new
    {
        id = tier.Id,
        name = tier.Name,
        product = tier.Product,
        description = tier.Description,
        entitlements = body.Entitlements,
        seats = tier.Seats
    });
});

// GET /products/{slug}/tiers/{id}
tierGroup.MapGet("/{id}", async (string productSlug, string id, ValvoriaDb db, ApiScope who) =>
{
    // The lookup matches both id and product slug, so an existing id under a different product
    // returns 404.
    var tier = await db.ProductTiers.FirstOrDefaultAsync(t => t.Id == id && t.Product == productSlug);    if (tier == null)
        return Results.NotFound(new { error = $"Entitlement '{id}' not found." });

    return Results.Ok(new
    {
        id = tier.Id,
        name = tier.Name,
        product = tier.Product,
        description = tier.Description,
        entitlements = tier.EntitlementsJson != null ? JsonSerializer.Deserialize<Dictionary<string, string>>(tier.EntitlementsJson) : null,
        seats = tier.Seats
    });
});

// PATCH /products/{slug}/tiers/{id}
tierGroup.MapPatch("/{id}", async (string productSlug, string id, ValvoriaDb db, HttpRequest req, ApiScope who) =>
{
    var tier = await db.ProductTiers.FirstOrDefaultAsync(t => t.Id == id && t.Product == productSlug);
    if (tier == null)
        return Results.NotFound(new { error = $"Entitlement '{id}' not found." });

    var body = await req.ReadFromJsonAsync<TierRequest>();
    if (body == null)
        return Results.BadRequest(new { error = "Request body is required." });

    // This is a partial update. A blank name is ignored, and a null description or entitlement map
    // leaves the stored value alone, while an empty description string does overwrite it. A sent
    // entitlement map replaces the stored one entirely instead of merging.
    if (!string.IsNullOrWhiteSpace(body.Name))
        tier.Name = body.Name.Trim();
    if (body.Description != null)
        tier.Description = body.Description;
    if (body.Entitlements != null)
        tier.EntitlementsJson = JsonSerializer.Serialize(body.Entitlements);
    // Seats change only when a value is sent, and any sent value, 0 included, is stored.
    if (body.Seats.HasValue)
        tier.Seats = body.Seats.Value;

    await db.SaveChangesAsync();
    return Results.Ok(new
    {
        id = tier.Id,
        name = tier.Name,
        product = tier.Product,
        description = tier.Description,
        entitlements = tier.EntitlementsJson != null ? JsonSerializer.Deserialize<Dictionary<string, string>>(tier.EntitlementsJson) : null,
        seats = tier.Seats
    });
});

// DELETE /products/{slug}/tiers/{id}
tierGroup.MapDelete("/{id}", async (string productSlug, string id, ValvoriaDb db, ApiScope who) =>
{
    var tier = await db.ProductTiers.FirstOrDefaultAsync(t => t.Id == id && t.Product == productSlug);
    if (tier == null)
        return Results.NotFound(new { error = $"Entitlement '{id}' not found." });

    // Removes the tier row and answers 204 with no body.
    db.ProductTiers.Remove(tier);
    await db.SaveChangesAsync();
    return Results.NoContent();
});

// ---- Admin API (issuing) ----
var adminGroup = app.MapGroup("/admin");

// GET /admin/licenses?q=&state=&product=&credits=&since=&until=&page=
// Server-side filter/sort over the whole set. state is the status the UI
// renders: valid | expiring soon | expired | revoked | attention.
adminGroup.MapGet("/licenses", async (ValvoriaDb db, ApiScope who, HttpRequest req,
    string? q, string? state, string? product, string? qstate, string? credits, DateTime? since, DateTime? until) =>
{
    // Every date comparison below uses this same now and a soon seven days ahead. That keeps the
    // state filter, the attention filter, the sort rank and the status column consistent within
    // one request.
    var now = DateTime.UtcNow;
    var soon = now.AddDays(7);

    // Credit balances of this tenant's accounts, keyed by account.
    var tenantCrIndex = db.Database
        .SqlQueryRaw<AggRow>(AccountBalanceSql.AllAccrualRowsFor(who.TenantId))
        .ToDictionary(a => a.Account, a => a.Balance);
    // The balance index above is built eagerly with ToDictionary, keyed by account strings of the
    // form "<licenseId>:R" and "<licenseId>:E" as the credit lens reads them. q2 starts as the
    // license query that each optional parameter narrows.
    var q2 = db.Licenses.AsQueryable();
    if (!string.IsNullOrWhiteSpace(q))
    {
        // The search term is lower-cased and matched as a substring against id, product, licensee,
        // tier, notes, and any linked customer's display name or email.
        var term = q.Trim().ToLower();
        q2 = q2.Where(l => l.Id.ToLower().Contains(term) || l.Product.ToLower().Contains(term)
                         || l.Licensee.ToLower().Contains(term) || l.Tier.ToLower().Contains(term)
                         || (l.Notes != null && l.Notes.ToLower().Contains(term))
                         || db.LicenseCustomers
                              .Where(c => c.LicenseId == l.Id && (
                                  (c.Customer != null && c.Customer.DisplayName.ToLower().Contains(term)) ||
                                  (c.Customer != null && c.Customer.Email != null && c.Customer.Email.ToLower().Contains(term))))
                              .Any());
    }
    if (!string.IsNullOrWhiteSpace(product))
        q2 = q2.Where(l => l.Product == product);
    // Take now as day 0. An expiry on day 3 is "expiring soon", day 10 is "valid", and day -1 is
    // "expired"; revoked wins over any expiry. "attention" and unknown values pass through here.
    q2 = state switch
    {
        "valid"          => q2.Where(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > soon)),
        "expiring soon"  => q2.Where(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= soon),
        "expired"        => q2.Where(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc <= now),
        "revoked"        => q2.Where(l => l.Revoked),
        _                => q2
    };
    if (since.HasValue) q2 = q2.Where(l => l.CreatedAt >= since.Value);
    if (until.HasValue) q2 = q2.Where(l => l.CreatedAt <= until.Value);

    // Credit lens: filters on each license's reserved and earned balances.
    string? creditsLens = null;
    // An empty value or "any" skips the credit lens.
    if (!string.IsNullOrEmpty(credits) && credits != "any")
    {
        // When the tenant has no balances, every lens value, unknown ones included, yields an
        // empty result while creditsLens still echoes the requested lens.
        if (!tenantCrIndex.Any())
        {
            // No licence carries balances — nothing to compare against.
            // Return empty with the lens acknowledged.
            creditsLens = credits;
            q2 = q2.Where(_ => false);
        }
        else
        {
            creditsLens = credits;
            // Missing accounts count as 0. reserve keeps licenses whose R balance is negative,
            // zero keeps those where R plus E is 0, and overdraft keeps those where R plus E is
            // positive. For example, R = -5 and E = 8 give 0 - 3 = -3, so the license matches
            // overdraft and also reserve.
            q2 = credits switch
            {
                "credits-reserve"  => q2.Where(l => (0 - (tenantCrIndex.ContainsKey(l.Id + ":R") ? tenantCrIndex[l.Id + ":R"] : 0)) > 0),
                "credits-zero"     => q2.Where(l => ((0 - ((tenantCrIndex.ContainsKey(l.Id + ":R") ? tenantCrIndex[l.Id + ":R"] : 0) +
                                        (tenantCrIndex.ContainsKey(l.Id + ":E") ? tenantCrIndex[l.Id + ":E"] : 0)))) == 0),
                "credits-overdraft" => q2.Where(l => ((0 - ((tenantCrIndex.ContainsKey(l.Id + ":R") ? tenantCrIndex[l.Id + ":R"] : 0) +
                                        (tenantCrIndex.ContainsKey(l.Id + ":E") ? tenantCrIndex[l.Id + ":E"] : 0)))) < 0),
                _ => q2
            };
        }
    }

    // attention keeps licenses that are revoked, expired or expiring, plus any with a contact
    // email or notes. Because the state switch passed "attention" through, this is its only state
    // filter.
    if (state == "attention")
        q2 = q2.Where(l => (l.Revoked || (l.ExpiryUtc != null && l.ExpiryUtc <= soon)
                            || l.ContactEmail != null || l.Notes != null));

    // Valid-status → rank 0, else 1; then expiry (nulls last), newest first.
    q2 = q2.OrderBy(l => l.Revoked ? 1 : ((l.ExpiryUtc == null || l.ExpiryUtc > soon) ? 0 : 1))
           .ThenBy(l => l.ExpiryUtc == null)
           .ThenByDescending(l => l.ExpiryUtc)
           .ThenByDescending(l => l.CreatedAt);

    // The ordering above puts valid licenses first, then those with an expiry ahead of those
    // without, latest expiry first, then newest created. Pages hold 50 rows and are zero-based.
    // page is read from the raw query string; a negative value becomes 0 and a non-integer leaves
    // 0. For example, page=2 skips 100 rows.
    const int pageSize = 50;
    int page = 0;
    if (int.TryParse(req.Query["page"].ToString(), out var rawPage))
        page = Math.Max(0, rawPage);
    // total counts the whole filtered set before paging, so the client can compute the page count.
    var total = await q2.CountAsync();
    // status is computed in the query with the same thresholds as the state filter, with revoked
    // checked first.
    var all = await q2.Skip(page * pageSize).Take(pageSize).Select(l => new
    {
        l.Id, l.Licensee, l.Product, l.Tier, l.Seats, l.Trial,
        l.TrustedTimeRequired, l.IssuedAt, l.ExpiryUtc, l.Revoked, l.CreatedAt,
        l.PaymentStatus, l.GraceUntilUtc, l.FederationSyncLaggingSince,
        status = l.Revoked ? "revoked" : (l.ExpiryUtc != null && l.ExpiryUtc <= now) ? "expired"
               : (l.ExpiryUtc != null && l.ExpiryUtc <= soon) ? "expiring soon" : "valid"
    }).ToListAsync();
    var ids = all.Select(l => l.Id).ToList();
    // Customers and contacts for the page are fetched with one query each for all ids, then
    // matched to licenses in memory. Contacts are limited to the caller's tenant.
    var customersByLicense = await db.LicenseCustomers
        .Where(c => ids.Contains(c.LicenseId) && c.Customer != null)
        .Join(db.Customers, c => c.CustomerId, k => k.Id, (c, k) => new
        {
            c.LicenseId,
            c.CustomerId,
            k.DisplayName,
            k.Email,
            k.AccountId
        }).ToListAsync();
    var contactsByLicense = await db.LicenseContacts
        .Where(c => ids.Contains(c.LicenseId))
        .Join(db.Contacts.Where(c => c.TenantId == who.TenantId),
              c => c.ContactId, k => k.Id, (c, k) => new { c.LicenseId, k.Id, k.Name, k.Email, k.Role })
        .ToListAsync();
    var results = all.Select(l => new
    {
        l.Id, l.Licensee, l.Product, l.Tier, l.Seats, l.Trial, l.TrustedTimeRequired,
        l.IssuedAt, l.ExpiryUtc, l.Revoked, l.CreatedAt, l.status,
        customers = customersByLicense.Where(c => c.LicenseId == l.Id)
                         .Select(c => new { c.CustomerId, c.DisplayName, c.Email, c.AccountId }),
        contacts = contactsByLicense.Where(c => c.LicenseId == l.Id)
                       .Select(c => new { c.Id, c.Name, c.Email, c.Role }),
        pastDue = l.PaymentStatus == GracePolicy.PastDue,
        graceUntilUtc = l.GraceUntilUtc,
        federationSyncLagging = l.FederationSyncLaggingSince != null
    });
            // failureReason is the detail of the tenant's most recent "license.failed" audit, by
            // highest audit id, or null when there is none.
            return Results.Ok(new { licenses = results, total, page, pageSize, creditsLens, failureReason = await db.Audits.Where(a => a.TenantId == who.TenantId && a.Kind == "license.failed").OrderByDescending(a => a.Id).Select(a => a.Detail).FirstOrDefaultAsync() });
});

// GET /admin/customers?q=&page=
// Searchable by email, name or account, paged (100 per page).
adminGroup.MapGet("/customers", async (ValvoriaDb db, ApiScope who, string? q, int? page) =>
{
    // Customers are restricted to the caller's tenant, 100 per page.
    const int pageSize = 100;
    var customerQuery = db.Customers.Where(c => c.TenantId == who.TenantId);
    if (!string.IsNullOrWhiteSpace(q))
    {
        var term = q.Trim();
        // Email, display name and account id are joined with spaces and matched case-insensitively
        // as a substring; a null email or account id counts as empty text.
        customerQuery = customerQuery.Where(c =>
            ((c.Email ?? "") + " " + c.DisplayName + " " + (c.AccountId ?? ""))
                .Contains(term, StringComparison.OrdinalIgnoreCase));
    }
    var total = await customerQuery.CountAsync();
    // A null or negative page becomes 0.
    var safePage = Math.Max(0, page ?? 0);
    // Sorted by email, or by display name when email is null. licenseCount and lastLicenseUtc are
    // correlated subqueries over license-customer links, and the date is null for a customer with
    // no links.
    var rows = await customerQuery
        .OrderBy(c => c.Email ?? c.DisplayName)
        .Skip(safePage * pageSize)
        .Take(pageSize)
        .Select(c => new
        {
            c.Id, c.Email, c.DisplayName, c.AccountId,
            licenseCount = db.LicenseCustomers.Count(lc => lc.CustomerId == c.Id),
            lastLicenseUtc = db.LicenseCustomers.Where(lc => lc.CustomerId == c.Id)
                .Max(lc => (DateTime?)lc.CreatedAt)
        })
        .ToListAsync();
            return Results.Ok(new { customers = rows, total, page = safePage, pageSize });
});

// GET /admin/customers/{id} — every license matching this customer's email
// or account key, newest first.
adminGroup.MapGet("/customers/{customerId}", async (string customerId, ValvoriaDb db, ApiScope who) =>
{
    // The customer must belong to the caller's tenant; otherwise the route returns 404 with no
    // body.
    var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId && c.TenantId == who.TenantId);
    if (customer == null) return Results.NotFound();

    var email = customer.Email;
    // A blank account id becomes null, so it never matches licenses whose customer key is empty.
    var accountKey = string.IsNullOrWhiteSpace(customer.AccountId) ? null : customer.AccountId;
    // Licenses match when ContactEmail equals the customer email or CustomerKey equals the account
    // key, within the tenant. Each condition is skipped when its key is null.
    var rows = await (
        from l in db.Licenses
        where (l.TenantId == who.TenantId)
           && ((email != null && l.ContactEmail == email)
            || (accountKey != null && l.CustomerKey == accountKey))
        orderby l.CreatedAt descending
        select new
        {
            l.Id,
            l.Product,
            l.Tier,
            l.Seats,
            l.Licensee,
            customerKey = l.CustomerKey,
            entitlements = l.EntitlementsJson,
            notes = l.Notes,
            issuedAt = l.IssuedAt,
            expiryUtc = l.ExpiryUtc,
            revoked = l.Revoked,
            trial = l.Trial,
            createdAt = l.CreatedAt
        }
    ).ToListAsync();

    // Keys of this customer that appear as a license's customer key.
    var keysUsed = new[] { email, accountKey }
        .Where(k => k != null && rows.Any(l => k == l.customerKey))
        .Distinct()
        .ToArray();

    // keysUsed lists which of the customer's email and account key occur as some license's
    // customer key, once each even if both are equal. For example, account key K1 and a row with
    // customerKey K1 give ["K1"]; rows matched only by email add nothing.
    return Results.Ok(new
    {
        customer.Id,
        customer.Email,
        customer.DisplayName,
        customer.AccountId,
        keysUsed,
        licenses = rows
    });
});

// POST /admin/licenses — issues a license for the caller's tenant. The
// product is created on first use; entitlements come from the request, else
// the product tier, else the tenant's tier template.
adminGroup.MapPost("/licenses", async (CreateLicenseRequest req, HttpContext ctx, string? team, ValvoriaDb db,
    AuditLog audit, CreditLedger credits, SelfLicense self) =>
{
    // Authorization for this route happens inside the handler through AuthorizeAsync with the
    // Manage capability and the optional team. A non-null denied result is returned as-is;
    // otherwise who is the resolved scope.
    var (denied, who) = await AuthorizeAsync(ctx, Capability.Manage, team, db);
    if (denied != null)
        return denied;
    if (string.IsNullOrWhiteSpace(req.Licensee) || string.IsNullOrWhiteSpace(req.Product))
        return Results.BadRequest(new { error = UiMessages.Get("err.licenseFieldsRequired") });

    // Generated ids are "LIC-" plus 20 uppercase hex digits from 10 random bytes; a
    // caller-supplied id is kept exactly as sent.
    var licenseId = string.IsNullOrWhiteSpace(req.Id)
        ? "LIC-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(10))
        : req.Id;
    // IgnoreQueryFilters lets the existence check see rows that global query filters would hide,
    // so an id clash anywhere returns 409.
    if (await db.Licenses.IgnoreQueryFilters().AnyAsync(l => l.Id == licenseId))
        return Results.Conflict(new { error = UiMessages.Format("err.licenseExists", licenseId) });

    // Plan limit on products — only when this issue would add a new product.
    var tenantRow = await db.Tenants.FirstOrDefaultAsync(t => t.Id == who.TenantId);
    // No tenant row or an empty plan key means no plan, and therefore no product limit.
    var plan = string.IsNullOrEmpty(tenantRow?.Plan)
        ? null
        : await db.Plans.FirstOrDefaultAsync(p => p.Key == tenantRow.Plan);
    // The limit applies only when the plan sets MaxProducts and the slug is new for this tenant.
    // For example, with MaxProducts 3 and 3 existing products, a new slug gets 402 while an
    // existing slug passes.
    if (plan?.MaxProducts is int maxProducts
        && !await db.Products.IgnoreQueryFilters().AnyAsync(p => p.TenantId == who.TenantId && p.Slug == req.Product))
    {
        var productCount = await db.Products.IgnoreQueryFilters().CountAsync(p => p.TenantId == who.TenantId);
        if (productCount >= maxProducts)
            return Results.Json(new { error = UiMessages.Format("err.planProductLimit", plan.Name, maxProducts) }, statusCode: 402);
    }

    // Instance-wide cap on active licenses from this installation's own license.
    var slNow = DateTime.UtcNow;
    // When the instance's own license sets a cap, active licenses (not revoked and unexpired at
    // slNow) are counted across all tenants. Reaching the cap returns 402, with wording that
    // depends on whether the instance is in Community mode.
    if (self.State.EffectiveMaxActiveLicenses(slNow) is long maxActive)
    {
        var activeCount = await db.Licenses.IgnoreQueryFilters()
            .CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > slNow));
        if (activeCount >= maxActive)
            return Results.Json(new
            {
                error = self.State.IsCommunityNow(slNow)
                    ? $"The free Community Edition allows up to {maxActive} active licenses. Add a Valvoria license to issue more."
                    : $"This Valvoria instance's license allows up to {maxActive} active licenses. Upgrade your Valvoria edition to issue more."
            }, statusCode: 402);
    }

    // The product is created with its slug as its name and is saved together with the license by
    // the SaveChangesAsync below.
    if (!await db.Products.IgnoreQueryFilters().AnyAsync(p => p.TenantId == who.TenantId && p.Slug == req.Product))
        db.Products.Add(new Product { TenantId = who.TenantId, Slug = req.Product, Name = req.Product });

    DateTime? expiry = null;
    if (!string.IsNullOrEmpty(req.ExpiryUtc))
    {
        // Parsing uses the invariant culture. A value without an offset is taken as UTC, and any
        // offset is converted to UTC; for example, "2030-01-01" becomes midnight UTC. An empty
        // string means no expiry.
        if (!DateTime.TryParse(req.ExpiryUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedExpiry))
            return Results.BadRequest(new { error = UiMessages.Get("err.expiryInvalid") });
        expiry = parsedExpiry;
    }

    // A missing tier name defaults to "pro"; the tier is looked up by tenant, product slug and
    // name.
    var tierName = string.IsNullOrEmpty(req.Tier) ? "pro" : req.Tier;
    var tier = await db.ProductTiers.IgnoreQueryFilters()
        .FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Product == req.Product && t.Name == tierName);
    // Seats are a positive request value, else a positive tier value, else 1; for example, request
    // 0 with tier 5 gives 5. ContactEmail is trimmed and lower-cased, or null when blank.
    var license = new License
    {
        Id = licenseId,
        TenantId = who.TenantId,
        Licensee = req.Licensee,
        Product = req.Product,
        Tier = tierName,
        Seats = req.Seats is > 0 ? req.Seats.Value : (tier?.Seats is > 0 ? tier.Seats : 1),
        ExpiryUtc = expiry,
        Trial = req.Trial,
        Notes = req.Notes,
        ContactEmail = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim().ToLowerInvariant(),
        CreatedAt = DateTime.UtcNow
    };

    var entitlements = req.Entitlements;
    // Entitlements come from a non-empty request map first, then the product tier's JSON, then a
    // tenant tier template with the same name. The template is consulted only when the tier is
    // missing or has no JSON.
    if (entitlements == null || entitlements.Count == 0)
    {
        if (tier != null && !string.IsNullOrEmpty(tier.EntitlementsJson))
        {
            entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(tier.EntitlementsJson);
        }
        else
        {
            var template = await db.TierTemplates.IgnoreQueryFilters()
                .FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Name == tierName);
            if (template != null && !string.IsNullOrEmpty(template.EntitlementsJson))
                entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(template.EntitlementsJson);
        }
    }
    // An empty or missing map is stored as null.
    license.EntitlementsJson = entitlements != null && entitlements.Count > 0 ? JsonSerializer.Serialize(entitlements) : null;

    db.Licenses.Add(license);
    // The license, and any new product row, are persisted before the audit entry and credit
    // seeding run.
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "license.issue", license.Id, $"{license.Product} · {license.Tier} · {license.Seats} seat(s)", true);
    await SeedLicenseCreditsAsync(license, credits, db, DateTime.UtcNow, false);

    // The tier's coverage policy, if any, expands into grants. Best effort:
    // the license is already issued.
    if (!string.IsNullOrEmpty(tier?.CoveragePolicyJson))
    {
        // Preset names match case-insensitively. A null policy or an unknown preset skips
        // coverage, and any exception during expansion is discarded.
        try
        {
            var policyInput = JsonSerializer.Deserialize<CoveragePolicyInput>(tier.CoveragePolicyJson);
            if (policyInput != null && Enum.TryParse<CoveragePreset>(policyInput.Preset, true, out var preset))
            {
                var policy = new CoveragePolicy(preset, policyInput.Major, policyInput.PeriodMonths, policyInput.Channel);
                var coverage = new CoverageService(db);
                // Each expanded grant is appended in the order Expand yields them, based on the
                // current time.
                foreach (var grantInput in CoveragePresets.Expand(policy, DateTime.UtcNow))
                    await coverage.AppendGrantAsync(who.TenantId, license.Id, grantInput);
            }
        }
        catch
        {
        }
    }

    // The Location header matches the GET /admin/licenses/{id} route below.
    return Results.Created("/admin/licenses/" + license.Id, ToAdminView(license, 0));
});

// ---- read / list / revoke ---------------------------------------------------

// GET /admin/licenses/{id}
adminGroup.MapGet("/licenses/{id}", async (string id, ValvoriaDb db, ApiScope who) =>
{
    // The license is found by id alone, while the grant lookup and the contacts join are scoped to
    // the caller's tenant.
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
    if (license == null) return Results.NotFound(new { error = "License not found." });
    var grant_ = await db.CoverageGrants.AsNoTracking().FirstOrDefaultAsync(g => g.TenantId == who.TenantId && g.LicenseId == id);
    // customers come from HydrateAsync's dictionary and fall back to an empty array when the
    // license has no entry; grant is null when no coverage grant exists.
    return Results.Ok(new
    {
        license.Id,
        license.Licensee,
        license.Product,
        license.Tier,
        license.Seats,
        license.Trial,
        license.TrustedTimeRequired,
        customers = (await LicenseCustomers.HydrateAsync(db, new[] { license.Id }))
            .TryGetValue(license.Id, out var matched) ? matched : Array.Empty<object>(),
        contacts = await (from c in db.LicenseContacts
                          where c.LicenseId == license.Id
                          join k in db.Contacts on c.ContactId equals k.Id
                          where k.TenantId == who.TenantId
                          select new { k.Id, k.Name, k.Email, k.Role }).ToListAsync(),
        pastDue = license.PaymentStatus == GracePolicy.PastDue,
        graceUntilUtc = license.GraceUntilUtc,
        federationSyncLagging = license.FederationSyncLaggingSince != null,
        // Every payload field except the signature.
        document = LicenseCanonical.Document(license),
        grant = grant_ == null ? null : new {
            preset = grant_.Preset,
            monthlyUnits = grant_.MonthlyUnits,
            cycle = grant_.CoveragePeriodMonths,
            channel = grant_.ActivationChannel
        }
    });
});

// POST /admin/licenses/{id}/revoke  → Revoked = true, logged to the revocation log.
adminGroup.MapPost("/licenses/{id}/revoke", async (string id, ValvoriaDb db, IAuditLog audit, ApiScope who) =>
{
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
    if (license == null) return Results.NotFound(new { error = "License not found." });
    // LogIfRevoked runs after the flag is saved, and whatever it adds to the context is written by
    // the second SaveChangesAsync.
    license.Revoked = true;
    await db.SaveChangesAsync();
    RevocationLogWriter.LogIfRevoked(db, license);
    await db.SaveChangesAsync();
    // The audit entry is written only after both saves. Revoking an already revoked license still
    // returns 200 and records another audit entry.
    await audit.RecordAsync(who, "license.revoke", id, $"{license.Product} · {license.Licensee}");
    return Results.Ok(new { id = license.Id, revoked = true });
});

// POST /admin/licenses/{id}/reinstate
// Undoes a revocation: revoked = 0 and a fresh write-restamp so a holder
// whose local cache was dropped on the revoke can receive the un-revoked
// read-restamp.
adminGroup.MapPost("/licenses/{id}/reinstate", async (string id, ValvoriaDb db, IAuditLog audit, ApiScope who) =>
{
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
    if (license == null) return Results.NotFound(new { error = "License not found." });
    license.Revoked = false;
    // WriteSeq moves forward by at least one and never below RestampPolicy.WriteSeqFloor. For
    // example, with a floor of 10, WriteSeq 4 becomes 10 and WriteSeq 12 becomes 13. It advances
    // even when the license was not revoked.
    license.WriteSeq = Math.Max(RestampPolicy.WriteSeqFloor, license.WriteSeq + 1);
    license.WriteRestampIssuedUtc = DateTime.UtcNow;
    // The read restamp uses a fresh UtcNow after the write timestamp is set, and all changes go
    // out in one save.
    RestampPolicy.ApplyReadRestamp(license, DateTime.UtcNow);
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "license.reinstate", id, $"{license.Product} · {license.Licensee}");
    return Results.Ok(new { id = license.Id, revoked = false });
});

// ---- delete -----------------------------------------------------------------

// DELETE /admin/licenses/{id}  — hard remove, different from revoke. The
// license's grant, accounts and ledger rows go in the same call.
adminGroup.MapDelete("/licenses/{id}", async (string id, ValvoriaDb db, IAuditLog audit, ApiScope who) =>
{
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
    if (license == null) return Results.NotFound(new { error = "License not found." });
    // The grant is loaded first because its AccountId selects the accounts to remove.
    var grant = await db.CoverageGrants.FirstOrDefaultAsync(g => g.LicenseId == id);
    // ExecuteDelete runs its SQL immediately, outside the SaveChangesAsync below, so these rows
    // are already gone even if the later save fails.
    db.RevocationLog.Where(r => r.LicenseId == id).ExecuteDelete();
    // Activations, entries, compensations, idempotency records and clock records are removed only
    // when the license has a grant; a license without a grant keeps those rows.
    if (grant != null)
    {
        // Accounts and grants are removed through the change tracker and written with the license
        // removal in one save, after the ExecuteDelete calls have already run.
        db.Accounts.RemoveRange(db.Accounts.Where(a => a.AthleteId == grant.AccountId));
        db.Activations.Where(a => a.LicenseId == id).ExecuteDelete();
        db.Entries.Where(e => e.LicenseId == id).ExecuteDelete();
        db.Compensations.Where(c => c.LicenseId == id).ExecuteDelete();
        db.IdempotencyRecords.Where(i => i.LicenseId == id).ExecuteDelete();
        db.ClockRecords.Where(c => c.LicenseId == id).ExecuteDelete();
        db.CoverageGrants.RemoveRange(
            db.CoverageGrants.Where(g => g.LicenseId == id));
    }
    db.Licenses.Remove(license);
    await db.SaveChangesAsync();
    // The audit entry is written only after the save succeeds, and the route answers 204 with no
    // body.
    await audit.RecordAsync(who, "license.delete", id, $"{license.Product} · {license.Licensee}");
    return Results.NoContent();
});

// ---- Coverage ---------------------------------------------------------------

// POST /admin/licenses/{id}/grants
// Attach coverage to an existing license; one grant per license.
adminGroup.MapPost("/licenses/{id}/grants", async (string id, GrantDto g, ValvoriaDb db, CreditLedger ledger, ApiScope who, IState state) =>
{
    // Community-blocked instances get a bare 402.
    if (await state.BlockedForCommunity(db, "credit.use")) return Results.StatusCode(402);
    // Checks run in this order: product, license existence, existing grant, the two credit
    // conversions, then the channel. A missing license and an already attached grant return the
    // same message.
    if (g.Product == null || g.Product.Length == 0)
        return Results.UnprocessableEntity(new { error = "product is required" });
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
    if (license == null)
        return Results.UnprocessableEntity(new { error = "license unavailable" });
    var existing = await db.CoverageGrants.FirstOrDefaultAsync(x => x.LicenseId == id);
    if (existing != null)
        return Results.UnprocessableEntity(new { error = "license unavailable" });

    // CreditsToUnits converts each credit amount and supplies its own error text, which is
    // returned unchanged with 422.
    if (!ledger.CreditsToUnits(g.MonthlyUnits, out var monthlyUnits, out var monthlyCreditsError))
        return Results.UnprocessableEntity(new { error = monthlyCreditsError });
    if (!ledger.CreditsToUnits(g.Period, out var periodUnits, out var periodCreditsError))
        return Results.UnprocessableEntity(new { error = periodCreditsError });
    if (!CoveragePolicy.IsChannelValue(g.Channel))
        return Results.UnprocessableEntity(new { error = "channel is invalid" });

    // This handler always creates the grant with the MonthlyGrant preset and its matching accrual
    // kind, taking the converted Period as CoveragePeriodMonths.
    var grant = new CoverageGrant {
        TenantId = who.TenantId,
        LicenseId = id,
        ProductKey = g.Product,
        MonthlyUnits = monthlyUnits,
        AccrualKind = CoveragePolicy.MonthlyGrantAccrualKind,
        Preset = "MonthlyGrant",
        CoveragePeriodMonths = periodUnits,
        ActivationChannel = g.Channel,
        CreatedAt = DateTime.UtcNow
    };
    db.CoverageGrants.Add(grant);
    await db.SaveChangesAsync();
    // In the response, cycle is CoveragePeriodMonths, the converted Period value.
    return Results.Created($"/admin/licenses/{id}/grants", new {
        id,
        product = grant.ProductKey,
        monthlyUnits = grant.MonthlyUnits,
        accrualKind = grant.AccrualKind,
        preset = grant.Preset,
        cycle = grant.CoveragePeriodMonths
    });
});

// GET /admin/licenses/{id}/grant — the attached coverage, or { none: true }
// (200) when the license carries no grant.
// 200, not 404: "no grant" is a normal state for an unaccredited license.
adminGroup.MapGet("/licenses/{id}/grant", async (string id, ValvoriaDb db, CreditLedger ledger, ApiScope who, IState state) =>
{
    if (await state.BlockedForCommunity(db, "credit.use")) return Results.StatusCode(402);
    var left_pending = await db.CoverageGrants.AsNoTracking()
        .FirstOrDefaultAsync(g => g.TenantId == who.TenantId && g.LicenseId == id);
    if (left_pending == null)
        return Results.Ok(new { none = true });
    // Same shape as the POST response, read without tracking and limited to the caller's tenant.
    return Results.Ok(new {
        id,
        product = left_pending.ProductKey,
        monthlyUnits = left_pending.MonthlyUnits,
        accrualKind = left_pending.AccrualKind,
        preset = left_pending.Preset,
        cycle = left_pending.CoveragePeriodMonths,
    });
});

// Blocks until shutdown; the hosted workers registered above are started here.
app.Run();

/// <summary>
/// Request body for grant creation. MonthlyUnits and Period are credit amounts converted by
/// CreditLedger.CreditsToUnits, and AthleteId defaults to an empty string.
/// </summary>
record GrantDto(string Product, decimal MonthlyUnits, string Cycle, decimal Period, string? Channel, string AthleteId = "");

/// <summary>
/// Tier create and patch body. Every field is nullable, so PATCH can send only what changes, while
/// POST separately requires Name.
/// </summary>
record TierRequest(string? Name, string? Description, Dictionary<string, string>? Entitlements, int? Seats, string? Edition = null);

/// <summary>
/// Product create body. Pins values may be null and are stored as serialized JSON.
/// </summary>
record ProductRequest(string? Name, string? Slug, string? Description, string? Icon, string? Identifier, Dictionary<string, string?>? Pins);

public partial class Program { }
