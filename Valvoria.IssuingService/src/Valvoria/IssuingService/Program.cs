/*
 * Boots the ASP.NET Core host for the issuing service and maps its public HTTP endpoints. Before
 * the app is built it registers three hosted background services, a per-request EF Core Postgres
 * context, a set of long-lived services and named fixed-window rate-limit policies. After
 * building, it upgrades the schema and starts notifications before serving any request, then adds
 * the rate limiter, a header middleware and, when the UI folder exists, static file branches.
 * Endpoints cover trials, coverage eligibility, free seats, signed commerce webhooks, admin login
 * and SSO, public plans and reseller licences. Tenant binding is kept in
 * HttpContext.Items["tenant"]: TenantBind writes it, and adminTenant reads it to set the context's
 * TenantFilter.
 */
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Maintenance;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Npgsql;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;

namespace Valvoria.IssuingService
{
    /// <summary>
    /// Product and Email are required by the trial endpoint; a null Tenant searches every tenant
    /// for the product slug.
    /// </summary>
    sealed record TrialRequest(string Product, string Email, string? Tenant);
    /// <summary>
    /// Every field is optional at the binding stage; the eligibility endpoint trims and bounds each
    /// one itself and answers 400 when a required one is blank or too long.
    /// </summary>
    sealed record CoverageEligibilityRequest(string? Key, string? Hardware, string? Product, string? Was, string? Is, string? V, string? At);
}

public partial class Program
{
    // Shared request filter: seats the tenant from Supabase-SSO session OR X-Admin-Key ops fallback.
    // SEC-AUDIT §2(d): dev admin key only (no ADMIN_API_KEY alias).
    static void TenantBind(HttpContext ctx)
    {
        // An existing binding wins, so calling this again in the same request (preflight handler,
        // trial endpoint, adminTenant) never overwrites it.
        if (ctx.Items.ContainsKey("tenant")) return;
        // A missing header becomes an empty string, which can never match a configured key.
        var headerKey = ctx.Request.Headers["X-Admin-Key"].ToString();
        // An unset variable becomes empty, which turns the key path off entirely.
        var cfgKey = Environment.GetEnvironmentVariable("VALVORIA_DEV_ADMIN_KEY") ?? "";
        // The key must be configured and at least 16 characters long; FixedTimeEquals returns
        // false for inputs of different lengths, otherwise it compares every byte. A match binds
        // the wildcard tenant "*"; no match leaves Items without a tenant, so adminTenant later
        // returns null.
        if (!string.IsNullOrEmpty(cfgKey) && cfgKey.Length >= 16 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(headerKey), Encoding.UTF8.GetBytes(cfgKey)))
            ctx.Items["tenant"] = "*";
    }

    // reseller licence dates, seats and product are fixed at issuance
    sealed record ResellerUpdateReq();

    /// <summary>
    /// Registration happens on the builder and must finish before Build; endpoint mapping uses the
    /// built app and ends in Run, which blocks until shutdown.
    /// </summary>
    static void Main(string[] args)
    {
        // SEC-AUDIT §2(h): safe failure diagnostic
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Logs only the exception's type and message, with no stack trace, then ends the
            // process.
            Console.Error.WriteLine($"FATAL unhandled exception: type={e.ExceptionObject?.GetType().FullName} message={(e.ExceptionObject as Exception)?.Message}");
            // Flushing is wrapped so a broken stderr cannot stop the exit that follows.
            try { Console.Error.Flush(); } catch { }
            // Exit code 1 ends the process at once instead of leaving it running after a fatal
            // exception.
            Environment.Exit(1);
        };
        // Raised when a faulted task that nobody awaited is collected; here that also ends the
        // process with code 1.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Console.Error.WriteLine($"FATAL unobserved task exception: type={e.Exception?.GetType().FullName} message={e.Exception?.Message}");
            try { Console.Error.Flush(); } catch { }
            Environment.Exit(1);
        };

        var builder = WebApplication.CreateBuilder(args);
        // B05: stay up if the catalog host is unreachable at boot (offline core)
        builder.Services.AddHostedService<CatalogSyncService>();

        // B02: nightly retention job (audit 7y, rate-limit-log 30d)
        builder.Services.AddHostedService<RetentionHostedService>();

        // B03: backup-manifest integrity watchdog
        builder.Services.AddHostedService<BackupIntegrityWatchdog>();

        // When no "Default" connection string is configured, a localhost database named valvoria
        // is used.
        var conn = builder.Configuration.GetConnectionString("Default") ?? "Host=localhost;Database=valvoria;Username=valvoria;Password=<db-password>";
        // 24W.5: EF Core replaces Dapper for relational reads/writes
        builder.Services.AddDbContext<ValvoriaDbContext>(o => o.UseNpgsql(conn));
        // These services are created once for the whole process. Endpoints receive the scoped
        // ValvoriaDbContext as a separate handler parameter for each request.
        builder.Services.AddSingleton<AuditService>();
        builder.Services.AddSingleton<SchemaUpgrader>();
        builder.Services.AddSingleton<EmailSender>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<CatalogService>();
        builder.Services.AddSingleton<StripeAdapter>();
        builder.Services.AddSingleton<PaddleAdapter>();
        builder.Services.AddSingleton<LemonSqueezyAdapter>();
        builder.Services.AddSingleton<FastSpringAdapter>();
        builder.Services.AddSingleton<PlanService>();
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddSingleton<ActivationService>();
        builder.Services.AddSingleton<SigningService>();
        builder.Services.AddSingleton<SigningKeySource>();
        builder.Services.AddSingleton<ProductRegistry>();
        builder.Services.AddSingleton<ProductSource>();
        builder.Services.AddSingleton<ProductRelocator>();
        builder.Services.AddSingleton<BatchService>();
        builder.Services.AddSingleton<MfaService>();
        builder.Services.AddSingleton<FulfillmentService>();
        builder.Services.AddSingleton<ResellerService>();
        builder.Services.AddSingleton<UiAssetService>();
        builder.Services.AddSingleton<CatalogPublisher>();
        // B11 siscom adapter directory (selectable signing engine)
        builder.Services.AddSingleton<Valvoria.IssuingService.Signing.AdapterCatalog>();
        // The factory runs on first resolution, so the singleton holds the catalog returned by
        // Seeded().
        builder.Services.AddSingleton<Valvoria.IssuingService.Claims.ClaimLogicCatalog>(
            _ => Valvoria.IssuingService.Claims.ClaimLogicCatalog.Seeded());
        // Scoped: one ClaimService per request, matching the lifetime of the request's DbContext.
        builder.Services.AddScoped<Valvoria.IssuingService.Claims.ClaimService>();
        builder.Services.AddSingleton<Valvoria.IssuingService.Coverage.CalendarDateSource>();
        // WAVE 11 (QC-2, LEXICON): the Package Changes active-coverage source is the
        // licence's updatesUntil, exactly as the signed payload recognises
        builder.Services.AddSingleton<Valvoria.IssuingService.Coverage.CoverageService>();
        // The eligibility endpoint below builds its own CoverageService on the request's context
        // rather than resolving this singleton.
        builder.Services.AddSingleton<Valvoria.IssuingService.Coverage.CoverageFeedService>();
        builder.Services.AddSingleton<Valvoria.IssuingService.Delivery.PackageDeliveryService>();

        // NS-5 (Q16): rate-limit on every issuing-service endpoint (pilot
        // RO-5 resolved). Fail closed, not open: a misconfigured lower limit
        // still throttles, it never disables the guard.
        static int RateLimitPermits(string envKey, int defaultPermits)
        {
            // An unset or non-integer variable gives the default; a parsed value is raised to at
            // least 1. For example "0" or "-5" gives 1, "50" gives 50 and "abc" gives the default.
            var raw = Environment.GetEnvironmentVariable(envKey);
            var parsed = int.TryParse(raw, out var permits);
            return parsed
                ? Math.Max(1, permits)
                : defaultPermits;
        }

        // Policies only apply to endpoints that name them through RequireRateLimiting; static file
        // branches and the preflight routes name none.
        builder.Services.AddRateLimiter(limiterOptions =>
        {
            // Rejected requests get 429 instead of the middleware's default 503.
            limiterOptions.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            // AddFixedWindowLimiter keeps one shared window for this policy name, so every caller
            // of a "guarded-unauth" endpoint draws from the same 30-per-minute count by default.
            // With the default of 30, the 31st request in a window gets 429.
            limiterOptions.AddFixedWindowLimiter("guarded-unauth", options =>
            {
                // WAVE-INT-03 (D-29): unauthenticated writes at 30/min/IP.
                options.PermitLimit = RateLimitPermits("VALVORIA_RATE_GUARDED_UNAUTH_PERMITS", 30);
                options.Window = TimeSpan.FromMinutes(1);
                options.AutoReplenishment = false;
                // A queue limit of 0 rejects an over-limit request immediately instead of holding
                // it until the window resets.
                options.QueueLimit = 0;
            });

            // Same shape as guarded-unauth, with a default of 1200 permits per one-minute window.
            limiterOptions.AddFixedWindowLimiter("guarded-authed", options =>
            {
                // WAVE-INT-03 (D-29): authenticated admin writes at 1200/min/IP,
                // ~10x comfortable retry across a plausible batch.
                options.PermitLimit = RateLimitPermits("VALVORIA_RATE_GUARDED_AUTHED_PERMITS", 1200);
                options.Window = TimeSpan.FromMinutes(1);
                options.AutoReplenishment = false;
                options.QueueLimit = 0;
            });

            // Every request maps to the constant partition key "guarded-batch", so all callers
            // share one counter. The options factory, including the environment read, runs when
            // that partition's limiter is created, not on each request.
            limiterOptions.AddPolicy("guarded-batch", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "guarded-batch",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_GUARDED_BATCH_PERMITS", 20),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));

            // One shared partition for downloads, with a default of 600 per minute.
            limiterOptions.AddPolicy("guarded-download", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "guarded-download",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_GUARDED_DOWNLOAD_PERMITS", 600),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));

            // Used by reseller licence issuing; one shared partition with a default of 600 per
            // minute across all resellers.
            limiterOptions.AddPolicy("resellers-issue", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "resellers-issue",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_RESELLERS_ISSUE_PERMITS", 600),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));

            // Used by reseller revocation, with a default of 200 per minute shared by all
            // resellers.
            limiterOptions.AddPolicy("resellers-revoke", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "resellers-revoke",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_RESELLERS_REVOKE_PERMITS", 200),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));

            // Used by the reseller licence listing, with a default of 200 per minute.
            limiterOptions.AddPolicy("resellers-read", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "resellers-read",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_RESELLERS_READ_PERMITS", 200),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));

            // /v1/login, /v1/reverify and /v1/sso/supabase all use this one partition, so together
            // they get 20 requests per minute by default.
            limiterOptions.AddPolicy("my-product-login", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "my-product-login",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_MY_PRODUCT_LOGIN_PERMITS", 20),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));

            // One shared partition with a default of 60 per minute.
            limiterOptions.AddPolicy("my-product-read", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "my-product-read",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_MY_PRODUCT_READ_PERMITS", 60),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));

            // One shared partition with a default of 10 per minute.
            limiterOptions.AddPolicy("my-product-pairing", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "my-product-pairing",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = RateLimitPermits("VALVORIA_RATE_MY_PRODUCT_PAIRING_PERMITS", 10),
                        Window = TimeSpan.FromMinutes(1),
                        AutoReplenishment = false,
                        QueueLimit = 0
                    }));
        });

        var app = builder.Build();
        // Runs synchronously before the pipeline is set up, so no request is served against an
        // unupgraded schema.
        app.Services.GetRequiredService<SchemaUpgrader>().Upgrade();
        // Notifications start here, after the schema upgrade.
        app.Services.GetRequiredService<NotificationService>().Start();
        // Resolving AdminAuth forces its construction at boot; the instance itself is discarded.
        app.Services.GetRequiredService<AdminAuth>();
        app.Logger.LogInformation("Valvoria build {Version} protocol {ProtocolVersion}", VersionBloc.Build, VersionBloc.Protocol);
        // Placed first in the pipeline so limited endpoints are rejected before any later
        // middleware runs.
        app.UseRateLimiter();

        // RO-PRODUCT-CSP + FE-SHELL: honour ../ui/shell.json headers (CSP) on every response
        app.Use(async (ctx, next) =>
        {
            // Headers are looked up for every request, so changes in the UI asset service apply
            // without a restart.
            var h = app.Services.GetRequiredService<UiAssetService>().Headers();
            foreach (var kv in h)
                if (!string.IsNullOrWhiteSpace(kv.Value)) ctx.Response.Headers[kv.Key] = kv.Value;
            await next();
        });

        // The static branches exist only if the UI root is present at boot; a folder created later
        // is not picked up until restart.
        if (System.IO.Directory.Exists(UiAssetService.UiRoot))
        {
            var commerceFs = new PhysicalFileProvider(Path.Combine(UiAssetService.UiRoot, "commerce"));
            // Only GET requests whose path starts with /commerce/ (any casing) enter this branch.
            // The branch holds only static files, so a missing file ends in 404 and never falls
            // through to the mapped endpoints; HEAD requests do not match.
            app.MapWhen(
                ctx => ctx.Request.Method == HttpMethods.Get && ctx.Request.Path.Value?.StartsWith("/commerce/", StringComparison.OrdinalIgnoreCase) == true,
                commerce => commerce.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = commerceFs,
                    RequestPath = "/commerce"
                }));

            // Same branching for /product/, backed by the "product" subfolder of the UI root.
            app.MapWhen(
                ctx => ctx.Request.Method == HttpMethods.Get && ctx.Request.Path.Value?.StartsWith("/product/", StringComparison.OrdinalIgnoreCase) == true,
                product => product.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(Path.Combine(UiAssetService.UiRoot, "product")),
                    RequestPath = "/product"
                }));

            // Same branching for /assets/, backed by the "assets" subfolder.
            app.MapWhen(
                ctx => ctx.Request.Method == HttpMethods.Get && ctx.Request.Path.Value?.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase) == true,
                assets => assets.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(Path.Combine(UiAssetService.UiRoot, "assets")),
                    RequestPath = "/assets"
                }));
        }

        // AdminApiKey is only checked here to log a warning at boot; it is read from
        // configuration, unlike the environment key used by TenantBind.
        var adminKey = app.Configuration["AdminApiKey"];
        if (string.IsNullOrWhiteSpace(adminKey))
        {
            // WAVE-INT-02 (D-28): InteractionId-tagged boot warning until ops sets AdminApiKey.
            app.Logger.LogWarning("WARNING: AdminApiKey not configured – admin API unprotected [{InteractionId}].", AdminAuth.InteractionId);
        }

        // Preflight handler shared by all routes below: it binds the tenant and returns 204 with
        // no body. Any response headers come from the earlier header middleware.
        var OPTIONS_CORS = (HttpContext ctx) =>
        {
            TenantBind(ctx);
            return Results.NoContent();
        };

        // Every listed route answers OPTIONS with the same handler.
        app.MapOptions("/v1/trials", OPTIONS_CORS);
        app.MapOptions("/v1/licences/modify", OPTIONS_CORS);
        app.MapOptions("/v1/resellers/*", OPTIONS_CORS);
        app.MapOptions("/v1/coverage/*", OPTIONS_CORS);
        app.MapOptions("/v1/packages/{licenceKey}/*", OPTIONS_CORS);
        app.MapOptions("/v1/pairing/{pairCode}/package", OPTIONS_CORS);
        app.MapOptions("/v1/pairing/{pairCode}/ack", OPTIONS_CORS);
        app.MapOptions("/fulfillment/*", OPTIONS_CORS);
        app.MapOptions("/v1/free-seat", OPTIONS_CORS);
        app.MapOptions("/v1/coverage/eligibility", OPTIONS_CORS);

        app.MapPost("/v1/trials", async (HttpContext ctx, TrialRequest req, ValvoriaDbContext db, NotificationService notify) =>
        {
            TenantBind(ctx);

            // Missing fields are the only case answered with 400; every other path returns the
            // same 200 body.
            if (string.IsNullOrWhiteSpace(req.Product) || string.IsNullOrWhiteSpace(req.Email))
            {
                return Results.BadRequest(new { error = "product and email are required" });
            }

            var slug = req.Product.Trim().ToLowerInvariant();
            var rawEmail = req.Email.Trim().ToLowerInvariant();
            var email = EmailIdentity.Canonical(rawEmail);
            // Built once and returned on every remaining path, so callers see no difference
            // between an unknown product, no trial, the cap being hit or a failed send.
            var uniform = Results.Ok(new { ok = true, product = slug });

            // Resolve the catalog product (tenant-scoped when a tenant is given).
            var candidates = await db.Products.IgnoreQueryFilters()
                .Where(p => p.Slug == slug && (req.Tenant == null || p.TenantId == req.Tenant))
                .ToListAsync();
            // Zero matches, or the same slug in several tenants when no tenant is given, ends the
            // request with no action.
            if (candidates.Count != 1) return uniform;
            var product = candidates[0];

            // Re-send an active trial for this email, subject to an
            // abuse cap. Everything is uniform whether or not a trial exists, so
            // the endpoint cannot be used to enumerate customers.
            var lic = await db.Licenses.IgnoreQueryFilters()
                .FirstOrDefaultAsync(l => l.TenantId == product.TenantId && l.Product == slug
                         && (l.ContactEmail == email || l.ContactEmail == rawEmail)
                         && l.Trial && !l.Revoked);
            if (lic == null) return uniform;

            // Sliding 24-hour cap: resends logged in the last day are counted, and from 3 onwards
            // nothing is sent. Example: resends at 09:00, 10:00 and 11:00 block a fourth at 12:00
            // until 09:00 the next day.
            var since = DateTime.UtcNow.AddDays(-1);
            int ct = await db.NotificationLogs.IgnoreQueryFilters()
                .Where(n => n.TenantId == lic.TenantId && n.LicenseId == lic.Id && n.Kind == "trial-resend" && n.At >= since).CountAsync();
            if (ct >= 3) return uniform;

            try
            {
                // The log row is added only after the send returns, so a failed send does not
                // count towards the cap.
                await notify.SendTrialAsync(lic.ContactEmail, product.Name, product.Slug, lic.Id,
                    lic.Tier, product.TrialDays, lic.ExpiryUtc, resend: true);
                db.NotificationLogs.Add(new NotificationLog { TenantId = lic.TenantId, LicenseId = lic.Id, Kind = "trial-resend", At = DateTime.UtcNow });
                await db.SaveChangesAsync();
            }
            catch { /* delivery failure must not change the uniform response */ }
            return uniform;
        }).RequireRateLimiting("guarded-unauth");

        app.MapPost("/v1/coverage/eligibility", async (HttpContext ctx, CoverageEligibilityRequest req, ValvoriaDbContext db) =>
        {
            // Null inputs become empty strings so the length and emptiness checks below treat null
            // and blank alike.
            var key = req.Key?.Trim() ?? "";
            var product = req.Product?.Trim() ?? "";
            var was = req.Was?.Trim() ?? "";
            var isV = req.Is?.Trim() ?? "";
            var atRaw = req.At?.Trim() ?? "";
            // Hardware is kept only when a product is given; with a blank product, hardware "X"
            // becomes "".
            var hardware = string.IsNullOrWhiteSpace(product) ? "" : req.Hardware?.Trim() ?? "";
            // One 400 body serves every validation failure, so the reply does not say which field
            // failed.
            var invalid = Results.BadRequest(new { actionable = false, reason = "input", error = "invalid_input" });
            // Key, was, is and at are required; product and hardware are optional but bounded when
            // present.
            if (string.IsNullOrEmpty(key) || key.Length > 256
                || string.IsNullOrEmpty(was) || was.Length > 64
                || string.IsNullOrEmpty(isV) || isV.Length > 64
                || string.IsNullOrEmpty(atRaw) || atRaw.Length > 64
                || (!string.IsNullOrEmpty(product) && product.Length > 64)
                || (!string.IsNullOrEmpty(hardware) && hardware.Length > 256))
            {
                return invalid;
            }

            // Both versions must parse as semantic versions before the database is touched.
            if (Valvoria.Coverage.SemVer.Parse(was) == null || Valvoria.Coverage.SemVer.Parse(isV) == null)
            {
                return invalid;
            }

            // DateTime.TryParse with no culture argument uses the current culture's formats.
            if (!DateTime.TryParse(atRaw, out var at))
            {
                return invalid;
            }

            // Unlike the trial lookups, this query keeps the context's query filters.
            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.Id == key);
            if (lic == null)
            {
                // An unknown key is answered 200 with a non-actionable view, not 404.
                return Results.Ok(new Valvoria.IssuingService.Coverage.CoverageService.CoverageView(Actionable: false, Reason: "no-licence"));
            }

            var was2 = (Was: was, Is: isV);
            var out2 = (Product: product, Hardware: hardware);
            // A CoverageService is built on this request's context. The "is" version is passed
            // both as PackageVersion and inside the WasIs pair.
            var cov = await new Valvoria.IssuingService.Coverage.CoverageService(db).EvaluateByLicenceAsync(Key: key, Product: product, Hardware: hardware, At: at, PackageVersion: isV, WasIs: was2, Out: out2);
            return Results.Ok(cov);
        }).RequireRateLimiting("guarded-unauth");

        // Money-to-token loop (QC-12): FOC self-service consumes a free seat server-side, bound
        // to this device. Only the /v1/activate redeem path may spend a seat; pure reads never do.
        app.MapPost("/v1/free-seat", async (FreeSeatRequest req, ActivationService svc, AuditService audit, ValvoriaDbContext db) =>
        {
            // The service returns a status string, and only "ok" leads to an audit record.
            var status = await svc.FreeSeatAsync(req.Key, req.MachineId, req.Product);
            if (status == "ok")
            {
                // The licence is reloaded only to find its tenant for the audit principal; if it
                // is missing, the audit step is skipped.
                var lic = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.Key);
                if (lic != null)
                    await audit.RecordAsync(
                        new Principal(lic.TenantId, "self-service", req.MachineId, TeamRole.Viewer),
                        "license.free-seat", lic.Id, req.MachineId, true);
            }
            // Always 200; the outcome is carried in the status field, whatever it is.
            return Results.Ok(new FreeSeatResponse(status));
        }).RequireRateLimiting("guarded-unauth");
        app.MapPost("/fulfillment/{tenant}", async (HttpContext ctx, ValvoriaDbContext db, string tenant, FulfillmentService svc) =>
        {
            // Filters are bypassed because the caller is identified by the route, matched against
            // either tenant id or slug.
            var t = await db.Tenants.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == tenant || x.Slug == tenant);
            if (t == null) return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", tenant) });
            if (!t.Enabled) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Without a webhook secret no signature can be checked, so the request is refused with
            // 503.
            if (string.IsNullOrEmpty(t.WebhookSecret)) return Results.Problem(UiMessages.Format("err.webhookNotConfiguredTenant", t.Slug), statusCode: 503);

            string body;
            // The whole body is read as UTF-8 text first, because the signature is checked over
            // this exact string before any JSON parsing.
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            var sig = ctx.Request.Headers["X-Valvoria-Signature"].ToString();
            if (!WebhookSignature.Verify(t.WebhookSecret, body, sig)) return Results.Unauthorized();

            FulfillEvent? ev;
            // Web defaults give case-insensitive, camelCase property matching; malformed JSON
            // becomes 400.
            try { ev = JsonSerializer.Deserialize<FulfillEvent>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
            catch { return Results.BadRequest(new { error = UiMessages.Get("err.invalidJsonBody") }); }
            if (ev == null || string.IsNullOrWhiteSpace(ev.Type)) return Results.BadRequest(new { error = UiMessages.Get("err.eventTypeRequired") });

            // The event's Tenant is overwritten with the resolved tenant id, so the payload cannot
            // direct fulfillment to another tenant.
            var result = await svc.HandleAsync(ev with { Tenant = t.Id });
            return Results.Ok(new { status = result.Status, licenseId = result.License?.Id, product = result.License?.Product });
        }).RequireRateLimiting("guarded-unauth");
        app.MapPost("/fulfillment/{provider}/{tenant}", async (HttpContext ctx, ValvoriaDbContext db, string provider, string tenant, FulfillmentService svc) =>
        {
            // Unknown provider names give 404 before any tenant lookup.
            if (!CommerceWebhooks.TryParseProvider(provider, out var prov))
                return Results.NotFound(new { error = "unknown commerce provider (stripe|lemonsqueezy|paddle|fastspring)" });
            var t = await db.Tenants.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == tenant || x.Slug == tenant);
            if (t == null) return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", tenant) });
            if (!t.Enabled) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (string.IsNullOrEmpty(t.WebhookSecret)) return Results.Problem(UiMessages.Format("err.webhookNotConfiguredTenant", t.Slug), statusCode: 503);

            string body;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            // Each provider signs with its own header, chosen from the parsed provider.
            var sig = ctx.Request.Headers[CommerceWebhooks.SignatureHeader(prov)].ToString();
            if (!CommerceWebhooks.Verify(prov, t.WebhookSecret, body, sig)) return Results.Unauthorized();

            var ev = CommerceWebhooks.Parse(prov, body, t.Id);
            // Events the parser does not map return 200 "ignored", so the webhook is acknowledged
            // without any fulfillment.
            if (ev == null) return Results.Ok(new { status = "ignored" });

            var result = await svc.HandleAsync(ev);
            return Results.Ok(new { status = result.Status, licenseId = result.License?.Id, product = result.License?.Product });
        }).RequireRateLimiting("guarded-unauth");
        // Admin session login: returns a session token or an MFA challenge.
        app.MapPost("/v1/login", async (HttpContext ctx, ValvoriaDbContext db, LoginRequest req, AuthService auth) =>
        {
            // Both fields must be non-blank before any credential work is done.
            if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
                return Results.BadRequest(new { error = UiMessages.Get("err.emailPasswordRequired") });
            // Set on this request's context before the login call: "*" when the dev admin key
            // matched, otherwise null.
            db.TenantFilter = adminTenant(ctx);
            var c = await auth.BeginLoginAsync(req.Email, req.Password);
            // Failure gives a bare 401 with no reason.
            return c == null ? Results.Unauthorized() : Results.Ok(c);
        }).RequireRateLimiting("my-product-login");
        app.MapPost("/v1/reverify", async (HttpContext ctx, ValvoriaDbContext db, MfaRequest req, AuthService auth) =>
        {
            if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password) || string.IsNullOrWhiteSpace(req.Code))
                return Results.BadRequest(new { error = UiMessages.Get("err.emailPasswordCodeRequired") });
            db.TenantFilter = adminTenant(ctx);
            // The current UTC time is passed in, and the issued session lasts 12 hours.
            var token = await auth.CompleteLoginAsync(req.Email, req.Password, req.Code, DateTime.UtcNow, sessionHours: 12);
            return token == null ? Results.Unauthorized() : Results.Ok(new { token, kind = "session" });
        }).RequireRateLimiting("my-product-login");
        // Supabase Auth SSO (Supabase JWT; workspace product session).
        app.MapPost("/v1/sso/supabase", async (HttpContext ctx, ValvoriaDbContext db, AuthService auth) =>
        {
            if (!auth.SupabaseEnabled)
                return Results.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: StatusCodes.Status503ServiceUnavailable);
            var authz = ctx.Request.Headers["Authorization"].ToString();
            // The "Bearer " prefix is matched case-insensitively and its 7 characters are dropped,
            // so "bearer abc " yields "abc"; any other scheme yields an empty token and 401.
            var accessToken = authz.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authz[7..].Trim() : "";
            if (string.IsNullOrWhiteSpace(accessToken)) return Results.Unauthorized();
            // A null member leads to a second lookup that only tells an unverifiable token apart
            // from a verified user without membership.
            var member = await auth.SupabaseMemberAsync(accessToken);
            if (member == null)
            {
                var supaEmail = await auth.SupabaseEmailFromTokenAsync(accessToken);
                // Distinguish an unverifiable token (401) from a verified principal with
                // no workspace membership (403): no seat is granted either way.
                return supaEmail == null
                    ? Results.Unauthorized()
                    : Results.Json(new { error = "no_workspace_membership" }, statusCode: StatusCodes.Status403Forbidden);
            }
            // If the member's tenant is not found, the tenant field is returned as null instead of
            // failing.
            var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == member.TenantId);
            return Results.Ok(new { email = member.Email, tenantId = member.TenantId,
                tenant = tenant == null ? null : new { id = tenant.Id, slug = tenant.Slug, name = tenant.Name },
                role = member.Role });
        }).RequireRateLimiting("my-product-login");
        app.MapGet("/v1/plans", async (HttpContext ctx, ValvoriaDbContext db) =>
        {
            // Set on this response only, allowing any origin to read the public plan list.
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
            var plans = await db.Plans.Where(p => p.IsPublic).OrderBy(p => p.SortOrder).ToListAsync();
            // Only public plans are returned, in ascending SortOrder, each shaped by PubPlan.
            return Results.Ok(new { plans = plans.Select(p => PubPlan(p, service: true)) });
        }).RequireRateLimiting("guarded-unauth");
        app.MapPost("/v1/resellers/licenses", async (HttpContext ctx, ResellerIssueRequest req, ResellerService svc) =>
        {
            // A missing token header becomes an empty string, which is still passed to
            // AuthenticateAsync; a null reseller gives 401.
            var r = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
            if (r == null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(req.Licensee)) return Results.BadRequest(new { error = UiMessages.Get("err.licenseeRequired") });

            // Product falls back in order: request value, then the reseller's own product, then
            // "nebula".
            var product = !string.IsNullOrWhiteSpace(req.Product) ? req.Product! : (r.Product ?? "nebula");
            // The key is generated before issuing; if the service reports it as a duplicate, the
            // request ends with 409.
            var key = Valvoria.Licensing.LicenseKey.Generate("LIC-", 10);
            DateTime? expiry = null;
            if (!string.IsNullOrEmpty(req.ExpiryUtc))
            {
                // Parsed with the invariant culture; a value without an offset is taken as UTC and
                // the result is adjusted to UTC. An empty string means no expiry, and an
                // unparseable value gives 400.
                if (!DateTime.TryParse(req.ExpiryUtc, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                    return Results.BadRequest(new { error = UiMessages.Get("err.expiryInvalid") });
                expiry = parsed;
            }
            var tier = string.IsNullOrEmpty(req.Tier) ? "pro" : req.Tier;
            // Tier defaults to "pro" and seats to 1 when omitted.
            var res = await svc.IssueAsync(r, key, req.Licensee, product, tier, req.Seats ?? 1, expiry, req.Trial);

            switch (res.Status)
            {
                case "ok":
                {
                    // Activation count is 0 because the licence was just issued; the eight
                    // trailing nulls leave the optional view fields empty.
                    var dto = new AdminLicenseView(res.License!.Id, res.License.Licensee, res.License.Product, res.License.Tier,
                        res.License.Seats, 0, res.License.ExpiryUtc?.ToString("O"), res.License.Revoked, res.License.Trial,
                        res.License.CreatedAt.ToString("O"), null, null, null, null, null, null, null, null);
                    return Results.Created($"/reseller/licenses/{key}", dto);
                }
                // Known refusals map to 403 or 409; any other status string is echoed back in a
                // 400.
                case "over_allocation":
                    return Results.Json(new { error = "over_allocation", message = UiMessages.Get("err.overAllocation") }, statusCode: 403);
                case "product_not_allowed":
                    return Results.Json(new { error = "product_not_allowed" }, statusCode: 403);
                case "duplicate":
                    return Results.Conflict(new { error = "duplicate" });
                default:
                    return Results.BadRequest(new { error = res.Status });
            }
        }).RequireRateLimiting("resellers-issue");

        app.MapGet("/v1/resellers/licenses", async (HttpContext ctx, ResellerService svc) =>
        {
            var r = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
            if (r == null) return Results.Unauthorized();
            // Only licences belonging to the authenticated reseller's id are listed.
            var list = await svc.ListLicensesAsync(r.Id);
            
            return Results.Ok(list.Select(l => new AdminLicenseView(
                l.Id,
                l.Licensee,
                l.Product,
                l.Tier,
                l.Seats,
                l.Activations.Count,
                l.ExpiryUtc?.ToString("O"),
                l.Revoked,
                l.Trial,
                l.CreatedAt.ToString("O"),
                null, null, null, null, null, null, null, null)));
        }).RequireRateLimiting("resellers-read");

        app.MapPost("/v1/resellers/licenses/{id}/revoke", async (HttpContext ctx, string id, ResellerService svc) =>
        {
            var r = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
            if (r == null) return Results.Unauthorized();
            var res = await svc.RevokeAsync(r, id);
            // Any result other than "ok" is reported as 404 not_found.
            return res == "ok" ? Results.Ok(new { status = "revoked", id = id }) : Results.NotFound(new { error = "not_found" });
        }).RequireRateLimiting("resellers-revoke");

        app.Run();
    }

    // WAVE-INT-08 (QC-8): replaces legacy AdminHeader(ctx) with TenantSentinel string.
    static string? adminTenant(HttpContext ctx)
    {
        // Binds first so a matching dev admin key is seen; the result is "*" or null, never
        // another tenant id.
        TenantBind(ctx);
        return ctx.Items["tenant"] is string s ? s : null;
    }

    /// <summary>
    /// Property names are lowercase to match the JSON field names directly; every field is nullable
    /// so a request can carry only some of them.
    /// </summary>
    sealed record UpdatePlanReq(string? name, int? updateMonths, int? graceDays, int? goodwillTerminalMonths,
        int? renewalMonths, bool? terminalGrant, bool? isPublic, int? sortOrder, double? priceOneTime,
        double? priceRenewal, string? currency, string? revenueStatus, string? boundProduct, bool? enabled);

    // Full plan view. Amounts are *Minor (INT64 minor units) rendered as a
    // fixed-point string, never a float (QC-10: no currency rounding).
    static object PubPlan(Plan p, bool service)
    {
        // Bound product and revenue category are both passed through StableProductId before being
        // exposed.
        var bind = StableProductId(p.BoundProduct);
        var cat = StableProductId(p.RevenueCategory);
        // One casing value feeds both contract views below, so product and projection use the same
        // field naming.
        var fn = ContractWireCasing.Snake;
        // Money fields come from the *Minor integer amounts formatted by CatalogCurrency.
        // catalogContractVersion and contractVersion carry the same constant.
        var fields = new
        {
            id = p.Id,
            name = p.Name,
            slug = p.Slug,
            // renewalMonths = months one price-renewal buys. updateMonths is a legacy alias
            // for the same field, bounded 12-24 by the DB check: surface the configured value.
            updateMonths = p.RenewalMonths,
            graceDays = p.GraceDays,
            goodwillTerminalMonths = p.GoodwillTerminalMonths,
            renewalMonths = p.RenewalMonths,
            terminalGrant = p.TerminalGrant,
            priceOneTime = CatalogCurrency.Format(p.PriceOneTimeMinor),
            priceRenewal = CatalogCurrency.Format(p.PriceRenewalMinor),
            currency = p.Currency,
            revenueStatus = p.RevenueStatus,
            boundProduct = bind,
            revenueCategory = cat,
            catalogContractVersion = ContractLock.AdminPlansContract,
            productContractVersion = ContractLock.ProductContractV1,
            contractVersion = ContractLock.AdminPlansContract,
            isPublic = p.IsPublic,
            sortOrder = p.SortOrder,
            createdAt = p.CreatedAt.ToString("O"),
            supersededByPlanId = p.SupersededByPlanId,
            // Wave 33 S1a: compatibility bridge.
            // Fast/Mid/Best Plan API: rendered in the default API shape (ContractWireCasing Snake,
            // see ContractWire.cs R6/K3), fixing the prior camelCase rendering. The casing decision
            // is inside `Plan.ToContractView`, so the two projections below cannot drift apart.
            contractVisiblePlanKey = p.ContractVisiblePlanKey(),
            product = p.ToContractView(projectProjectionFields: false, namingConvention: fn),
            projection = p.ToContractView(projectProjectionFields: true, namingConvention: fn),
        };
        // Returned as an anonymous object, so the field names above become the JSON property names
        // under the serializer's naming policy.
        return fields;
    }
}
