using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.RateLimiting;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

// ── Console encoding: UTF-8 everywhere ─────────────────────────────────────
// Force UTF-8 console output and input regardless of how the service was
// launched, so non-ASCII characters in log lines are written correctly.
try { Console.OutputEncoding = System.Text.UTF8Encoding.UTF8; } catch { }
try { Console.InputEncoding = System.Text.UTF8Encoding.UTF8; } catch { }

// ── CLI mode: license subcommands before spinning up the server ────────────
// Install/activation scripts run `dotnet ValvoriaService.dll license-import
// <token>` before the host serves traffic. CliCommands.TryRun returns true
// when a license subcommand was handled.
if (CliCommands.TryRun(args)) return;

// ── Web port bootstrap ──────────────────────────────────────────────────────
// The web port is resolved once, here at startup, and reported on the console.
var (resolvedWebPort, webPortSource) = WebPort.Resolve();
Console.WriteLine($"[valvoria-web] bootstrap: web URL {WebPort.UrlsValue(resolvedWebPort)} ({webPortSource})");

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();

// DataProtection: file-backed key ring under <content root>/config/data-protection-keys
// with a stable application name, so protected values stay readable across restarts.
builder.Services.AddDataProtection()
    .SetApplicationName("Valvoria.IssuingService")
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(builder.Environment.ContentRootPath, "config", "data-protection-keys")));
// Give hosted services time to stop cleanly on shutdown.
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(35));

// Console logger for the database bootstrap.
Action<string, bool> dbLog = (m, warn) => Console.WriteLine((warn ? "[valvoria-db:warn] " : "[valvoria-db] ") + m);

// ── DB connection: appsettings connection string (build-time fallback only) ──
// The installer stores the real connection string in ConnectionStrings:Postgres;
// this fallback only keeps build-time tooling such as `dotnet ef` working.
var connectionString = builder.Configuration.GetConnectionString("Postgres")
    ?? "Host=127.0.0.1;Port=5433;Database=VWVault;Username=valvoria_app;Password=<db-password>";

builder.Services.AddDbContext<ValvoriaDbContext>(options =>
{
    options.UseNpgsql(connectionString);
    // The schema is built up across several migrations, so small drift against
    // the latest snapshot is expected — don't abort startup over EF's
    // PendingModelChangesWarning about it.
    options.ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
});

// Make sure the schema the code expects exists on pre-existing DBs too. The
// database is awaited (bounded) first; any failure here is logged and startup
// continues.
try
{
    var dbInitOptions = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<ValvoriaDbContext>()
        .UseNpgsql(connectionString)
        .Options;
    using var dbInit = new ValvoriaDbContext(dbInitOptions);
    var reachable = await DatabaseReady.WaitForDatabaseAsync(dbInit);
    if (reachable)
    {
        ValvoriaDbContext.EnsureSchema(dbInit);

        // Installed instances get their admin password from the installer. A
        // development run has no appsettings.Production.json, so the dev
        // bootstrap password is seeded there to keep it loginable.
        try
        {
            var cfgSparse = System.IO.File.Exists(System.IO.Path.Combine(builder.Environment.ContentRootPath, "appsettings.Production.json"));
            if (!cfgSparse)
            {
                var devOpts = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<ValvoriaDbContext>().UseNpgsql(connectionString).Options;
                using var devCtx = new ValvoriaDbContext(devOpts);
                ValvoriaDbContext.EnsureSchema(devCtx);
                await Valvoria.IssuingService.Services.AdminAuthService.SeedBootstrapPasswordIfNeededAsync(devCtx,
                    Valvoria.IssuingService.Services.AdminAuthService.BootstrapPassword, builder.Configuration["VALVORIA_ADMIN_PASS"]);
            }
        }
        catch (Exception ex)
        {
            dbLog("dev seed failed: " + ex.Message, true);
        }

        dbLog("database ready", false);

        // Credential-health startup gate: probes the configured connection,
        // repairs a drifted password where possible, then re-probes with the
        // repaired credential.
        Console.WriteLine("[valvoria-db] DbCredentialHealth (pre-listener): probing credential health");
        await Valvoria.IssuingService.Services.DbCredentialHealth.ValidateOrRepairAsync(connectionString, builder.Environment.ContentRootPath, builder.Configuration);
        if (Valvoria.IssuingService.Services.DbCredentialHealth.LastRepairedPassword is { Length: > 0 } repairedPw)
        {
            Console.WriteLine("[valvoria-db] DbCredentialHealth: rebuilding connection with repaired installed credential");
            builder.Configuration["ConnectionStrings:Postgres"] = Valvoria.IssuingService.Services.DbCredentialHealth.WithRepairedPassword(connectionString, repairedPw);
            builder.Services.AddDbContext<ValvoriaDbContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("Postgres")!));
            Console.WriteLine("[valvoria-db] DbCredentialHealth: post-repair pre-listener re-probe");
            await Valvoria.IssuingService.Services.DbCredentialHealth.ValidateOrRepairAsync(builder.Configuration.GetConnectionString("Postgres")!, builder.Environment.ContentRootPath, builder.Configuration);
        }
        Console.WriteLine("[valvoria-db] DbCredentialHealth pre-listener gate passed");
    }
}
catch (Exception ex)
{
    dbLog("legacy layout; " + ex.Message, true);
}

// Background service that sends renewal reminders and expiry notifications.
builder.Services.AddSingleton(sp => new ExpiryNotificationService(
    sp.GetRequiredService<IServiceScopeFactory>(),
    sp.GetRequiredService<ILogger<ExpiryNotificationService>>()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<ExpiryNotificationService>());
// HTTP client for webhook delivery (15s timeout per attempt).
builder.Services.AddHttpClient("WebhookDelivery", c => c.Timeout = TimeSpan.FromSeconds(15));
// Background service that drains the webhook_deliveries table.
builder.Services.AddSingleton(sp => new WebhookDeliveryService(
    sp.GetRequiredService<IServiceScopeFactory>(),
    sp.GetRequiredService<ILogger<WebhookDeliveryService>>()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<WebhookDeliveryService>());

// Named HttpClient for telemetry forwarding, with a short timeout.
builder.Services.AddHttpClient("Telemetry", c =>
{
    c.Timeout = TimeSpan.FromSeconds(6);
    c.DefaultRequestHeaders.UserAgent.ParseAdd("Valvoria-telemetry");
});

// Named HttpClient for update checks.
builder.Services.AddHttpClient("UpdateCheck", c =>
{
    c.Timeout = TimeSpan.FromSeconds(5);
    c.DefaultRequestHeaders.UserAgent.ParseAdd("Valvoria-update-check");
});
builder.Services.AddHttpClient("Feedback", c =>
{
    c.Timeout = TimeSpan.FromSeconds(5);
    c.DefaultRequestHeaders.UserAgent.ParseAdd("Valvoria-feedback");
});

// Fixed-window rate limits on the unauthenticated/credential-bearing endpoints,
// partitioned per client. Rejections answer 429 with Retry-After: 60.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.OnRejected = (context, _) =>
    {
        context.HttpContext.Response.Headers["Retry-After"] = "60";
        return ValueTask.CompletedTask;
    };

    options.AddPolicy("auth", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ClientPartitionKey(ctx),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));

    options.AddPolicy("client", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ClientPartitionKey(ctx),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1) }));

    // Stricter budget for the lightweight, unauthenticated license-feedback
    // endpoints: 5 per minute per client.
    options.AddPolicy("license-feedback", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ClientPartitionKey(ctx),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 5, Window = TimeSpan.FromMinutes(1) }));

    // Verification re-sends: 10 per minute per client.
    options.AddPolicy("trial-resend", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ClientPartitionKey(ctx),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));
});

var app = builder.Build();

// ---------------------------------------------------------------------------
// Global error guard. Every unhandled exception on a request path becomes a clean
// RFC 7807 problem+json 500 carrying an ErrId that also lands in the server log.
// Registered first so it wraps routing, static files, rate limiting and all endpoints.
// ---------------------------------------------------------------------------
app.Use(async (ctx, next) =>
{
    try { await next(); }
    catch (Exception ex)
    {
        var errId = "ERR-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        var logger = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Valvoria.Diagnostics");
        logger.LogError(ex, "Unhandled error {ErrorId} on {Method} {Path}", errId, ctx.Request.Method, ctx.Request.Path);
        // Surface the fault as an operator alert too. Best-effort, never re-throws:
        // a failing alert dispatch must not mask the original error response.
        try
        {
            var alerts = ctx.RequestServices.GetService<AlertService>();
            if (alerts != null)
                await alerts.RaiseAsync("default", "system.error",
                    $"[Valvoria] Server error {errId}",
                    $"An unhandled error occurred on {ctx.Request.Method} {ctx.Request.Path}.\nError id: {errId}\n\n{ex.GetType().Name}: {ex.Message}",
                    ex.GetType().Name,
                    TimeSpan.FromHours(1));
        }
        catch { /* alerting must never turn an error response into a crash */ }
        if (!ctx.Response.HasStarted)
        {
            // Clear whatever middleware may already have buffered on the response.
            ctx.Response.Clear();
            ctx.Response.StatusCode = 500;
            ctx.Response.Headers["X-Valvoria-Error-Id"] = errId;
            ctx.Response.ContentType = "application/problem+json";
            await ctx.Response.WriteAsJsonAsync(new { type = "about:blank", title = "Internal server error", status = 500, errId });
        }
    }
});

// X-Forwarded-For / -Proto from the edge. Only this host's loopback proxies are
// trusted.
var forwardedHeadersOptions = new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
    ForwardLimit = 1,
};
forwardedHeadersOptions.KnownNetworks.Clear();
forwardedHeadersOptions.KnownProxies.Clear();
foreach (var proxyHost in new[] { "127.0.0.1", "::1" })
    foreach (var proxyAddr in Dns.GetHostAddresses(proxyHost))
        forwardedHeadersOptions.KnownProxies.Add(proxyAddr);
app.UseForwardedHeaders(forwardedHeadersOptions);
app.UseRateLimiter();

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "client")),
    RequestPath = "/app",
    ServeUnknownFileTypes = false,
    OnPrepareResponse = ctx =>
    {
        ctx.Context.Response.Headers["Cache-Control"] = "public,max-age=60";
    },
});

app.UseStaticFiles(new StaticFileOptions
{
    // wwwroot/downloads holds the downloadable packages and installers.
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "downloads")),
    // The mapped URL must stay exactly "/downloads" — the install scripts
    // depend on it.
    RequestPath = "/downloads",
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});

// Instance license gate: an unlicensed instance answers 402 on every
// non-exempt path; during the grace period guarded writes are refused.
app.Use(async (ctx, next) =>
{
    var holder = ctx.RequestServices.GetRequiredService<SelfLicenseHolder>();
    var state = holder.State;
    if (state.Status == SelfLicenseStatus.InstantTrial)
    {
        var evaluated = ctx.RequestServices.GetRequiredService<InstantTrialService>().Evaluate(DateTime.UtcNow);
        if (evaluated != null)
        {
            holder.State = evaluated;
            state = evaluated;
        }
    }
    if (state.Enforced && !IsLicenseExemptPath(ctx.Request.Path))
    {
        var now = DateTime.UtcNow;
        if (state.RuntimeBlocked(now))
        {
            ctx.Response.StatusCode = 402;
            await ctx.Response.WriteAsJsonAsync(new { error = "This Valvoria instance is not licensed. " + state.Message });
            return;
        }
        var method = ctx.Request.Method;
        if (method != HttpMethods.Get && method != HttpMethods.Head && method != HttpMethods.Options && state.WritesBlocked(now))
        {
            if (IsGuardedWrite(ctx.Request.Path, method) || IsGuardedWritePath(ctx.Request.Path))
            {
                ctx.Response.StatusCode = 402;
                await ctx.Response.WriteAsJsonAsync(new { error = "This Valvoria instance is read-only while its license is in the grace period. " + state.Message });
                return;
            }
        }
    }
    await next();
});

// Wire admin + client customer-portal static file hosting
EnsurePortalDefaults();
RecordBuildSignature();

app.UseDefaultFiles();
app.UseStaticFiles();

app.UseHttpsRedirection();
app.UseAuthorization();
app.MapGet("/health", new Func<HttpContext, IResult>(ctx =>
{
    TagWebControlPlane(ctx);
    return Results.NoContent();
}));
app.MapGet("/health/ready", new Func<HttpContext, IResult>(ctx =>
{
    TagWebControlPlane(ctx);
    return Results.NoContent();
}));

app.MapGet("/admin", () => Results.Redirect("/dashboard", false, false));

// Admin / portal shell fallback. Binary-serving physical assets must never
// be replaced by index.html.
static bool HasPathSegment(string path, string segment) =>
    path.Split('/').Any(s => string.Equals(s, segment, StringComparison.OrdinalIgnoreCase));

static bool IsAdminShellFallback(HttpRequest request)
{
    var path = request.Path.Value ?? "";
    var accept = request.Headers.Accept.Count > 0 ? request.Headers.Accept[0] ?? "" : "";
    var appLike = HasPathSegment(path, "admin-shell") ||
        accept.Contains("text/html", StringComparison.OrdinalIgnoreCase) ||
        accept.Contains("application/xhtml+xml", StringComparison.OrdinalIgnoreCase);
    if (!appLike) return false;

    try
    {
        var uri = new Uri(request.Scheme + "://" + request.Host + path + request.QueryString);
        if (!string.Equals(uri.AbsolutePath, path, StringComparison.OrdinalIgnoreCase))
            return HasPathSegment(uri.AbsolutePath, "admin-shell");

        var segments = uri.AbsolutePath.Split('/').Where(s => s.Length > 0).ToArray();
        var assetIndex = Array.FindIndex(segments, s =>
            string.Equals(s, "assets", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s, "canvaskit", StringComparison.OrdinalIgnoreCase));
        if (assetIndex >= 0)
        {
            for (var i = assetIndex; i < segments.Length; i++)
            {
                if (Path.HasExtension(segments[i])) return false;
            }
            return false; // /admin/assets(/) is a directory miss, not a shell.
        }

        return !Path.HasExtension(segments.LastOrDefault() ?? "");
    }
    catch
    {
        // Malformed browser paths are Admin-shell traffic.
        return true;
    }
}

app.MapFallback(ctx =>
{
    var path = ctx.Request.Path.Value ?? "";
    // Browser prefilter, not the proof: reflected payload strings are still JSON.
    var markup = path.IndexOfAny(new[] { '<', '>', '"', '\'', '`' }) >= 0 ||
        path.Contains("%3c", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("%22", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("%3e", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("%27", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("%60", StringComparison.OrdinalIgnoreCase);
    if (IsAdminShellFallback(ctx.Request))
    {
        ctx.Response.Headers.CacheControl = "no-store, max-age=0";
        ctx.Response.ContentType = "text/html; charset=utf-8";
        return ctx.Response.SendFileAsync(Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "admin", "index.html"));
    }
    var is404 = false;
    var contentType = "application/octet-stream";
    var wwwroot = app.Environment.WebRootPath ?? "wwwroot";
    try
    {
        var uri = new Uri(ctx.Request.Scheme + "://" + ctx.Request.Host + path + ctx.Request.QueryString);
        var absolutePath = uri.AbsolutePath;
        if (!absolutePath.EndsWith("/", StringComparison.Ordinal) && !string.Equals(absolutePath, "/", StringComparison.Ordinal))
        {
            // Determine content type based on file extension
            contentType = Path.GetExtension(absolutePath) switch
            {
                ".css" => "text/css; charset=utf-8",
                ".js" => "application/javascript; charset=utf-8",
                ".json" => "application/json; charset=utf-8",
                ".cjs" => "application/javascript; charset=utf-8",
                ".png" => "image/png",
                ".ico" => "image/x-icon",
                ".svg" => "image/svg+xml",
                ".woff" => "font/woff",
                ".woff2" => "font/woff2",
                ".epub" => "application/epub+zip",
                ".txt" => "text/plain; charset=utf-8",
                _ => "text/html; charset=utf-8"
            };

            // Attempt to find a matching file in wwwroot, then under
            // wwwroot/portal/ and wwwroot/admin/.
            var dir = Path.GetDirectoryName(absolutePath);
            var fileName = Path.GetFileName(absolutePath);
            var rel = (dir == "/" || dir == null ? "" : dir.TrimStart('/') + "/") + fileName;

            var searchPaths = new List<string> { rel };
            var segments = rel.Split('/');
            if (segments.Length >= 2 && (segments[0] == "portal" || segments[0] == "admin"))
            {
                var parentDir = string.Join("/", segments.Take(segments.Length - 1));
                if (!string.IsNullOrEmpty(parentDir))
                    searchPaths.Add($"{parentDir}/{fileName}");
            }
            searchPaths.Add(($"portal/{rel}"));
            searchPaths.Add(($"admin/{rel}"));

            foreach (var relSrc in searchPaths.Distinct())
            {
                var src = Path.Combine(wwwroot, relSrc.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(src))
                {
                    ctx.Response.ContentType = contentType;
                    return ctx.Response.SendFileAsync(src);
                }
            }
            is404 = true;
        }
    }
    catch
    {
        // Keep the browser on a MIME-correct SPA shell for malformed app
        // paths. The public/track HTML surfaces still use 404 below.
        if (!path.StartsWith("/downloads", StringComparison.OrdinalIgnoreCase))
            return ctx.Response.SendFileAsync(Path.Combine(wwwroot, app.Environment.IsDevelopment() ? "portal/index.html" : "admin/index.html"));
    }
    var response = ctx.Response;
    response.ContentType = "text/html; charset=utf-8";
    if (is404 || markup) { response.StatusCode = 404; path = path.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
    return response.WriteAsync($@"<!DOCTYPE html>
<html lang=en><head><meta charset=utf-8><meta name=viewport content=""width=device-width,initial-scale=1"">
<title>{(is404 ? "404 - Valvoria" : "Valvoria")}</title>
<style>html,body{{margin:0;padding:0;background:#fff;min-height:100%}}
body{{font-family:-apple-system,BlinkMacSystemFont,""Segoe UI"",Helvetica,""Arial"",sans-serif;color:#1e293b}}
.wrap{{max-width:620px;margin:96px auto;padding:0 8px;text-align:left;line-height:1.55;font-size:15px}}
.code{{font-size:64px;font-weight:700;color:#94a3b8;margin-bottom:12px;letter-spacing:-2px}}
.msg{{color:#475569;font-size:17px}}.path{{color:#94a3b8;font-size:13px;font-family:Menlo,Consolas,monospace;word-break:break-all}}
a{{color:#1d4ed8;text-decoration:none;font-weight:500}}a:hover{{text-decoration:underline}}
.nav{{margin-top:28px;display:flex;gap:16px;flex-wrap:wrap;align-items:center}}
.footer{{margin-top:60px;padding-top:18px;border-top:1px solid #e2e8f0;color:#94a3b8;font-size:12px}}
</style></head><body><div class=wrap>
<div class=code>404</div>
<div class=msg>That page does not exist.</div>
<div class=path>{path}</div>
<div class=nav>
<a href=""/"">Back to home</a>
<a href=""/portal"">Customer portal</a>
<a href=""/admin"">Admin</a>
</div>
<div class=footer>Valvoria &middot; operator surfaces are exempt from the read-only grace period &middot; <a href=""/track"">Status page</a></div>
</div></body></html>");
});

app.MapPost(
    "/api/v1/consume",
    async (HttpContext ctx, ConsumeRequest req, CreditService credits, ValvoriaDbContext db) =>
    {
        if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.Action))
        {
            return Results.BadRequest(new { error = "key and action are required." });
        }

        // A key is unguessable; a miss (or a product mismatch) reads as a no-op,
        // never an error — Valvoria must not be able to hard-block the app.
        var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.Key);
        if (license is null || (!string.IsNullOrEmpty(req.Product) && license.Product != req.Product))
        {
            return Results.Ok(new { status = "not_found" });
        }

        var quantity = req.Quantity ?? 1;
        if (quantity <= 0)
        {
            return Results.BadRequest(new { error = "quantity must be greater than zero." });
        }

        var outcome = await credits.ConsumeByActionAsync(
            license.TenantId, license, req.Action.Trim(), quantity, req.IdempotencyKey,
            DateTime.UtcNow, req.DryRun);

        if (outcome.Status == "idempotency_mismatch")
        {
            return Results.Conflict(new
            {
                error = outcome.Status,
                message = "idempotencyKey was already used for a different request.",
            });
        }

        return Results.Ok(new
        {
            status = outcome.Status,
            action = outcome.Action,
            unitCost = outcome.UnitCost,
            quantity = outcome.Quantity,
            totalCost = outcome.TotalCost,
            balance = outcome.Balance,
            poolId = outcome.PoolId?.ToString(),
            idempotent = outcome.Idempotent,
            unit = outcome.Unit,
            dryRun = req.DryRun,
        });
    });

app.MapPost(
    "/api/v1/client/balance",
    async (HttpContext ctx, ClientBalanceRequest req, CreditService credits, ValvoriaDbContext db) =>
    {
        if (string.IsNullOrWhiteSpace(req.Key))
        {
            return Results.BadRequest(new { error = "key is required." });
        }

        // No key, no balances — a bare 200 no-op, never an error.
        var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.Key);
        if (license is null || (!string.IsNullOrEmpty(req.Product) && license.Product != req.Product))
        {
            return Results.Ok(new { status = "not_found", pools = Array.Empty<object>() });
        }

        var now = DateTime.UtcNow;
        var poolsQuery = db.CreditPools.Where(p => p.LicenseId == license.Id);
        if (!string.IsNullOrEmpty(req.Pool))
        {
            poolsQuery = poolsQuery.Where(p => p.Name == req.Pool);
        }
        var poolRows = await poolsQuery.ToListAsync();

        var outp = new List<object>(poolRows.Count);
        foreach (var p in poolRows)
        {
            outp.Add(new
            {
                poolId = p.Id.ToString(),
                name = p.Name,
                unit = p.Unit,
                balance = await credits.EffectiveBalanceAsync(p, now),
            });
        }

        return Results.Ok(new { status = "ok", key = license.Id, pools = outp });
    });

app.Run();
