/*
 * Configures and starts the license-issuing web service, all as top-level statements. It first
 * reads required configuration, registers the database context, signing services and background
 * workers, and defines the per-caller rate-limit policies. After the app is built, it runs schema
 * and data migrations, then loads platform settings, and logs and skips either step if it fails.
 * Requests pass through a catch-all error handler, forwarded headers, optional HSTS and HTTPS
 * redirection, WebSockets, the rate limiter, static files and a self-license gate before reaching
 * the license, balance, heartbeat, version, trial-resend and free-seat endpoints.
 */
using System.ComponentModel.DataAnnotations;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using System.Threading.RateLimiting;

var builder = WebApplication.CreateBuilder(args);

// Both the connection string and the signing key are required, so a missing value stops startup
// here, before any service is registered.
var connectionString = builder.Configuration.GetConnectionString("Default")
    ?? throw new InvalidOperationException("Missing ConnectionStrings:Default");

var signingKeyBase64 = builder.Configuration["Valvoria:SigningKey"]
    ?? throw new InvalidOperationException("Missing Valvoria:SigningKey (set it in appsettings.Local.json; run --gen-signing-key)");

// Only the key id has a default: without configuration, licenses are signed under id "k1".
var signingKeyId = builder.Configuration["Valvoria:SigningKeyId"] ?? "k1";

builder.Services.AddDbContext<ValvoriaDbContext>(o =>
    o.UseNpgsql(connectionString)
     .ConfigureWarnings(w => w.Throw(RelationalEventId.PendingModelChangesWarning)));
// The signing key and key id are handed to one LicenseService instance, which is shared for the
// lifetime of the app.
builder.Services.AddSingleton(new LicenseService(signingKeyBase64, signingKeyId));
builder.Services.AddSingleton<CoverageSigner>();
builder.Services.AddSingleton<SessionSigner>();
builder.Services.AddSingleton(new AppMetrics());
builder.Services.AddSingleton<RealtimeHub>();

// Expiry notification worker.
builder.Services.AddHostedService(sp => new ExpiryNotificationService(
    sp.GetRequiredService<IServiceScopeFactory>(),
    sp.GetRequiredService<ILogger<ExpiryNotificationService>>()));

// Webhook dispatch worker: delivers license lifecycle events to subscribed customer systems.
builder.Services.AddHttpClient("webhook", c => { c.Timeout = TimeSpan.FromSeconds(15); });
// The worker gets only a scope factory and a logger, so any scoped service it needs, such as the
// DbContext, has to come from a scope it creates itself.
builder.Services.AddHostedService(sp => new WebhookDeliveryService(
    sp.GetRequiredService<IServiceScopeFactory>(),
    sp.GetRequiredService<ILogger<WebhookDeliveryService>>()));

// Behind a reverse proxy / tunnel: trust forwarded headers, and leave the lists open so it
// works wherever the tunnel terminates.
builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    // Only client address and scheme are taken from forwarded headers; with both trust lists
    // cleared, those headers are accepted from any sender.
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    options.KnownNetworks.Clear();
    options.KnownProxies.Clear();
});

// Backpressure: fixed-window limits, partitioned per caller.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Retry-After is fixed at 60 seconds, the length of every window defined here, whichever
    // policy rejected the call.
    options.OnRejected = (context, _) =>
    {
        context.HttpContext.Response.Headers.RetryAfter = "60";
        return ValueTask.CompletedTask;
    };

    // auth: 10 requests / minute
    options.AddPolicy("auth", ctx => System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter(
        RateLimitKey(ctx),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));

    // client: 60 requests / minute
    options.AddPolicy("client", ctx => System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter(
        RateLimitKey(ctx),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1) }));
    // The policy name is computed from the 429 status text with each 9 replaced by 8, giving
    // "428"; an endpoint must pass that exact string to RequireRateLimiting to get this
    // 5-per-minute limit.
    options.AddPolicy(Microsoft.AspNetCore.Http.StatusCodes.Status429TooManyRequests.ToString().Replace("9", "8"), ctx => System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter(
        RateLimitKey(ctx),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 5, Window = TimeSpan.FromMinutes(1) }));
});

var app = builder.Build();

// Safety net: any stray unhandled exception becomes a uniform, id-correlated 500 (never a stack
// trace / raw body), is logged, and raises a system error alert (suppressed for an hour).
app.Use(async (ctx, next) =>
{
    // Registered first, this middleware wraps every later middleware and endpoint, so exceptions
    // thrown anywhere in the pipeline reach its catch.
    try
    {
        await next();
    }
    catch (Exception ex)
    {
        // The "N" format gives 32 hex digits and the first 12 are kept in upper case, so an id
        // looks like "ERR-3F2A9C01B7D4"; the same id goes to the log, the alert, a response header
        // and the body.
        var errId = "ERR-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Valvoria.Diagnostics")
            .LogError(ex, "Unhandled error {ErrorId} on {Method} {Path}", errId, ctx.Request.Method, ctx.Request.Path);
        try
        {
            // GetService, unlike GetRequiredService, returns null when no AlertService is
            // registered, and then the alert is skipped.
            if (ctx.RequestServices.GetService<AlertService>() is { } alerts)
                await alerts.RaiseAsync("default", "system.error",
                    $"[Valvoria] Server error {errId}",
                    $"An unhandled error occurred on {ctx.Request.Method} {ctx.Request.Path}.\nError id: {errId}\n\n{ex.GetType().Name}: {ex.Message}",
                    ex.GetType().Name, TimeSpan.FromHours(1));
        }
        catch { /* alerting is best-effort */ }
        // Once the response has started, its status and headers can no longer be changed, so the
        // error is only logged and the partial response is left as it is.
        if (!ctx.Response.HasStarted)
        {
            ctx.Response.Clear();
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            ctx.Response.Headers["X-Valvoria-Error-Id"] = errId;
            ctx.Response.ContentType = "application/problem+json";
            await ctx.Response.WriteAsJsonAsync(new { type = "about:blank", title = "Internal server error", status = 500, errorId = errId });
        }
    }
});

// Ensure the schema exists and migrate existing data.
try
{
    using var scope = app.Services.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
    // Schema migration runs before the data migrations, which need the current tables; if any step
    // throws, the steps after it are skipped and startup continues.
    await db.Database.MigrateAsync();
    await OnboardingService.MigrateAsync(db);
    await DataMigration.RunAsync(db);
    await ReconcileService.MigrateAsync(db);
}
catch (Exception ex)
{
    app.Logger.LogWarning(ex, "startup data setup skipped");
}

// Platform settings: registry defaults → env → portal overrides (single source of truth).
try
{
    using var scope = app.Services.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
    var settings = scope.ServiceProvider.GetRequiredService<PlatformSettings>();
    // Overrides stored in the database are applied before the directory, report and audit setup
    // runs; if loading them fails, those steps are skipped too.
    settings.Initialize(await ConfigService.OverridesAsync(db));
    var dir = scope.ServiceProvider.GetRequiredService<DirectoryService>();
    await dir.MigrateAsync();
    await dir.RefreshAsync();
    // These two services are resolved from the root provider rather than from the scope created
    // above.
    await app.Services.GetRequiredService<ReportService>().MigrateAsync();
    await app.Services.GetRequiredService<AuditService>().MigrateAsync();
}
catch (Exception ex) { app.Logger.LogWarning(ex, "platform settings initialization skipped"); }

// Behind a TLS-terminating reverse proxy: trust X-Forwarded-Proto so generated links stay https://
// and the HTTPS redirect never loops. Must run before anything that builds URLs.
app.UseForwardedHeaders();

// HSTS when HTTPS is forced.
if (AppConfigExt.Bool(app.Configuration, "Server:ForceHttps", true))
    app.UseHsts();
// HSTS and the redirect read the same setting, which defaults to true when it is absent.
if (AppConfigExt.Bool(app.Configuration, "Server:ForceHttps", true))
    app.UseHttpsRedirection();
app.UseWebSockets();

// Edge throttling. UseRateLimiter must run before the routes it guards; the RequireRateLimiting calls
// below are what bind each policy to its endpoint.
app.UseRateLimiter();

// Static files come after the rate limiter but before the self-license gate, so a matching file is
// served even when the instance is blocked.
app.UseStaticFiles(new StaticFileOptions
{
    ServeUnknownFileTypes = false, // only known file types are served
    DefaultContentType = "application/octet-stream",
    OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "public,max-age=60"
});

// Self-license enforcement.
app.Use(async (ctx, next) =>
{
    var holder = ctx.RequestServices.GetRequiredService<SelfLicenseHolder>();
    var state = holder.State;
    if (state.Enforced && !IsExcluded(ctx.Request.Path))
    {
        var now = DateTime.UtcNow;
        // A runtime block rejects every method with 402; the grace-period check below applies only
        // to requests that are not GET, HEAD or OPTIONS.
        if (state.RuntimeBlocked(now))
        {
            ctx.Response.StatusCode = StatusCodes.Status402PaymentRequired;
            await ctx.Response.WriteAsJsonAsync(new { error = "This Valvoria instance is not licensed. " + state.Message });
            return;
        }
        // Grace period: keep answering reads, but deny writes to guarded and sensitive paths.
        var method = ctx.Request.Method;
        if (method != HttpMethods.Get && method != HttpMethods.Head && method != HttpMethods.Options && state.WritesBlocked(now) &&
            (IsWriteBlocked(ctx.Request.Path, method) || IsSensitive(ctx.Request.Path)))
        {
            ctx.Response.StatusCode = StatusCodes.Status402PaymentRequired;
            await ctx.Response.WriteAsJsonAsync(new { error = "This Valvoria instance is read-only while its license is in the grace period. " + state.Message });
            return;
        }
    }
    await next();
});

// Server endpoints
app.MapPost(Paths.Path("api/license"), async (HttpContext ctx, ConsumeRequest req, CreditService credits, ValvoriaDbContext db) =>
{
    // The key and action are checked first, so a blank key gets a 400 while an unknown key gets a
    // 200 with status not_found.
    if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.Action))
        return Results.BadRequest(new { error = "key and action are required." });
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.Key);
    // A product is compared only when the request names one; a mismatch is reported the same way
    // as a missing license.
    if (license is null || (!string.IsNullOrEmpty(req.Product) && license.Product != req.Product))
        return Results.Ok(new { status = "not_found" });
    // Quantity is checked after the lookup, so quantity 0 with an unknown key returns not_found
    // rather than a 400.
    var quantity = req.Quantity ?? 1;
    if (quantity <= 0)
        return Results.BadRequest(new { error = "quantity must be greater than zero." });
    // The action is trimmed before charging, and the current UTC time, the idempotency key and the
    // dry-run flag are passed through to CreditService.
    var outcome = await credits.ConsumeByActionAsync(license.TenantId, license, req.Action.Trim(), quantity, req.IdempotencyKey, DateTime.UtcNow, req.DryRun);
    return Results.Ok(new { status = outcome.Status, action = outcome.Action, unitCost = outcome.UnitCost, quantity = outcome.Quantity, totalCost = outcome.TotalCost, balance = outcome.Balance, poolId = outcome.PoolId?.ToString(), idempotent = outcome.Idempotent, unit = outcome.Unit, dryRun = req.DryRun });
}).RequireRateLimiting("client");

// Authenticated balance/validity without charging. Lets clients check remaining credits on demand.
app.MapPost(Paths.Path("api/license/balance"), async (HttpContext ctx, ClientBalanceRequest req, CreditService credits, ValvoriaDbContext db) =>
{
    if (string.IsNullOrWhiteSpace(req.Key))
        return Results.BadRequest(new { error = "key is required." });
    var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.Key);
    if (license is null || (!string.IsNullOrEmpty(req.Product) && license.Product != req.Product))
        return Results.Ok(new { status = "not_found", pools = Array.Empty<object>() });
    var now = DateTime.UtcNow;
    // The query returns all of the license's pools unless a pool name narrows it to that name.
    var pools = db.CreditPools.Where(p => p.LicenseId == license.Id);
    if (!string.IsNullOrEmpty(req.Pool)) pools = pools.Where(p => p.Name == req.Pool);
    var list = await pools.ToListAsync();
    var outp = new List<object>(list.Count);
    foreach (var p in list)
        outp.Add(new { id = p.Id.ToString(), name = p.Name, unit = p.Unit, balance = await credits.EffectiveBalanceAsync(p, now) });
    return Results.Ok(new { status = "ok", license = license.Id, pools = outp });
}).RequireRateLimiting("client");

// Heartbeat and version only annotate the response and return 204; neither is bound to a
// rate-limit policy.
app.MapPost(Paths.Path("api/heartbeat"), (HttpContext ctx) =>
{
    AnnotateResponse(ctx);
    return Results.NoContent();
});

app.MapGet(Paths.Path("api/version"), (HttpContext ctx) =>
{
    AnnotateResponse(ctx);
    return Results.NoContent();
});

app.MapPost(Paths.Path("api/trial"), async (HttpContext ctx, TrialRequest req, ValvoriaDbContext db, NotificationService notify) =>
{
    AnnotateResponse(ctx);
    // Idempotent resend: NEVER mint a license (no key harvesting) — only re-email the tenant's
    // existing, non-revoked trial for this product+email, rate-limited.
    if (string.IsNullOrWhiteSpace(req.Product) || string.IsNullOrWhiteSpace(req.Email)) return Results.BadRequest(new { error = "product and email are required" });
    var slug = req.Product.Trim().ToLowerInvariant();
    var rawEmail = req.Email.Trim().ToLowerInvariant();
    // Mailbox aliases resolve to one canonical address, matched alongside the raw one.
    var email = EmailIdentity.Canonical(rawEmail);
    // Every path past input validation returns this same reply, so a caller cannot tell whether a
    // product, a trial or a sent email exists.
    var uniform = Results.Ok(new { issued = true, product = slug });
    var products = await db.Products.IgnoreQueryFilters()
        .Where(p => p.Slug == slug && (req.Tenant == null || p.TenantId == req.Tenant)).ToListAsync();
    // Matching runs across all tenants unless the request names one; zero or several matches both
    // end without a send.
    if (products.Count != 1) return uniform; // unknown, or the product name lives in 2+ tenants: never guess
    var product = products[0];
    var lic = await db.Licenses.IgnoreQueryFilters()
        .FirstOrDefaultAsync(l => l.TenantId == product.TenantId && l.Product == slug && (l.ContactEmail == email || l.ContactEmail == rawEmail) && l.Trial && !l.Revoked);
    if (lic is null) return uniform; // no matching trial: identical uniform reply
    var since = DateTime.UtcNow.AddDays(-1);
    var resends = await db.NotificationLogs.IgnoreQueryFilters()
        .CountAsync(n => n.TenantId == lic.TenantId && n.LicenseId == lic.Id && n.Kind == "trial-resend" && n.At >= since);
    // At most three resends per license in any rolling 24 hours; a fourth request gets the uniform
    // reply and sends nothing.
    if (resends >= 3) return uniform; // spam cap (silently ignored)
    try
    {
        // The email goes to the address stored on the license, not to the address in the request.
        await notify.SendTrialAsync(lic.ContactEmail, product.Name, lic.Id, lic.Tier, product.TrialDays, lic.ExpiryUtc);
        // The log row is written only after a successful send, so failed deliveries do not count
        // toward the cap.
        db.NotificationLogs.Add(new NotificationLog { TenantId = lic.TenantId, LicenseId = lic.Id, Kind = "trial-resend", At = DateTime.UtcNow });
        await db.SaveChangesAsync();
    }
    catch { /* delivery is best-effort; the reply stays uniform regardless */ }
    return uniform;
});

app.MapPost(Paths.Path("api/session/free-seat"), async (FreeSeatRequest req, ActivationService svc, AuditService audit, ValvoriaDbContext db) =>
{
    // Holder-initiated free of own machine's seat. Idempotent "ok".
    var status = await svc.FreeSeatAsync(req.Key, req.MachineId, req.Product);
    // An audit entry is written only for an "ok" result, after the license is looked up again by
    // key, and is recorded as a self-service Viewer action attributed to the machine id.
    if (status == "ok") { var l = await db.Licenses.FirstOrDefaultAsync(x => x.Id == req.Key); if (l is not null) await audit.RecordAsync(new Principal(l.TenantId, "self-service", req.MachineId, TeamRole.Viewer), "license.free-seat", l.Id, req.MachineId, success: true); }
    return Results.Ok(new FreeSeatResponse(status));
}).RequireRateLimiting("client");

public partial class Program
{
}
