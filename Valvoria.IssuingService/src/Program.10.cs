using System.Text.Json;
using System.Runtime.Versioning;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Valvoria.Licensing;
using Valvoria.Signing;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Compliance;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Licensing;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;

var builder = WebApplication.CreateBuilder(args);

// Phase 11 — run as a Windows service when installed that way (no-op otherwise), so the
// issuing API starts on boot, restarts on failure, and owns its own working directory.
builder.Host.UseWindowsService();

builder.Services.AddSingleton(new ValvoriaAppOptions
{
    ProductionMode = builder.Configuration.GetValue("Valvoria:ProductionMode", false),
    CookieDomain = builder.Configuration["Valvoria:CookieDomain"],
});

// Phase 7a (S1.2) — trust X-Forwarded-For only from the local ingress (Nginx on the same host);
// rate limits must key off the real client IP, which otherwise collapses to 127.0.0.1.
builder.Services.Configure<ForwardedHeadersOptions>(o =>
{
    o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    o.KnownProxies.Add(System.Net.IPAddress.Loopback);
    o.KnownProxies.Add(System.Net.IPAddress.IPv6Loopback);
});

var conn = builder.Configuration.GetConnectionString("Default")
    ?? throw new InvalidOperationException("ConnectionStrings:Default is not set (appsettings.Local.json).");
var dbKeepAlive = builder.Configuration.GetValue("Database:KeepAliveSeconds", 30);
var npgsql = new NpgsqlConnectionStringBuilder(conn);
if (dbKeepAlive > 0) npgsql.KeepAlive = dbKeepAlive;   // survive idle links dropped by NAT/firewalls
npgsql.MinPoolSize = 1;                                 // keep a warm link for fulfillment calls
builder.Services.AddDbContext<ValvoriaDbContext>(o =>
    o.UseNpgsql(npgsql.ConnectionString, npgsql =>
    {
        npgsql.EnableRetryOnFailure(5, TimeSpan.FromSeconds(10), null);
        npgsql.CommandTimeout(90);
    }));
builder.Services.AddSingleton<ITenantKeyResolver, TenantSigningKeyResolver>();
builder.Services.AddScoped<BundleIssuer>();
builder.Services.AddScoped<ComboIssuer>();
builder.Services.AddScoped<TenantSigningKeysClaimer>();
builder.Services.AddScoped<SelfLicenseClaimer>();
builder.Services.AddScoped<AuthService>();
builder.Services.AddHttpClient();
builder.Services.AddScoped<PaymentProvider, StripePaymentProvider>();
builder.Services.AddScoped<PaymentProvider, LemonSqueezyPaymentProvider>();
builder.Services.AddScoped<SubscriptionSyncService>();
builder.Services.AddScoped<ProcessorExportSyncService>();
builder.Services.AddScoped<TeamService>();

// Phase 7a (S1.1-c) — centrally-issued, signed period credit blocks.
builder.Services.AddSingleton<System.Security.Cryptography.ECDsa>(_ =>
    string.IsNullOrWhiteSpace(ValvoriaRuntime.CreditBlockPrivateKeyPkcs8)
        ? System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256)
        : Valvoria.IssuingService.Credits.CreditBlockSigner.RestoreKey(ValvoriaRuntime.CreditBlockPrivateKeyPkcs8));
builder.Services.AddScoped<Valvoria.IssuingService.Credits.CreditBlockIssuer>();

try
{
    var creditKey = builder.Services.BuildServiceProvider().GetRequiredService<System.Security.Cryptography.ECDsa>();
    var creditPub = Convert.ToBase64String(creditKey.ExportSubjectPublicKeyInfo());
    if (string.Equals(ValvoriaRuntime.CreditBlockLastPublishedPublicKeyB64, creditPub, StringComparison.Ordinal))
    {
        Console.WriteLine("[Startup] Credit block signing key matches the last published public key");
    }
    else if (string.IsNullOrWhiteSpace(ValvoriaRuntime.CreditBlockLastPublishedPublicKeyB64))
    {
        Console.WriteLine($"[Startup] Credit block signing key: PUB {creditPub} — add Valvoria:CreditBlocks:LastPublishedPublicKeyB64 " +
            "to appsettings.Local.json and rebuild the valvoria-credits image before deploying signer software.");
    }
    else
    {
        Console.WriteLine($"[Startup] Credit block signing key: PUB {creditPub} (differs from build pin — incompatible blocks until signer is rebuilt)");
    }
}
catch (Exception ex)
{
    Console.WriteLine($"[Startup] Credit block key preflight warning: {ex.Message}");
}

builder.Services.AddHttpClient("centralised-credits", c =>
{
    c.BaseAddress = new Uri(ValvoriaRuntime.CreditBlockCentralUrl.TrimEnd('/'));
    c.Timeout = TimeSpan.FromSeconds(ValvoriaRuntime.CreditBlockRenewalHttpAttemptTimeoutSeconds);
});

// Phase 7 — destructive-action confirmation + step-up re-auth for sensitive endpoints
builder.Services.AddSingleton<DestructiveActionConfirmationGuard>();
builder.Services.AddScoped<SensitiveAuthGuard>();
builder.Services.AddScoped<ForgetSigningKeyClaimer>();

// Phase 11 — SSO identity provider (tenant OIDC clients)
// Phase 11.1 — billing + Supabase identity (see docs/PRICING.md). Billing = Lemon Squeezy.
builder.Services.AddScoped<SupabaseIdentityLinkService>();
builder.Services.AddHttpClient<SupabaseIdentityProvider>();
builder.Services.AddHostedService<SupabaseIdentityBackgroundSync>();

// Phase 12 adoption lift — OAuth/OIDC sign-in providers (GitHub, Google)
builder.Services.AddSingleton(ValvoriaSsoSecrets.LoadOAuthOptions());
// Cloudflare switch — reads cf-connecting-ip et al. behind the CF orange cloud, not XFF.
builder.Services.AddSingleton<Valvoria.IssuingService.Security.EdgeOptions>();
builder.Services.AddTransient<Valvoria.IssuingService.Security.EdgeHeaderMiddleware>();

builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

    // Per-route policies keep each sensitive path's budget independent — a shared limiter
    // would let one route (e.g. full-tile key rendering) starve unrelated calls.
    RateLimiterOptionsExtensions.AddFixedWindowLimiter(options, "fulfillment-issue", c =>
    {
        c.PermitLimit = ValvoriaRuntime.FulfillmentIssueLimitPerMinute;
        c.Window = TimeSpan.FromMinutes(1);
        c.QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst;
        c.QueueLimit = 0;
    });
    RateLimiterOptionsExtensions.AddFixedWindowLimiter(options, "portal-tiles", c =>
    {
        c.PermitLimit = ValvoriaRuntime.PortalTilesLimitPerMinute;
        c.Window = TimeSpan.FromMinutes(1);
        c.QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst;
        c.QueueLimit = 0;
    });
    RateLimiterOptionsExtensions.AddFixedWindowLimiter(options, "auth", c =>
    {
        c.PermitLimit = Math.Min(ValvoriaRuntime.FulfillmentIssueLimitPerMinute, 60);
        c.Window = TimeSpan.FromMinutes(1);
        c.QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst;
        c.QueueLimit = 0;
    });
    RateLimiterOptionsExtensions.AddFixedWindowLimiter(options, "license-ops", c =>
    {
        c.PermitLimit = ValvoriaRuntime.FulfillmentIssueLimitPerMinute;
        c.Window = TimeSpan.FromMinutes(1);
        c.QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst;
        c.QueueLimit = 0;
    });
    RateLimiterOptionsExtensions.AddFixedWindowLimiter(options, "platform-admin", c =>
    {
        c.PermitLimit = Math.Max(30, ValvoriaRuntime.FulfillmentIssueLimitPerMinute / 2);
        c.Window = TimeSpan.FromMinutes(1);
        c.QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst;
        c.QueueLimit = 0;
    });
});

builder.Services.AddSingleton(new UpstreamConfigurationHealthService(
    ValvoriaProductionMode: ValvoriaRuntime.ProductionMode,
    CredentialsPath: builder.Configuration["GoogleCredentialsPath"],
    CredentialsJson: builder.Configuration["GoogleCredentialsJson"],
    SheetId: builder.Configuration["SheetId"],
    WithholdExecutionSecrets: false));

var app = builder.Build();

// Phase 5 — single-service production: API + React dashboard + marketing adapter on
// one origin, issuing-key load path hardened, browser security headers on every response.
if (ValvoriaRuntime.ProductionMode)
{
    ValvoriaRuntime.ValidateProductionMode();
}

// Strict-Transport-Security header on every response.
app.Use(async (context, next) =>
{
    context.Response.Headers.Append("Strict-Transport-Security", "max-age=31536000; includeSubDomains");
    await next();
});
// Phase 15b — React build under wwwroot/_ui
var uiRoot = ResolveUiDirectory(builder.Environment);
if (uiRoot is not null)
{
    var uiFiles = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(uiRoot);
    app.UseDefaultFiles(new DefaultFilesOptions
    {
        FileProvider = uiFiles,
        RequestPath = "",
        DefaultFileNames = new List<string> { UiAssetPaths.MarketingHtml, UiAssetPaths.PortalHtml, "index.html" },
    });
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = uiFiles,
        RequestPath = "",
    });
}

var localizationOptions = new RequestLocalizationOptions()
    .SetDefaultCulture(LocalizationOptions.DefaultCulture)
    .AddSupportedCultures(LocalizationOptions.SupportedCultures)
    .AddSupportedUICultures(LocalizationOptions.SupportedCultures);
localizationOptions.FallBackToParentCultures = true;
localizationOptions.FallBackToParentUICultures = true;
app.UseRequestLocalization(localizationOptions);

var kek = TenantKeyEncryption.ParseKek(ValvoriaRuntime.KeyEncryptionKeyB64);

// On production we deliberately do NOT auto-migrate at startup: the Postgres migrate role
// has broad DDL rights and we don't want a booting API process (reachable over the network)
// to run schema changes with that credential. Dev still migrates on boot for convenience.
await using (var scope = app.Services.CreateAsyncScope())
{
    var health = scope.ServiceProvider.GetRequiredService<UpstreamConfigurationHealthService>();
    var reports = health.Evaluate();
    var services = new[] { "stripe", "google_sheets", "lemon_squeezy", "supabase_identity" };
    var errors = reports
        .Where(r => services.Contains(r.Service, StringComparer.Ordinal) && r.Status == "error")
        .ToArray();
    var warnings = reports
        .Where(r => services.Contains(r.Service, StringComparer.Ordinal) && r.Status == "warning")
        .ToArray();
    if (errors.Length > 0)
        Console.WriteLine($"[Startup] Upstream config errors ({errors.Length} service(s) incomplete — see /integrations/health):");
    else if (warnings.Length > 0)
        Console.WriteLine($"[Startup] Upstream config warnings ({warnings.Length} service(s) optional/degraded — see /integrations/health)");
    else
        Console.WriteLine("[Startup] Upstream config OK (Stripe, Google Sheets, LS, Supabase)");

    var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
    if (!app.Environment.IsDevelopment())
    {
        var applied = (await db.Database.GetAppliedMigrationsAsync()).ToHashSet();
        var defined = db.Database.GetMigrations().ToHashSet();
        var pending = defined.Except(applied).ToList();
        if (pending.Count > 0)
            throw new InvalidOperationException(
                $"Production refuses to start with {pending.Count} unapplied EF migration(s): {string.Join(", ", pending)}. " +
                "Run migrations via the migrate role (valvoria-migrate.service) before starting the API.");
    }
    else
    {
        await db.Database.MigrateAsync();
    }

    // First run: no platform operator yet. Idempotent — never fights hardening.
    var hasOperator = await db.TeamMembers.AnyAsync(m => m.TenantId == "default" && m.Role == "admin");
    if (!hasOperator)
    {
        var bootstrapEmail = (Environment.GetEnvironmentVariable("VALVORIA_BOOTSTRAP_EMAIL") ?? "").Trim().ToLowerInvariant();
        var bootstrapPassword = Environment.GetEnvironmentVariable("VALVORIA_BOOTSTRAP_PASSWORD") ?? "";
        var hardenRequested = string.Equals(
            Environment.GetEnvironmentVariable("VALVORIA_BOOTSTRAP_HARDEN"),
            "true",
            StringComparison.OrdinalIgnoreCase);

        if (hardenRequested)
        {
            await OperatorHardening.HardenAsync(db, scope.ServiceProvider.GetRequiredService<AuthService>());
        }
        else
        {
            var team = scope.ServiceProvider.GetRequiredService<TeamService>();
            var auth = scope.ServiceProvider.GetRequiredService<AuthService>();

            var provisioned = await OperatorBootstrap.EnsurePlatformOperatorAsync(
                db, team, bootstrapEmail, bootstrapPassword, Valvoria.IssuingService.Services.CrossTenantRead.Exec());

            var operatorMember = await db.TeamMembers
                .IgnoreQueryFilters()
                .FirstAsync(m => m.TenantId == "default" && m.Role == "admin" && m.Enabled);

            if (provisioned)
            {
                Console.WriteLine("[Startup] First-run operator ready (account email matches Supabase when used)");
            }
            else
            {
                Console.WriteLine($"[Startup] Operator already exists ({operatorMember.Email})");
            }
        }
    }

    // First run: no marketing tenant with a managed signing key yet. Self-heal + optional seed + claim.
    const string marketingSlug = "valvoria-marketing";
    var signingMarketing = await db.Tenants
        .FirstOrDefaultAsync(t => (t.Slug == marketingSlug || t.Id == "valvoria-marketing")
            && t.SigningKeyEnc != null);
    if (signingMarketing is null)
    {
        var claimed = await SigningSelfHeal.EnsureSigningTenantestringlyAsync(
            db, kek, CrossTenantRead.Exec());
        if (claimed is not null)
        {
            signingMarketing = await db.Tenants.FirstOrDefaultAsync(t => t.Id == claimed.TenantId);
            Console.WriteLine($"[Startup] Self-heal claimed signing tenant '{claimed.TenantId}'");
        }
    }

    signingMarketing ??= await db.Tenants
        .FirstOrDefaultAsync(t => t.Slug == marketingSlug && t.SigningKeyEnc != null);
    if (signingMarketing is null)
    {
        var claimer = scope.ServiceProvider.GetRequiredService<TenantSigningKeysClaimer>();
        var claimed = await claimer.EnsureRowsAndClaimAsync();

        if (claimed is null && ValvoriaRuntime.MarketingSeedOnStart)
        {
            var notes = new Dictionary<string, string?>
            {
                ["marketing"] = ValvoriaRuntime.MarketingNotesProductionOverride
                    ?? (ValvoriaRuntime.ProductionMode
                        ? MarketingProductNotes.ProductionDefaultNote
                        : MarketingProductNotes.LoadNotes()),
            };
            var env = scope.ServiceProvider.GetRequiredService<IWebHostEnvironment>();
            MarketingProductNotes.ApplyIfPresent(notes, env.ContentRootPath);
            await DevelopmentSeed.SeedMarketingDemoAsync(
                db,
                kek,
                notes,
                overwriteExistingKeys: false);
            claimed = await claimer.EnsureRowsAndClaimAsync();
        }

        if (claimed is null)
        {
            Console.WriteLine(
                "[Startup] WARNING: no marketing tenant with a signing key — self-heal unavailable " +
                "(is KEY_ENCRYPTION_KEY_B64 the key that encrypted that row?).");
        }
        else
        {
            signingMarketing = await db.Tenants.FirstOrDefaultAsync(t => t.Id == claimed.TenantId);
            Console.WriteLine($"[Startup] Self-heal claim failed; claimed '{claimed.TenantId}'");
        }
    }
    else
    {
        Console.WriteLine($"[Startup] Marketing signing tenant present ({signingMarketing.Slug} id={signingMarketing.Id}; skip create+claim)");
    }

    var selfLicenseTenantId = ValvoriaRuntime.SelfLicenseTenantSlug;
    if (!string.IsNullOrEmpty(selfLicenseTenantId))
    {
        var agent = await db.Tenants.FirstOrDefaultAsync(t =>
            t.Slug == selfLicenseTenantId || t.Id == selfLicenseTenantId);
        if (agent is null)
        {
            Console.WriteLine($"[Startup] WARNING: {ValvoriaRuntime.SelfLicenseTenantEnvVar}='{selfLicenseTenantId}' does not match any tenant — self-license issuance will fail (HTTP 503).");
        }
        else if (string.IsNullOrEmpty(agent.SigningKeyEnc) && string.IsNullOrWhiteSpace(agent.SigningKeyPkcs8))
        {
            Console.WriteLine($"[Startup] WARNING: tenant '{selfLicenseTenantId}' used for self-license but has no signing key — issuance will fail (HTTP 503).");
        }
    }

    // One-time bootstrap when the app tree ships with _ui pre-built but the DB tables are empty.
    // Set Valvoria:BootstrapCatalogOnEmpty=true on a first production install, then flip back to
    // false — BootstrapCatalogJson can override pricing and would clobber live Stripe ids on restart.
    if (ValvoriaRuntime.BootstrapCatalogOnEmpty
        && ValvoriaRuntime.BootstrapCatalogJson is not null
        && ValvoriaRuntime.BootstrapCatalogJson.Length > 0
        && !await db.Tenants.AnyAsync(t => t.Id != "valvoria-marketing"))
    {
        const string valvoriaSeedSlug = "valvoria";
        var platformValvoria = await db.Tenants.FirstOrDefaultAsync(t => t.Id == valvoriaSeedSlug);
        const string highestHex = "9e6d4f1a2c8b7e3d5f0a9c6e4d8b2f7a1c5e9d3b6f0a8c7e4d2b9f5a1e7c6d0";
        platformValvoria ??= new Tenant
        {
            Id = valvoriaSeedSlug,
            Name = "Valvoria",
            Slug = valvoriaSeedSlug,
            Plan = "pilot",
            Enabled = true,
            ThemeJson = """{"primaryColour":"#9e6d4f","displayText":"Valvoria"}""",
            RefreshWindowDays = 14,
            RevocationEpoch = 7340032,
            RevocationDelta = highestHex,
            TelemetryConsent = true,
            WebhookSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        };
        db.Tenants.Add(platformValvoria);
        await db.SaveChangesAsync();

        const int shippedProductCount = 2;
        const int shippedTierCount = 11;
        await DevelopmentSeed.ResetCatalogAsync(db, platformValvoria.Id);
        await DevelopmentSeed.SeedCatalogAsync(db, platformValvoria.Id, kek, ValvoriaRuntime.BootstrapCatalogJson);
        await DevelopmentSeed.SeedDemoCustomerDataAsync(db, platformValvoria.Id);

        var products = await db.Products.Where(p => p.TenantId == platformValvoria.Id).CountAsync();
        var tiers = await db.ProductTiers.Where(t => t.TenantId == platformValvoria.Id).CountAsync();
        if (products != shippedProductCount || tiers != shippedTierCount)
            throw new InvalidOperationException(
                $"Post-bootstrap catalog verification failed: expected {shippedProductCount} Valvoria products / {shippedTierCount} tiers, saw {products} / {tiers}. " +
                "Review VALVORIA_BOOTSTRAP_CATALOG_JSON and DevelopmentSeed.SeedCatalogAsync filters.");
        Console.WriteLine($"[Startup] One-shot seeded '{platformValvoria.Id}' catalog: {products} products / {tiers} tiers");
    }
}

var forwardedOptions = new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
};
forwardedOptions.KnownProxies.Add(System.Net.IPAddress.Loopback);
forwardedOptions.KnownProxies.Add(System.Net.IPAddress.IPv6Loopback);
app.UseForwardedHeaders(forwardedOptions);

app.MapPost("/upload-icon", async (HttpContext ctx) =>
{
    // Fail closed: an anonymous upload is refused.
    if (!ValvoriaRuntime.AdminApiKey.IsAdmin(ctx))
        return Results.Unauthorized();
    var form = await ctx.Request.ReadFormAsync();
    var file = form.Files.GetFile("file");
    if (file == null || form.Files.Count != 1) return Results.BadRequest("expected exactly one file");
    if (file.ContentType != "application/zip") return Results.BadRequest("expected .zip");
    var bytes = new byte[file.Length];
    using (var stream = file.OpenReadStream())
        await stream.ReadExactlyAsync(bytes);

    var id = BundleIssuer.SanitizeId(ctx.Request.Query["product"].FirstOrDefault());
    var rest = Path.Combine(ValvoriaRuntime.ProductsDir, "outbound", id);
    var tmp = Path.Combine(ValvoriaRuntime.ProductsDir, "outbound", Guid.NewGuid().ToString("N") + ".extracting");
    try
    {
        // Keep the canonical bundle gate equivalent to the dashboard create path. Without these
        // checks the API key may create `outbound/{id}` through upload-icon, but catalog-hash then
        // rejects it because that same bundle lacks library/ or no longer parses as a canonical tree.
        BundleIssuer.ValidateZipEntries(bytes);
        BundleIssuer.ExtractBundle(bytes, tmp);
        await DashboardBundles.PutBundleCanonicallyAsync(id, tmp, isCreate: false, rest);
        return Results.Ok(new { icon = "ok", product = id });
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(ex.Message);
    }
    finally
    {
        try
        {
            BundleIssuer.DeleteDirectory(tmp);
        }
        catch
        {
        }
    }
});

// SSO identity provider + public auth-discovery endpoints
app.MapSso(ValvoriaRuntime.ProductionMode);

app.UseRateLimiter();

// Opt-in soft-block for click-wrap usage (see docs/CONTRACT.md §7.4).
// Default false. Enable by setting Valvoria:ClickWrapUsage:SoftBlock:Enabled=true.
app.MapClickWrapUsageSoftBlock();

app.UseMiddleware<DisabledTenantGateMiddleware>();

// Phase 7 (S3.2) — convert stray exceptions to a clean 500 ProblemDetails response so
// no stack trace or internal path leaks to the caller.
app.UseMiddleware<GlobalExceptionHandlerMiddleware>();

// HCI-3 G2c — correlation-id seam: the X-Request-ID header and the per-logger id= token
// let operators stitch a request back together across hops.
app.UseHostRequestId();

// Marketing pages revalidate on every load — the HTML carries the asset manifests and
// links every bundle with a new content hash. Product pages stay aggressively cacheable
// below, so this header never applies to a hashed file.
// NOTE: .html files under _ui/assets (the account portal's sign-up/sign-in) must NOT get
// no-store — the account area caches nothing, but the docs do — so this stays scoped to
// the root marketing shell, not the whole build directory.
// HCI-3 security fix (REVIEW): use Path.GetRelativePath on normalized full paths instead of
// string-prefix Substring. The old code ASSUMED the request path lined up character-for-char
// with the resolved uiRoot, which is NOT guaranteed:
//   (1) On Windows, Path.GetFullPath(uiRoot) can return a short path (e.g. C:\PROGRA~1\…) while
//       context.Request.Path is a long path; prefix lengths differ → wrong relative slug → bad
//       no-store/ETag decisions (potentially leaking no-store onto hashed assets).
//   (2) Any case mismatch between serialized request.Path casing and the filesystem meant
//       relative.Substring(0, slash).Length didn't index the right prefix at all.
// GetRelativePath performs a proper component-wise strip + preserves the path-traversal guard
// (`..` leading would make IsRootMarketingAsset fail-CLOSED to aggressive caching, never leak
// no-store, and never throw). The StartsWith-on-uiRoot check already ensures the canonical URL
// shape, so a relative path reaching this code starts with the bundle's own RequestPath ("" for
// the synthetic root marketing shell, "/docs" for the docs shell, plus "/assets/…").
app.Use(async (context, next) =>
{
    if ((HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method))
        && IsRootMarketingAsset(context, uiRoot))
    {
        context.Response.Headers.CacheControl = "no-store, max-age=0";
    }
    await next();
});

// Phase 7 (S2.1) — When the React UI is served (same-origin, dual hostname), reject a GET
// that routes to index.html but carries a `kr_admin` cookie (client-visible — an XSS could
// confuse the bundle into rendering the platform-admin surface gated only by a cookie).
app.MapFallback((HttpContext ctx) =>
{
    return Results.File(
        Path.Combine(uiRoot!, UiAssetPaths.PortalHtml),
        "text/html; charset=utf-8");
});
app.Use(async (context, next) =>
{
    if (uiRoot is not null
        && HttpMethods.IsGet(context.Request.Method)
        && context.Request.Path == "/"
        && context.Request.Cookies["kr_admin"] is { Length: > 0 })
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(
            JsonSerializer.Serialize(new { error = "admin_cookie_in_ui_mode",
                hint = "UI is served; use the host signer screen, not the legacy HTML pages." }));
        return;
    }
    await next();
});

// Phase 8 — public policy / status pages required by the platform review.
// Direct file delivery: the pages are self-contained HTML and must stay reachable even
// when the marketing shell fails to boot, so they carry their own navigation back out.
var staticPageCache = new FileExtensionContentTypeProvider();
async Task ServeStaticPageAsync(HttpContext ctx, string relative)
{
    var path = Path.Combine(uiRoot ?? app.Environment.WebRootPath ?? "", relative);
    if (!File.Exists(path)) { ctx.Response.StatusCode = StatusCodes.Status404NotFound; return; }
    var ext = Path.GetExtension(path);
    var duration = IsContentHashedAsset(relative) ? TimeSpan.FromDays(30) : TimeSpan.FromMinutes(10);
    string? mediaType = ext.ToLowerInvariant() switch
    {
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".ttf" => "font/ttf",
        ".svg" => "image/svg+xml",
        _ => staticPageCache.TryGetContentType($".{ext.TrimStart('.')}", out var mt) ? mt : "text/html; charset=utf-8",
    };
    ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
    if (ext.Equals(".html", StringComparison.OrdinalIgnoreCase))
        ctx.Response.Headers.CacheControl = "no-store, max-age=0";
    else
        ctx.Response.Headers["Cache-Control"] = $"public, max-age={(int)duration.TotalSeconds}";

    if (EvidentiaryPayloadGuard.IsEvidentiaryDeliveryPath(relative) &&
        ctx.Request.Cookies.TryGetValue(ValvoriaAuthConstants.HostCookieName, out var tok) &&
        await EvidentiaryPayloadGuard.RejectIfTamperedAsync(ctx, mediaType, path))
    {
        return;
    }

    await Results.File(path, mediaType).ExecuteAsync(ctx);
}
app.MapGet("/privacy", ctx => ServeStaticPageAsync(ctx, UiAssetPaths.PrivacyHtml));
app.MapGet("/security", ctx => ServeStaticPageAsync(ctx, UiAssetPaths.SecurityHtml));
app.MapGet("/status", ctx => ServeStaticPageAsync(ctx, UiAssetPaths.StatusHtml));
app.MapGet("/terms",   ctx => ServeStaticPageAsync(ctx, UiAssetPaths.TermsHtml));
app.MapGet("/lp",      ctx => ServeStaticPageAsync(ctx, UiAssetPaths.LandingHtml));
app.MapGet("/docs",    ctx => ServeStaticPageAsync(ctx, UiAssetPaths.DocsHtml));
app.MapGet("/sample-deliverables.html", ctx => ServeStaticPageAsync(ctx, UiAssetPaths.SampleDeliverablesHtml));
// The signature evidence sheet (assets/signature-spec-sample.html) is a linked subpage of
// sample-deliverables — serve the file on its own host path so that link doesn't 404.
app.MapGet("/assets/signature-spec-sample.html", ctx =>
    ServeStaticPageAsync(ctx, Path.Combine("assets", "signature-spec-sample.html")));

// ── API kind taxonomy (Phase 10.4) ────────────────────────────────────────────
app.MapGet("/api-kinds", () => ValvoriaDomain.ApiKincstringlyDefinitions);

// ── Tenant theme + smtp (dashboard self-service) ───────────────────────────────
app.MapModuleApi(ValvoriaRuntime.ProductionMode);

var selfSignupPlan = ValvoriaRuntime.SelfSignupDefaultPlan;

app.MapPost("/auth/supabase-session", async (
    HttpContext ctx,
    ValvoriaDbContext db,
    SupabaseSessionRequest req,
    AuthService auth,
    TeamService team) =>
{
    if (!auth.SupabaseEnabled)
    {
        return Results.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    var accessToken = req.AccessToken;
    if (string.IsNullOrWhiteSpace(accessToken))
    {
        var authz = ctx.Request.Headers["Authorization"].ToString();
        if (authz.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            accessToken = authz["Bearer ".Length..].Trim();
        }
    }

    if (string.IsNullOrWhiteSpace(accessToken))
    {
        return Results.BadRequest(new { error = UiMessages.Get("err.idTokenRequired") });
    }

    // No account for this Supabase user yet: create a self-signup tenant (when enabled) and retry once.
    var now = DateTime.UtcNow;
    var resolved = await auth.SupabaseSessionAsync(accessToken, now);
    var created = false;
    if (resolved is null)
    {
        var email = await auth.SupabaseEmailFromTokenAsync(accessToken);
        if (email is null) return Results.Unauthorized();
        if (string.IsNullOrEmpty(selfSignupPlan))
        {
            return Results.Json(new { error = UiMessages.Get("err.noAccountForEmail") }, statusCode: StatusCodes.Status404NotFound);
        }
        await EnsureSelfSignupTenantAsync(db, team, kek, email, selfSignupPlan);
        resolved = await auth.SupabaseSessionAsync(accessToken, now);
        if (resolved is null)
        {
            // Reaching here means the Supabase session is genuinely never going to resolve —
            // NO Valvoria tenant exists for this email even after an explicit account creation —
            // a split-identity state, not a still-propagating one.
            return Results.Json(new { error = UiMessages.Get("err.noAccountForEmail") }, statusCode: StatusCodes.Status404NotFound);
        }
        created = true;
    }
    var (token, m) = resolved.Value;
    var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == m.TenantId);
    return Results.Ok(new
    {
        token,
        kind = "session",
        role = m.Role,
        email = m.Email,
        created,
        tenant = tenant is null ? null : new { tenant.Id, tenant.Slug, tenant.Name, tenant.Plan },
    });
});

// ── OAuth sign-in (GitHub, Google) ────────────────────────────────────────────
// GET  /auth/oauth/{provider}                 — start: state cookie + redirect to the provider
// GET  /auth/oauth/{provider}/callback        — verify state, exchange code, verify e-mail, issue a VALVORIA session, redirect to the dashboard
var oauth = ValvoriaSsoSecrets.LoadOAuthOptions();
var oauthBase = ValvoriaRuntime.OAuthBase;

// Where the OAuth providers send the user back: this very origin unless a public base is configured.
string OAuthCallback(HttpContext ctx, string provider)
{
    var root = string.IsNullOrEmpty(oauthBase) ? $"https://{ctx.Request.Host}" : oauthBase!.TrimEnd('/');
    return $"{root}/auth/oauth/{provider}/callback";
}

app.MapGet("/auth/supabase-config", () =>
{
    var url = ValvoriaRuntime.SupabaseUrl;
    var anon = ValvoriaRuntime.SupabaseAnonPublicKey;
    var enabled = !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(anon);
    return Results.Ok(new { enabled, url = enabled ? url : null, anonKey = enabled ? anon : null });
});

app.MapGet("/auth/oauth/{provider}", (HttpContext ctx, string provider) =>
{
    var app2 = oauth.Get(provider);
    // Generic message for both "unknown provider" and "provider not configured" so the
    // callback shape doesn't expose which providers are actually live.
    if (app2 is null)
    {
        return SsoError(UiMessages.Get("err.authFailed"));
    }

    var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    ctx.Response.Cookies.Append("kr_oauth_state", state, new CookieOptions
    {
        HttpOnly = true,
        Secure = true,
        SameSite = SameSiteMode.Lax,   // Lax: it must survive the top-level GET redirect back
        Path = "/auth/oauth",          // ...so the Strict session cookie never travels here
        MaxAge = TimeSpan.FromMinutes(10),
    });
    return Microsoft.AspNetCore.Http.Results.Redirect(OAuthProviders.AuthorizeUrl(provider, app2, OAuthCallback(ctx, provider), state), false, false);
});

app.MapGet("/auth/oauth/{provider}/callback", async (
    HttpContext ctx,
    ValvoriaDbContext db,
    TeamService team,
    AuthService auth,
    string provider,
    string? code,
    string? state,
    string? error) =>
{
    var app2 = oauth.Get(provider);
    if (app2 is null)
    {
        return SsoError(UiMessages.Get("err.authFailed"));
    }

    var cookieState = ctx.Request.Cookies["kr_oauth_state"];
    ctx.Response.Cookies.Delete("kr_oauth_state", new CookieOptions { Path = "/auth/oauth" });
    if (!string.IsNullOrEmpty(error)) return SsoError(error);
    if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state)
        || string.IsNullOrEmpty(cookieState) || !ConstantTimeStringEquals(state, cookieState))
    {
        return SsoError(UiMessages.Get("err.authFailed"));
    }

    var email = await OAuthProviders.ExchangeEmailAsync(provider, app2, code, OAuthCallback(ctx, provider));
    if (string.IsNullOrEmpty(email)) return SsoError(UiMessages.Get("err.authFailed"));
    email = email.Trim().ToLowerInvariant();

    // Find an enabled member with this verified e-mail, preferring one outside the default
    // tenant, newest first.
    TeamMember? existing;
    existing = await db.TeamMembers.IgnoreQueryFilters()
        .Where(x => x.Email == email && x.Enabled)
        .OrderByDescending(x => x.TenantId != "default")
        .ThenByDescending(x => x.CreatedAt)
        .FirstOrDefaultAsync();
    if (existing is null)
    {
        if (string.IsNullOrEmpty(selfSignupPlan))
        {
            return SsoError(UiMessages.Get("err.noAccountForEmail"));
        }
        existing = await EnsureSelfSignupTenantAsync(db, team, kek, email, selfSignupPlan);
    }
    var token = await auth.IssueSessionAsync(existing, DateTime.UtcNow);
    // Hand the session back on the URL fragment (never a query string — a fragment is not
    // sent in logs or referrers). The dashboard shell reads it, stores it, and strips it.
    return Microsoft.AspNetCore.Http.Results.Redirect("/dashboard#kr_session=" + Uri.EscapeDataString(token), false, false);
});

// ── Platform endpoints (admin only) ──────────────────────────────────────────

app.MapPost("/platform/tenants", async (
    HttpContext ctx,
    ValvoriaDbContext db,
    TeamService team,
    CreateTenantRequest req) =>
{
    var denied = PlatformAdmin(ctx);
    if (denied is not null) return denied;
    if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.Slug))
    {
        return Results.BadRequest(new { error = UiMessages.Get("err.nameSlugRequired") });
    }
    var slug = req.Slug.Trim().ToLowerInvariant();
    if (await db.Tenants.AnyAsync(t => t.Slug == slug))
    {
        return Results.Conflict(new { error = UiMessages.Format("err.slugExists", slug) });
    }

    var (signingPublicKey, signingKeyEnc) = TenantSigning.Generate(kek);

    var tenant = new Tenant
    {
        Name = req.Name.Trim(), Slug = slug, Plan = req.Plan,
        WebhookSecret = GenerateWebhookSecret(),
        SigningKeyEnc = signingKeyEnc, SigningPublicKey = signingPublicKey,
        SubscriptionRenewsUtc = UtcForClient(req.RenewsUtc),
        SubscriptionStatus = string.IsNullOrWhiteSpace(req.Status) ? null : req.Status,
    };
    db.Tenants.Add(tenant);
    await db.SaveChangesAsync();

    var owner = await team.CreateAsync(tenant.Id, req.Name.Trim() + " (owner)", "owner", req.OwnerEmail);
    return Results.Created($"/platform/tenants/{tenant.Id}", new
    {
        tenantId = tenant.Id, name = tenant.Name, slug = tenant.Slug, plan = tenant.Plan,
        ownerToken = owner.Token,
        webhookSecret = tenant.WebhookSecret, webhookPath = $"/webhooks/fulfill/{tenant.Slug}",
        signingPublicKey = tenant.SigningPublicKey,
    });
});

app.MapGet("/platform/tenants/{slug}", async (HttpContext ctx, ValvoriaDbContext db, string slug) =>
{
    var denied = PlatformAdmin(ctx);
    if (denied is not null) return denied;
    var t = await db.Tenants.FirstOrDefaultAsync(x => x.Slug == slug || x.Id == slug);
    if (t is null)
    {
        return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFoundSlug", slug) });
    }

    var products = await db.Products.Where(p => p.TenantId == t.Id).CountAsync();
    var tiers = await db.ProductTiers.Where(x => x.TenantId == t.Id).CountAsync();
    return Results.Ok(new
    {
        tenantId = t.Id, name = t.Name, slug = t.Slug, plan = t.Plan, enabled = t.Enabled,
        subscriptionRenewsUtc = t.SubscriptionRenewsUtc, status = t.SubscriptionStatus,
        secretProtectionVersion = t.SecretProtectionVersion,
        productCount = products, tierCount = tiers,
    });
});

app.MapPatch("/platform/tenants/{id}", async (
    HttpContext ctx, ValvoriaDbContext db, string id, UpdateTenantRequest req) =>
{
    var denied = PlatformAdmin(ctx);
    if (denied is not null) return denied;
    var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
    if (t is null)
    {
        return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", id) });
    }

    if (req.Enabled is not null) t.Enabled = req.Enabled.Value;
    if (!string.IsNullOrWhiteSpace(req.Plan)) t.Plan = req.Plan.Trim().ToLowerInvariant();
    if (req.RenewsUtc is not null) t.SubscriptionRenewsUtc = UtcForClient(req.RenewsUtc);
    if (!string.IsNullOrWhiteSpace(req.Status)) t.SubscriptionStatus = req.Status;
    await db.SaveChangesAsync();
    return Results.Ok(new { tenantId = t.Id, enabled = t.Enabled, plan = t.Plan });
});

// ── Plan catalog (marketing pricing page reads the same rows that feed checkout) ──
app.MapGet("/platform/plans", async (HttpContext ctx, ValvoriaDbContext db) =>
{
    var denied = PlatformAdmin(ctx);
    if (denied is not null) return denied;
    var rows = await db.Plans.OrderBy(p => p.SortOrder).ToListAsync();
    return Results.Ok(new { plans = rows.Select(p => ShapePlan(p, true)) });
});

app.MapPatch("/platform/plans/{key}", async (
    HttpContext ctx, ValvoriaDbContext db, string key, UpsertPlanRequest req) =>
{
    var denied = PlatformAdmin(ctx);
    if (denied is not null) return denied;
    key = key.Trim().ToLowerInvariant();
    if (string.IsNullOrWhiteSpace(key))
    {
        return Results.BadRequest(new { error = UiMessages.Get("err.nameSlugRequired") });
    }

    var existing = await db.Plans.FirstOrDefaultAsync(x => x.Key == key);
    var isNew = existing is null;
    var p = existing ?? new Plan { Key = key };

    p.Name = req.Name ?? p.Name;
    p.Currency = !string.IsNullOrWhiteSpace(req.Currency)
        ? req.Currency
        : (p.Currency ?? "USD");
    p.PriceMonthly = req.PriceMonthly;
    p.PriceAnnual = req.PriceAnnual;
    p.MaxActiveLicenses = req.MaxActiveLicenses;
    p.MaxActiveDevices = req.MaxActiveDevices;
    p.MaxProducts = req.MaxProducts;
    p.CoreTypesOnly = req.CoreTypesOnly;
    p.Sso = req.Sso;
    p.Sla = req.Sla;
    p.WhiteLabel = req.WhiteLabel;
    p.SelfServe = req.SelfServe;
    p.IsPublic = req.IsPublic;
    p.Highlight = req.Highlight;
    p.Tagline = req.Tagline;
    p.LimitLabel = req.LimitLabel;
    // Always replace FeaturesJson (even when null) so callers can clear the list.
    p.FeaturesJson = req.Features is { Count: > 0 }
        ? JsonSerializer.Serialize(req.Features)
        : null;
    p.LsVariantMonthly = req.LsVariantMonthly;
    p.LsVariantAnnual = req.LsVariantAnnual;
    p.EventWebhooksEnabled = req.EventWebhooksEnabled;
    p.UsageHistoryRetentionDays = req.UsageHistoryRetentionDays;
    p.MaxCreditBlockAmount = req.MaxCreditBlockAmount;
    p.CreditBlockSyncIntervalHours = req.CreditBlockSyncIntervalHours;
    p.SortOrder = req.SortOrder;
    p.UpdatedAt = DateTime.UtcNow;

    if (isNew)
    {
        db.Plans.Add(p);
    }
    await db.SaveChangesAsync();
    return Results.Ok(ShapePlan(p, true));
});

// ── Self-licensed delegated issuance (Phase 10.4) ─────────────────────────────
// Platform-admin-only endpoint on the API host: issues a licence signed with the self-service
// tenant's signing key. Backing store for the dashboard "Issue self-licence" form.
var selfLicenseTenant = ValvoriaRuntime.SelfLicenseTenantSlug;
var selfLicenseProduct = ValvoriaRuntime.SelfLicenseProduct;

app.MapPost("/platform/self-license", async (
    HttpContext ctx, ValvoriaDbContext db, IssueSelfLicenseRequest req) =>
{
    var denied = PlatformAdmin(ctx);
    if (denied is not null) return denied;
    if (string.IsNullOrWhiteSpace(selfLicenseTenant))
    {
        return Results.Problem("Self-license issuing is not configured (VALVORIA_SELF_LICENSE_TENANT unset).",
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    if (string.IsNullOrWhiteSpace(req.Licensee))
    {
        return Results.BadRequest(new { error = "licensee is required." });
    }

    var signingKeyPkcs8 = await SelfLicenseSigningKeyPkcs8(selfLicenseTenant, selfLicenseProduct, db);
    if (string.IsNullOrEmpty(signingKeyPkcs8))
    {
        return Results.Problem($"Issuing tenant '{selfLicenseTenant}' has no signing key configured.",
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    var now = DateTime.UtcNow;
    Dictionary<string, string> ents;
    string edition;
    if (!string.IsNullOrWhiteSpace(req.Tier))
    {
        var tier = await db.ProductTiers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(t => t.TenantId == selfLicenseTenant
                && t.Product == selfLicenseProduct && t.Name == req.Tier);
        if (tier is null)
        {
            return Results.BadRequest(new { error = $"Tier '{req.Tier}' not found on product '{selfLicenseProduct}'." });
        }
        ents = string.IsNullOrEmpty(tier.EntitlementsJson)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(tier.EntitlementsJson) ?? new();
        edition = string.IsNullOrWhiteSpace(req.Edition) ? tier.Name : req.Edition.Trim();
    }
    else
    {
        ents = new Dictionary<string, string>();
        edition = string.IsNullOrWhiteSpace(req.Edition) ? "self-hosted" : req.Edition.Trim();
    }
    if (req.MaxActiveLicenses is { } cap)
    {
        ents["max_active_licenses"] = cap.ToString(CultureInfo.InvariantCulture);
    }
    else if (!ents.ContainsKey("max_active_licenses"))
    {
        ents["max_active_licenses"] = "unlimited";
    }
    if (req.MaxProducts is { } maxProducts)
    {
        ents["max_products"] = maxProducts.ToString(CultureInfo.InvariantCulture);
    }
    else if (!ents.ContainsKey("max_products"))
    {
        ents["max_products"] = "unlimited";
    }
    foreach (var feature in req.Features ?? Array.Empty<string>())
    {
        if (!string.IsNullOrWhiteSpace(feature))
        {
            ents[feature.Trim()] = "true";
        }
    }

    var isTrial = ents.TryGetValue("trial", out var trialMarker)
        && string.Equals(trialMarker, "true", StringComparison.OrdinalIgnoreCase);
    int? days = req.Days is > 0
        ? req.Days.Value
        : (isTrial ? 30 : null);
    var doc = new LicenseDocument
    {
        Product = selfLicenseProduct,
        Licensee = req.Licensee.Trim(),
        Tier = edition,
        LicenseId = "KR-SELF-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
        ExpiryUtc = days is null ? null : now.AddDays(days.Value).ToString("O"),
        Entitlements = ents,
    };

    LicenseDocument signed;
    try
    {
        // The issuing tenant's private key, PKCS#8 PEM.
        signed = LicenseSigner.Sign(doc, signingKeyPkcs8);
    }
    catch (Exception)
    {
        return Results.Problem("The issuing tenant's signing key is not a valid PKCS#8 RSA private key.",
            statusCode: StatusCodes.Status500InternalServerError);
    }

    // Phase 10.4 — persist a queryable record of the issuance (the licence the caller holds is the
    // signed document; this row is the server-side history/audit view, listable + revocable later).
    db.SelfLicenseRecords.Add(new SelfLicenseRecord
    {
        LicenseId = doc.LicenseId,
        Licensee = doc.Licensee,
        Edition = edition,
        Tier = string.IsNullOrWhiteSpace(req.Tier) ? null : req.Tier.Trim(),
        ExpiryUtc = days is null ? null : now.AddDays(days.Value),
        EntitlementsJson = JsonSerializer.Serialize(ents),
        IssuedUtc = now,
    });
    await db.SaveChangesAsync();

    return Results.Ok(new
    {
        licenseId = doc.LicenseId, licensee = doc.Licensee, tier = doc.Tier,
        product = doc.Product, expiryUtc = doc.ExpiryUtc, entitlements = ents,
        license = signed.ToJson(),
    });
});

app.MapGet("/platform/self-license", async (HttpContext ctx, ValvoriaDbContext db, int? limit) =>
{
    var denied = PlatformAdmin(ctx);
    if (denied is not null) return denied;
    var take = limit is > 0 ? Math.Min(limit.Value, 1000) : 100;
    var rows = await db.SelfLicenseRecords
        .OrderByDescending(r => r.IssuedUtc)
        .Take(take)
        .ToListAsync();
    return Results.Ok(new
    {
        records = rows.Select(r => new
        {
            id = r.Id.ToString(), licenseId = r.LicenseId, licensee = r.Licensee,
            edition = r.Edition, tier = r.Tier,
            expiryUtc = r.ExpiryUtc?.ToString("O"),
            entitlements = string.IsNullOrEmpty(r.EntitlementsJson)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(r.EntitlementsJson) ?? new(),
            issuedUtc = r.IssuedUtc.ToString("O"),
        }),
    });
});

app.Run();

object ShapePlan(Plan p, bool publicMask) => new
{
    key = p.Key,
    name = p.Name,
    currency = p.Currency,
    priceMonthly = p.PriceMonthly,
    priceAnnual = p.PriceAnnual,
    maxActiveLicenses = publicMask ? null : p.MaxActiveLicenses,
    maxActiveDevices = publicMask ? null : p.MaxActiveDevices,
    maxProducts = publicMask ? null : p.MaxProducts,
    coreTypesOnly = p.CoreTypesOnly,
    sso = p.Sso,
    sla = p.Sla,
    whiteLabel = p.WhiteLabel,
    selfServe = p.SelfServe,
    isPublic = p.IsPublic,
    highlight = p.Highlight,
    tagline = p.Tagline,
    limitLabel = p.LimitLabel,
    features = ParseFeatures(p.FeaturesJson),
};

IEnumerable<object>? ParseFeatures(string? json)
{
    if (string.IsNullOrWhiteSpace(json)) return null;
    try
    {
        var arr = JsonSerializer.Deserialize<List<string>>(json);
        return arr?.Select(s => (object)s);
    }
    catch { return null; }
}

Microsoft.AspNetCore.Http.IResult SsoError(string message) => Microsoft.AspNetCore.Http.Results.Redirect(
    InitialisingPage("dashboard#kr_sso_error=" + Uri.EscapeDataString(message)),
    false, false);

string InitialisingPage(string hashTarget) =>
    hashTarget.StartsWith('/') ? hashTarget : "/initialising--" + hashTarget;

static bool ConstantTimeStringEquals(string? a, string? b)
{
    if (a is null || b is null) return false;
    return CryptographicOperations.FixedTimeEquals(
        Encoding.UTF8.GetBytes(a),
        Encoding.UTF8.GetBytes(b));
}

static bool IsRootMarketingAsset(HttpContext ctx, string? uiRoot)
{
    if (string.IsNullOrEmpty(uiRoot)) return false;
    // NormalizeHostPath needs an absolute full path for the root; the host-level static
    // fallthrough gives Request.Path as an absolute URL path already, so Combine+GetFullPath
    // is a canonical identity when the request is on the root shell.
    string candidate;
    try { candidate = Path.GetFullPath(Path.Combine(uiRoot, ctx.Request.Path.Value?.TrimStart('/') ?? "")); }
    catch { return false; }
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(uiRoot));
    if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        && !candidate.Equals(root, StringComparison.OrdinalIgnoreCase))
    {
        return false;
    }
    // Component-wise relative strip — robust against Windows 8.3 short-path / long-path drift
    // and case-mismatches between the serialized request.Path and the file system. Also
    // refuses to return ".." prefixes, so a sneaky traversal resolves with no relative form
    // (which in turn short-circuits to "not a root marketing asset" = cache aggressively).
    string relative;
    try { relative = Path.GetRelativePath(root, candidate); }
    catch { return false; }
    if (relative.StartsWith("..", StringComparison.Ordinal)) return false;
    var slash = relative.IndexOf(Path.DirectorySeparatorChar);
    var bundle = (slash >= 0 ? relative[..slash] : relative).Replace(Path.DirectorySeparatorChar, '/');
    return bundle is "" or "docs";
}

static string? ResolveUiDirectory(IWebHostEnvironment environment)
{
    var candidates = new[]
    {
        Path.Combine(environment.WebRootPath ?? "", "_ui"),
        Path.Combine(environment.ContentRootPath, "wwwroot", "_ui"),
    };
    static bool HasCompleteUiBundle(string path) =>
        File.Exists(Path.Combine(path, UiAssetPaths.MarketingHtml)) &&
        File.Exists(Path.Combine(path, UiAssetPaths.PortalHtml)) &&
        File.Exists(Path.Combine(path, UiAssetPaths.MarketingJs)) &&
        File.Exists(Path.Combine(path, UiAssetPaths.PortalJs));

    return candidates.FirstOrDefault(HasCompleteUiBundle);
}

static bool IsContentHashedAsset(string relativePath)
{
    var p = relativePath.TrimStart('/');
    return (p.EndsWith(UiAssetPaths.MarketingJs, StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(UiAssetPaths.PortalJs, StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(UiAssetPaths.BundleCss, StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(UiAssetPaths.VendorCss, StringComparison.OrdinalIgnoreCase))
        && p.Contains("/", StringComparison.Ordinal);
}
