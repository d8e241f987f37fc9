/*
 * Starts the issuing web service. It copies secrets from mounted files into configuration,
 * registers database, signing, email and background services, and sets up forwarded headers and
 * two fixed-window rate limiters. Before it serves any request, it applies EF Core migrations with
 * retries and checks its secrets; in production it exits when a secret is missing, too short or a
 * known default. It then builds the middleware pipeline in a fixed order, creates or updates the
 * bootstrap tenant, and maps health, license, revocation-list, policy, auth, OAuth, team, key and
 * settings endpoints. Most of these delegate to static handler classes, and the tenant-scoped ones
 * read the tenant from HttpContext.Items["Tenant"] after TenantFilter has run.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Valvoria.NET;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using ValvoriaVerifier = Valvoria.Verifier;

// The invariant switch and the two culture assignments keep number and date formatting on the
// startup thread independent of the host locale, so strings such as the "yyyy-MM" month keys come
// out the same on every machine.
AppContext.SetSwitch("System.Globalization.Invariant", true);
System.Threading.Thread.CurrentThread.CurrentCulture    = CultureInfo.InvariantCulture;
System.Threading.Thread.CurrentThread.CurrentUICulture  = CultureInfo.InvariantCulture;

var builder = WebApplication.CreateBuilder(args);

// Windows Service support — returns no-op when running as a regular console app.
builder.Host.UseWindowsService();

// ---------------------------------------------------------------------------
// Security — all error responses are generic; internals go to the log only.
// ---------------------------------------------------------------------------

static IResult Generic500(ILogger log) =>
    Results.Json(new { error = "internal_error" }, statusCode: StatusCodes.Status500InternalServerError);

// ---------------------------------------------------------------------------
// Secrets loading (opt-in via SECRETS_DIR or default /run/secrets)
// ---------------------------------------------------------------------------

var secretsDir = builder.Configuration["SECRETS_DIR"] ?? "/run/secrets";
// Mounted secret files are only consulted when the directory exists; otherwise configuration comes
// only from the normal sources.
if (Directory.Exists(secretsDir))
{
    // Each name maps to a file of the same name in lower case, so JWT_SIGNING_KEY is read from
    // jwt_signing_key inside the secrets directory.
    var envKeys = new[] { "JWT_SIGNING_KEY", "DB_PASSWORD", "OAUTH_GOOGLE_CLIENT_SECRET", "OAUTH_GITHUB_CLIENT_SECRET", "SIGNING_CA_PASSPHRASE", "SMTP_PASSWORD", "BOOTSTRAP_TENANT_KEY", "ADMIN_API_KEY" };
    // Maps section-style configuration keys (colon-separated) to the same secret files, so one
    // file fills both the flat variable name and the hierarchical key that later code reads.
    var jsonKeys = new Dictionary<string, string>
    {
        ["JwtSigningKey"] = "JWT_SIGNING_KEY",
        ["Database:Password"] = "DB_PASSWORD",
        ["OAuthGoogle:ClientSecret"] = "OAUTH_GOOGLE_CLIENT_SECRET",
        ["OAuthGitHub:ClientSecret"] = "OAUTH_GITHUB_CLIENT_SECRET",
        ["SigningCa:Passphrase"] = "SIGNING_CA_PASSPHRASE",
        ["Smtp:Password"] = "SMTP_PASSWORD",
        ["BootstrapTenantKey"] = "BOOTSTRAP_TENANT_KEY",
        ["AdminApiKey"] = "ADMIN_API_KEY"
    };

    foreach (var name in envKeys)
    {
        // File names are always lower case, whatever the case of the key.
        var path = Path.Combine(secretsDir, name.ToLower());
        if (File.Exists(path))
        {
            // Only trailing CR and LF characters are stripped, which covers a file ending in a
            // newline; leading or trailing spaces stay part of the value.
            var val = File.ReadAllText(path).TrimEnd('\n', '\r');
            // The ??= assignment fills only gaps: a value already supplied by environment
            // variables, appsettings or the command line wins over the file.
            builder.Configuration[name] ??= val;
        }
    }
    // A second pass over the same files, this time writing to the section-style keys so that
    // lookups like configuration["SigningCa:Passphrase"] see the secret too.
    foreach (var (key, fileName) in jsonKeys)
    {
        var path = Path.Combine(secretsDir, fileName.ToLower());
        if (File.Exists(path))
        {
            var val = File.ReadAllText(path).TrimEnd('\n', '\r');
            builder.Configuration[key] ??= val;
        }
    }
}
var configuration = builder.Configuration;

// Trust an upstream reverse-proxy forwarding HTTPS as the original scheme. Without this the
// OAuth callback would emit the inner container URL as the redirect_uri, which the provider
// has no way to call back to. Public deployments behind a trusted proxy should enable this;
// direct gateway access on plain HTTP is unaffected.
builder.Services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(opt =>
{
    // Only the scheme and host are taken from forwarded headers; X-Forwarded-For is not listed, so
    // the connection's remote IP is never replaced from a header.
    opt.ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto
                         | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedHost;
    // Loopback is always trusted (host-local Nginx); anything beyond that must be configured.
    var trustedProxies = configuration.GetSection("ForwardedHeaders:KnownProxies").Get<string[]>();
    // Without the section only the options' default proxy list applies; configured entries that do
    // not parse as IP addresses are skipped silently, not reported.
    if (trustedProxies is not null)
    {
        foreach (var addr in trustedProxies)
            if (System.Net.IPAddress.TryParse(addr, out var ip))
                opt.KnownProxies.Add(ip);
    }
});

// Suppresses the Kestrel Server response header.
builder.WebHost.ConfigureKestrel(options => options.AddServerHeader = false);

var connectionString = configuration["Database:ConnectionString"]
    ?? Valvoria.IssuingService.ConnectionStringParsing.Build(configuration);

// Code in this file resolves IssuingDbContext directly from request and startup scopes, so each
// scope gets its own context instance.
builder.Services
    .AddDbContextFactory<IssuingDbContext>(options =>
        options.UseNpgsql(connectionString));

// One TelemetryStore instance is shared by every request for the life of the process;
// TelemetryMiddleware, added later in the pipeline, runs on each request.
builder.Services.AddSingleton<TelemetryStore>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
// DualKeyResolver is a singleton, so any state it holds lives as long as the process.
builder.Services.AddSingleton<DualKeyResolver>();
builder.Services.AddScoped<EmailSender>();
// The signing principal is scoped per request and backed by the current HttpContext, which the
// accessor registered above makes available.
builder.Services.AddScoped<ISigningPrincipal, HttpContextSigningPrincipal>();
builder.Services.AddScoped<SigningCaProvider>();
builder.Services.AddScoped<PrincipalService>();
builder.Services.AddScoped<TokenIssuer>();
builder.Services.AddScoped<EmailService>();
// These three hosted services start with the host when app.Run is called and run in the background
// next to request handling.
builder.Services.AddHostedService<SmtpHealthTimer>();
builder.Services.AddHostedService<SmtpAlertWorker>();
builder.Services.AddHostedService<EmailWorker>();

// ---------------------------------------------------------------------------
// Rate limiting  — fixed window; 429 + Retry-After on breach.
// ---------------------------------------------------------------------------

builder.Services.AddRateLimiter(opts =>
{
    // Sets the status for requests the limiter rejects; the OnRejected handler below writes the
    // JSON body and the Retry-After header.
    opts.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

    // Signing endpoints: 30 req / minute
    opts.AddFixedWindowLimiter("signing", o =>
    {
        // With QueueLimit 0 the 31st request inside a one-minute window is rejected at once
        // instead of waiting. The limiter is not partitioned, so one permit count is shared by
        // every caller of every endpoint under this policy.
        o.PermitLimit = 30;
        o.Window = TimeSpan.FromMinutes(1);
        o.QueueLimit = 0;
    });

    // Auth endpoints: 10 attempts / minute
    opts.AddFixedWindowLimiter("auth", o =>
    {
        // Same shape as the signing policy but with 10 permits per minute, shared by all endpoints
        // that opt into "auth".
        o.PermitLimit = 10;
        o.Window = TimeSpan.FromMinutes(1);
        o.QueueLimit = 0;
    });

    opts.OnRejected = async (ctx, ct) =>
    {
        // When the lease carries a retry-after value it is rounded up to whole seconds (12.3 s
        // becomes 13); with no metadata the header is left out and only the JSON body is sent.
        ctx.HttpContext.Response.ContentType = "application/json";
        // Emit Retry-After for well-behaved clients.
        if (ctx.Lease.TryGetMetadata(System.Threading.RateLimiting.MetadataName.RetryAfter, out var retryAfter))
            ctx.HttpContext.Response.Headers.RetryAfter = ((int)Math.Ceiling((double)retryAfter.TotalSeconds)).ToString();
        // Headers have to be set before this write, because writing the body starts the response.
        await ctx.HttpContext.Response.WriteAsync(JsonSerializer.Serialize(new
        {
            error = "rate_limit_exceeded",
            message = "Too many requests. Please slow down."
        }), ct);
    };
});

// Correlation ID — stamps every response with X-Request-Id
builder.Services.AddScoped<CorrelationIdMiddleware>();

// Migrations and startup guards below run after Build but before Run, so no request is handled
// until they pass.
var app = builder.Build();

// Apply pending EF Core migrations at startup. Runs before any request is handled.
// Retries up to 5 times with 5s backoff to tolerate DB pods that aren't yet ready.
// Exits the process (non-zero) after the retry budget is exhausted so Kubernetes
// restarts the pod rather than serving traffic with a stale schema.
const int migrateMaxAttempts = 5;
// Attempts 1 to 4 that throw are caught by the filtered catch and wait 5 s each, about 20 s in
// total. A throw on attempt 5 fails the filter, falls to the second catch and ends the process.
for (var migrateAttempt = 1; migrateAttempt <= migrateMaxAttempts; migrateAttempt++)
{
    try
    {
        // Each attempt gets a fresh scope and context, so a context left broken by a failed
        // connection is disposed before the retry.
        using var migrateScope = app.Services.CreateScope();
        var migrateDb = migrateScope.ServiceProvider.GetRequiredService<IssuingDbContext>();
        // Pending migrations are applied only when the database lacks some that the assembly
        // defines.
        var pending = await migrateDb.Database.GetPendingMigrationsAsync();
        if (pending.Any())
            await migrateDb.Database.MigrateAsync();
        else if (app.Environment.IsProduction())
        {
            // GetMigrations lists the migrations compiled into the assembly. In production, when
            // nothing is pending, the last of them must equal the expected identifier or the
            // process exits. Environment.Exit ends the process directly, so the surrounding catch
            // blocks do not run.
            var latest = migrateDb.Database.GetMigrations().LastOrDefault();
            if (latest != "20260429005957_AuthSessionHardening")
            {
                app.Logger.LogCritical("FATAL: No pending migrations but latest is {Migration}, expected AuthSessionHardening. Migration runner may be misconfigured.", latest);
                app.Lifetime.StopApplication();
                Environment.Exit(1);
            }
        }
        // Leaves the retry loop after the first successful attempt.
        break; // success
    }
    catch (Exception ex) when (migrateAttempt < migrateMaxAttempts)
    {
        // Reached only while attempts remain, because the exception filter sends the final
        // attempt's failure to the fatal catch below.
        app.Logger.LogWarning(ex, "EF Core migration attempt {Attempt}/{Max} failed, retrying in 5s",
            migrateAttempt, migrateMaxAttempts);
        await Task.Delay(TimeSpan.FromSeconds(5));
    }
    catch (Exception ex)
    {
        // Exits with code 1 after the last attempt fails, so no request is served against a schema
        // that could not be migrated.
        app.Logger.LogCritical(ex, "FATAL: EF Core migrations failed after {Max} attempts — exiting", migrateMaxAttempts);
        Environment.Exit(1);
    }
}

// ---------------------------------------------------------------------------
// Startup guards
// ---------------------------------------------------------------------------

var isProduction = app.Environment.IsProduction();

// Ordinal, case-sensitive comparison against the two reserved passphrases; a null passphrase
// matches neither and returns false.
static bool IsKnownDevCaPassphrase(string? passphrase)
    => string.Equals(passphrase, AppConstants.DefaultDevCaPassphrase, StringComparison.Ordinal)
    || string.Equals(passphrase, AppConstants.LegacyLabTestCaPassphrase, StringComparison.Ordinal);

// Whitespace is trimmed before measuring, so a value padded with spaces still counts as short when
// its trimmed length is below the minimum. A null or blank value always counts as short.
static bool IsShortSecret(string? secret)
    => string.IsNullOrWhiteSpace(secret) || secret.Trim().Length < AppConstants.MinimumSecretLength;

// Resolve JWT signing key: env var > config file > dev fallback (non-prod only).
var jwtKeyEnv = Environment.GetEnvironmentVariable("JWT_SIGNING_KEY");
// Order of precedence: the process environment variable, then configuration (which may include the
// mounted secret file), then the dev key, used only outside production.
var jwtKey = jwtKeyEnv
    ?? configuration["JWT_SIGNING_KEY"]
    ?? (isProduction ? null : AppConstants.DefaultDevJwtKey);

// JWT key presence: production MUST have it; dev falls back to the well-known dev key.
// Length is enforced only when a key is present.
if (isProduction && string.IsNullOrWhiteSpace(jwtKey))
{
    // StopApplication is followed by Environment.Exit(1), so the process ends with a non-zero code
    // here instead of going on to serve requests.
    app.Logger.LogCritical("FATAL: JWT_SIGNING_KEY must be set in production. Process is exiting.");
    app.Lifetime.StopApplication();
    Environment.Exit(1);
}
// Unlike IsShortSecret, this length check uses the raw key without trimming, and it applies in
// every environment whenever a key is present, including the dev fallback.
if (!string.IsNullOrWhiteSpace(jwtKey) && jwtKey.Length < AppConstants.MinimumSecretLength)
{
    app.Logger.LogCritical(
        "FATAL: JWT_SIGNING_KEY must be at least {Min} characters. Process is exiting.",
        AppConstants.MinimumSecretLength);
    app.Lifetime.StopApplication();
    Environment.Exit(1);
}

// ---------------------------------------------------------------------------
// In production: detect well-known default / placeholder secrets and abort.
// In any environment: warn when reserved dev secrets are active.
// ---------------------------------------------------------------------------

if (isProduction)
{
    // A missing passphrase is replaced by an empty value, so it fails the length check below.
    var caPassphrase = configuration["SigningCa:Passphrase"] ?? "";
    var caPassphraseFile = configuration["SigningCa:PassphraseFile"];
    // The file contents are trimmed at both ends by ReadTrimmedFile. When a passphrase file is
    // configured and readable, its contents are what the length check measures, in place of the
    // inline passphrase.
    var caPassphraseFileValue = !string.IsNullOrWhiteSpace(caPassphraseFile)
        ? ReadTrimmedFile(caPassphraseFile)
        : null;
    // These two values are read raw, so a trailing newline left in a secret survives unless the
    // secrets loader above already stripped it; the explicit "dev-tenant-key\n" entry checks for
    // that form.
    var bootstrapTenantKey = configuration["BootstrapTenantKey"];
    var adminApiKey = configuration["AdminApiKey"];

    // Detect the known-default / dev-placeholder values that must never reach production.
    var badSecrets = new[]
    {
        ("SigningCa:Passphrase",     IsKnownDevCaPassphrase(caPassphrase) ? "changeme"       : null),
        ("SigningCa:Passphrase",     IsShortSecret(caPassphraseFileValue ?? caPassphrase) ? "shorter than 32" : null),
        ("BootstrapTenantKey",       string.Equals(bootstrapTenantKey, "dev-tenant-key", StringComparison.Ordinal)
                                                                         ? "dev-tenant-key" : null),
        ("BootstrapTenantKey",       string.Equals(bootstrapTenantKey, "dev-tenant-key\n", StringComparison.Ordinal)
                                                                         ? "dev-tenant-key newline" : null),
        ("BootstrapTenantKey",       IsShortSecret(bootstrapTenantKey)
                                                                         ? "shorter than 32" : null),
        ("AdminApiKey",              string.Equals(adminApiKey, AppConstants.DefaultDevAdminApiKey, StringComparison.Ordinal)
                                                                         ? AppConstants.DefaultDevAdminApiKey : null),
        ("AdminApiKey",              IsShortSecret(adminApiKey)
                                                                         ? "shorter than 32" : null),
    };

    // An entry fails when its label is non-null. Every failing key is logged before the single
    // exit, so one failed start shows all the offending settings; the secret values themselves are
    // never logged, only key names.
    var found = badSecrets.Where(b => b.Item2 is not null).ToArray();
    if (found.Length > 0)
    {
        foreach (var (key, value) in found)
            app.Logger.LogCritical("FATAL: '{Key}' is set to a default/placeholder value.", key);
        app.Logger.LogCritical(
            "Set secure values via environment variables. Process is exiting to prevent an insecure production deployment.");
        app.Lifetime.StopApplication();
        Environment.Exit(1);
    }
    if (IsKnownDevCaPassphrase(caPassphrase) && string.IsNullOrWhiteSpace(caPassphraseFileValue))
    {
        app.Logger.LogCritical("FATAL: SigningCa:PassphraseFile is set to a default/placeholder value.");
        app.Logger.LogCritical(
            "Set SigningCa:PassphraseFile to a secure mounted secret. Process is exiting to prevent an insecure production deployment.");
        app.Lifetime.StopApplication();
        Environment.Exit(1);
    }
}
else
{
    // Outside production reserved dev secrets only cause warnings; startup continues.
    if (string.Equals(configuration["AdminApiKey"], AppConstants.DefaultDevAdminApiKey, StringComparison.Ordinal))
    {
        app.Logger.LogWarning("SECURITY: Default AdminApiKey is in use. Set AdminApiKey to a unique secret.");
    }
    if (string.Equals(configuration["SigningCa:Passphrase"], AppConstants.LegacyLabTestCaPassphrase, StringComparison.Ordinal))
    {
        app.Logger.LogWarning(
            "SECURITY: Legacy lab passphrase is configured. Replace SigningCa:Passphrase and ensure seeded signing key material matches.");
    }

    // Only logs; whether a bootstrap tenant is created is decided by EnsureBootstrapTenantAsync
    // further down.
    if (string.IsNullOrWhiteSpace(configuration["BootstrapTenantKey"]))
    {
        app.Logger.LogInformation("Skipping bootstrap tenant creation because BootstrapTenantKey is not set.");
    }
}

// ---------------------------------------------------------------------------
// Middleware
// ---------------------------------------------------------------------------

app.UseForwardedHeaders();
// Forwarded headers run first so the scheme and host are corrected before anything else reads
// them. The rate limiter comes next, ahead of correlation, telemetry and static files.
app.UseRateLimiter();
// Correlation comes before telemetry, so the telemetry middleware runs inside the correlation
// middleware for every request.
app.UseMiddleware<CorrelationIdMiddleware>();
app.UseMiddleware<TelemetryMiddleware>();
app.UseSecurityHeaders();
// UseDefaultFiles must come before UseStaticFiles: it only rewrites a directory request such as
// /admin-ui/ to its index file, and UseStaticFiles then serves that file.
app.UseDefaultFiles();
// With ServeUnknownFileTypes off, only extensions known to the content-type provider are served;
// .json is mapped explicitly to application/json.
app.UseStaticFiles(new StaticFileOptions
{
    ServeUnknownFileTypes = false,
    ContentTypeProvider   = new FileExtensionContentTypeProvider
    {
        Mappings = { [".json"] = "application/json" }
    },
    OnPrepareResponse = ctx =>
    {
        var headers = ctx.Context.Response.Headers;
        var path    = ctx.Context.Request.Path.Value ?? "";

        // Paths with a 7 to 32 character hex segment before js, css, woff or woff2 (for example
        // app.3f9a2c1.js) are treated as fingerprinted. PNG, ICO and SVG files get the same
        // one-year immutable caching whether hashed or not, and all other files get no
        // Cache-Control header from here.
        bool isAssetWithHash = Regex.IsMatch(path, @"\.[0-9a-f]{7,32}\.(js|css|woff2?)$", RegexOptions.IgnoreCase)
            || path.EndsWith(".png",  StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".ico",  StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".svg",  StringComparison.OrdinalIgnoreCase);

        if (isAssetWithHash)
            headers["Cache-Control"] = "public, max-age=31536000, immutable";
    }
});

// Redirect /admin-ui and / to /admin-ui/ so relative links inside admin-ui/index.html resolve.
app.MapGet("/admin-ui", () => Results.Redirect("/admin-ui/"));
// Because default and static files run earlier in the pipeline, this redirect is only reached when
// no default file in the web root already answered the root request.
app.MapGet("/", () => Results.Redirect("/admin-ui/"));
// Tenant resolution comes after static files, so requests that a static file answers never reach
// it.
app.UseTenantResolution();

// ---------------------------------------------------------------------------
// Bootstrap tenant (created or updated on every startup when key is set)
// ---------------------------------------------------------------------------

using (var scope = app.Services.CreateScope())
{
    // Runs once on every startup, before app.Run. A non-null result is only logged as a warning
    // and startup goes on.
    var db = scope.ServiceProvider.GetRequiredService<IssuingDbContext>();
    var log = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();

    var bootstrapResult = await CoreHandlers.EnsureBootstrapTenantAsync(configuration, db, log, CancellationToken.None);
    if (bootstrapResult is not null)
    {
        log.LogWarning("Bootstrap tenant creation returned {Result}.", bootstrapResult);
    }
}

// ---------------------------------------------------------------------------
// GET /healthz
// GET /readyz
// ---------------------------------------------------------------------------

app.MapGet("/healthz", () =>
    Results.Ok(new { status = "ok" }));

// Readiness depends on the database, while /healthz above answers without touching it. Any
// exception from CanConnectAsync is treated as unreachable and yields 503.
app.MapGet("/readyz", async (IServiceProvider services) =>
{
    var db = services.GetRequiredService<IssuingDbContext>();
    bool dbHealthy;
    try { dbHealthy = await db.Database.CanConnectAsync(); }
    catch { dbHealthy = false; }

    return dbHealthy
        ? Results.Ok(new { status = "ready" })
        : Results.Json(new { status = "unhealthy", message = "Database unreachable." }, statusCode: 503);
});

// ---------------------------------------------------------------------------
// POST /v1/licenses
// ---------------------------------------------------------------------------

app.MapPost("/v1/licenses", async (HttpContext ctx, EmailService email) =>
    await CoreHandlers.CreateLicenseAsync(ctx, email))
    .AddEndpointFilter(new TenantFilter())
    .RequireRateLimiting("signing");

// ---------------------------------------------------------------------------
// POST /v1/licenses/{id}/revoke
// ---------------------------------------------------------------------------

app.MapPost("/v1/licenses/{id}/revoke", async (string id, HttpContext ctx, EmailService email) =>
    await CoreHandlers.RevokeLicenseAsync(id, ctx, email))
    .AddEndpointFilter(new TenantFilter())
    .RequireRateLimiting("signing");

// Paging is clamped: a missing limit becomes 20, 500 becomes 100, 0 becomes 1, and a negative
// offset becomes 0. Results are newest first.
app.MapGet("/v1/licenses", async (HttpContext ctx, int? limit, int? offset) =>
{
    // The cast and null-forgiving operator depend on TenantFilter having stored the tenant in
    // Items before the handler runs.
    var tenant = (Tenant)ctx.Items["Tenant"]!;
    var db     = ctx.RequestServices.GetRequiredService<IssuingDbContext>();
    var safeLimit  = Math.Clamp(limit  ?? 20, 1, 100);
    var safeOffset = Math.Max(offset ?? 0, 0);
    var licenses = db.Licenses
        .Where(l => l.TenantId == tenant.Id);
    // The total counts all of the tenant's licenses, not just the current page, so clients can
    // compute the page count from it.
    var total = await licenses.CountAsync();
    var items = await licenses
        .OrderByDescending(l => l.CreatedAt)
        .Skip(safeOffset)
        .Take(safeLimit)
        .Select(l => new
        {
            licenseId  = l.Id,
            product    = l.Product,
            licensee   = l.Licensee,
            expiryUtc  = l.ExpiryUtc,
            revoked    = l.Revoked,
            revokedAt  = l.RevokedAt,
            createdAt  = l.CreatedAt
        }).ToListAsync();
    // The clamped limit and offset are echoed back, so a client can see when its request was
    // adjusted.
    return Results.Ok(new { total, offset = safeOffset, limit = safeLimit, licenses = items });
})
    .AddEndpointFilter(new TenantFilter());

// ---------------------------------------------------------------------------
// GET /v1/crl
// ---------------------------------------------------------------------------

app.MapGet("/v1/crl", async (HttpContext ctx) =>
{
    var tenant    = (Tenant)ctx.Items["Tenant"]!;
    // A configured ServerUrl wins; otherwise the URL is built from the request scheme and host,
    // which forwarded headers may already have rewritten.
    var serverUrl = configuration["ServerUrl"] ?? $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    // Issue token = tenant id + random nonce
    using var scope    = ctx.RequestServices.CreateScope();
    // A child scope is created from the request services, so this handler uses its own context and
    // SigningCaProvider instance.
    var db             = scope.ServiceProvider.GetRequiredService<IssuingDbContext>();
    var signingCaProvider = scope.ServiceProvider.GetRequiredService<SigningCaProvider>();
    // The token is the tenant id, a hyphen and the random bytes as lowercase hex; n bytes give 2n
    // hex characters, so each request yields a different token.
    var issueToken     = $"{tenant.Id}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(AppConstants.CrlIssueTokenBytes)).ToLowerInvariant()}";

    var builder = CoreCrlAndPolicy.GetTenantCrlBuilder(tenant);
    // Every revoked license of the tenant is loaded, with no paging, and all of them go into the
    // list.
    var revokedLicenses = await db.Licenses
        .Where(l => l.TenantId == tenant.Id && l.Revoked)
        .ToListAsync();

    // Issue is called on the builder before any license is added.
    builder.Issue(serverUrl, issueToken, DateTime.UtcNow);
    foreach (var revokedLicense in revokedLicenses)
    {
        // Revoked rows must carry RevokedAt; a null value makes .Value throw
        // InvalidOperationException and the request fails.
        builder.AddLicense(
            revokedLicense.Id,
            revokedLicense.Licensee,
            revokedLicense.Features,
            revokedLicense.IssuanceDateUtc,
            revokedLicense.ExpiryUtc,
            revokedLicense.PublicKey,
            revokedLicense.Signature,
            revokedLicense.LicenseJson,
            revokedLicense.RevokedAt!.Value);
    }

    // The tenant's signing private key is stored as Base64 and decoded before loading; a tenant
    // without a key makes Convert.FromBase64String throw.
    var caPrincipal = await signingCaProvider.LoadCaPrincipalAsync(
        Convert.FromBase64String(tenant.SigningPrivateKey!));

    // The list is signed with the tenant's CA principal and key id under the fixed issuer id, and
    // the built payload is returned together with the issue token.
    var payload = builder
        .SignWithCa(caPrincipal, tenant.SigningKeyId!, ValvoriaVerifier.IssuerId)
        .Build();

    return Results.Ok(new { issueToken, payload });
})
    .AddEndpointFilter(new TenantFilter())
    .RequireRateLimiting("signing");

// ---------------------------------------------------------------------------
// GET /v1/policy/signed
// ---------------------------------------------------------------------------

app.MapGet("/v1/policy/signed", async (HttpContext ctx) =>
{
    // The same tenant lookup and CA loading as the revocation list, but this endpoint has no
    // rate-limit policy.
    var tenant        = (Tenant)ctx.Items["Tenant"]!;

    using var scope   = ctx.RequestServices.CreateScope();
    var signingCaProvider = scope.ServiceProvider.GetRequiredService<SigningCaProvider>();
    var caPrincipal = await signingCaProvider.LoadCaPrincipalAsync(
        Convert.FromBase64String(tenant.SigningPrivateKey!));

    // The policy builder comes from the tenant record alone; no database query is made here.
    var builder = CoreCrlAndPolicy.GetTenantPolicyBuilder(tenant);

    var payload = builder
        .SignWithCa(caPrincipal, tenant.SigningKeyId!, ValvoriaVerifier.IssuerId)
        .Build();

    return Results.Ok(new { payload });
})
    .AddEndpointFilter(new TenantFilter());

// ---------------------------------------------------------------------------
// Demo
// ---------------------------------------------------------------------------

app.MapPost("/v1/demo/keypair", async (HttpContext ctx) =>
    await CoreHandlers.GenerateDemoKeypairAsync(ctx));

// Neither demo route has the tenant filter or a rate-limit policy attached.
app.MapPost("/v1/demo/sign", async (HttpContext ctx) =>
    await CoreHandlers.SignDemoLicenseAsync(ctx));

// ---------------------------------------------------------------------------
// Auth — registration, login, session
// ---------------------------------------------------------------------------

app.MapGet ("/v1/auth/config",            async (HttpContext ctx, IConfiguration cfg) => await AuthHandlers.GetAuthConfigAsync(ctx, cfg));
// Routes that take credentials or tokens share the "auth" limiter of 10 per minute across all of
// them; the session routes below it (logout, me, name, password) have no rate-limit policy.
app.MapPost("/v1/auth/register",          async (HttpContext ctx, EmailSender email) => await AuthHandlers.RegisterAsync(ctx, email))
    .RequireRateLimiting("auth");
app.MapPost("/v1/auth/login",             async (HttpContext ctx, EmailSender email) => await AuthHandlers.LoginAsync(ctx, email))
    .RequireRateLimiting("auth");
app.MapPost("/v1/auth/verify-email",      async (HttpContext ctx) => await AuthHandlers.VerifyEmailAsync(ctx))
    .RequireRateLimiting("auth");
app.MapPost("/v1/auth/resend-verification",async (HttpContext ctx, EmailSender email) => await AuthHandlers.ResendVerificationAsync(ctx, email))
    .RequireRateLimiting("auth");
app.MapPost("/v1/auth/forgot-password",   async (HttpContext ctx, EmailSender email) => await AuthHandlers.ForgotPasswordAsync(ctx, email))
    .RequireRateLimiting("auth");
app.MapPost("/v1/auth/reset-password",    async (HttpContext ctx) => await AuthHandlers.ResetPasswordAsync(ctx))
    .RequireRateLimiting("auth");
// Session routes pass only the HttpContext; how the caller's session is identified is left to
// AuthHandlers.
app.MapPost("/v1/auth/logout",            async (HttpContext ctx) => await AuthHandlers.LogoutAsync(ctx));
app.MapGet ("/v1/auth/me",                async (HttpContext ctx) => await AuthHandlers.GetMeAsync(ctx));
app.MapPost("/v1/auth/logout-all",        async (HttpContext ctx) => await AuthHandlers.LogoutAllAsync(ctx));
app.MapGet ("/v1/auth/name",              async (HttpContext ctx) => await AuthHandlers.GetNameAsync(ctx));
app.MapPut ("/v1/auth/name",              async (HttpContext ctx) => await AuthHandlers.SetNameAsync(ctx));
app.MapPut ("/v1/auth/password",          async (HttpContext ctx) => await AuthHandlers.ChangePasswordAsync(ctx));

// ---------------------------------------------------------------------------
// OAuth — Google and GitHub
// ---------------------------------------------------------------------------

app.MapGet("/v1/auth/oauth/google/start",    async (HttpContext ctx) => await AuthHandlers.OAuthStartAsync(ctx, "google"));
// Both providers share the same start and callback handlers; the provider is chosen by the literal
// string passed as the last argument.
app.MapGet("/v1/auth/oauth/google/callback", async (HttpContext ctx, IConfiguration cfg, EmailSender email) => await AuthHandlers.OAuthCallbackAsync(ctx, cfg, email, "google"));
app.MapGet("/v1/auth/oauth/github/start",    async (HttpContext ctx) => await AuthHandlers.OAuthStartAsync(ctx, "github"));
app.MapGet("/v1/auth/oauth/github/callback", async (HttpContext ctx, IConfiguration cfg, EmailSender email) => await AuthHandlers.OAuthCallbackAsync(ctx, cfg, email, "github"));

// ---------------------------------------------------------------------------
// Team management
// ---------------------------------------------------------------------------

app.MapGet("/v1/team/overview", async (HttpContext ctx, TeamService team, IssuingDbContext db) =>
{
    // A non-null denied result is returned unchanged. Otherwise who supplies the TenantId and Role
    // used by every query and flag below.
    var (denied, who) = await AuthorizeAsync(ctx, Capability.Read, team, db);
    if (denied is not null) return denied;

    // "Expiring soon" means expiring within the next 60 days from this single now value, which all
    // counts share.
    var now  = DateTime.UtcNow;
    var soon = now.AddDays(60);

    var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
    // The plan lookup is skipped when the tenant row is missing or has no plan key; plan then
    // stays null and the plan block in the response is null.
    var plan = string.IsNullOrEmpty(t?.Plan)
        ? null
        : await db.Plans.FirstOrDefaultAsync(p => p.Key == t.Plan);

    var tenantLicenses = db.Licenses.Where(l => l.TenantId == who.TenantId);

    var productCount  = await db.Products.CountAsync();
    var licenseCount  = await tenantLicenses.CountAsync();
    // Revoked licenses count only as revoked. Unrevoked ones with no expiry or a future expiry are
    // active, and those with a past expiry are expired, so active + revoked + expired equals the
    // tenant's license count. The expiring count is a subset of active.
    var activeCount   = await tenantLicenses.CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now));
    var revokedCount  = await tenantLicenses.CountAsync(l => l.Revoked);
    var expiredCount  = await tenantLicenses.CountAsync(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc <= now);
    var expiringCount = await tenantLicenses.CountAsync(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= soon);

    // Licenses created per month over the last six months (current month included).
    var since = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-5);
    // since is the first day of the month five months back, so in month 3 it is the first of month
    // 10 of the year before. Only the creation dates are loaded, and the six monthly buckets are
    // counted in memory.
    var createdDates = await tenantLicenses
        .Where(l => l.CreatedAt >= since)
        .Select(l => l.CreatedAt)
        .ToListAsync();
    // Makes six consecutive buckets starting at since; months with no licenses still appear with
    // count 0.
    var monthly = Enumerable.Range(0, 6).Select(i =>
    {
        var month = since.AddMonths(i);
        return new
        {
            month = month.ToString("yyyy-MM"),
            count = createdDates.Count(d => d.Year == month.Year && d.Month == month.Month)
        };
    }).ToList();

    // Grouping runs in the database; the active rule per product matches the one used for
    // activeCount.
    var byProduct = await tenantLicenses
        .GroupBy(l => l.Product)
        .Select(g => new
        {
            Product  = g.Key,
            Licenses = g.Count(),
            Active   = g.Count(x => !x.Revoked && (x.ExpiryUtc == null || x.ExpiryUtc > now))
        })
        .ToListAsync();

    // Activations are joined to the tenant's licenses, so only activations of this tenant's
    // licenses are counted, grouped by the license's product.
    var activationCounts = await (
        from a in db.Activations
        join l in tenantLicenses on a.LicenseId equals l.Id
        group a by l.Product into g
        select new { Product = g.Key, C = g.Count() })
        .ToListAsync();
    // ToDictionary would throw on a duplicate key, but the group-by gives each product one row.
    var actByProduct = activationCounts.ToDictionary(x => x.Product, x => x.C);

    // At most 8 soonest-expiring active licenses are returned, with expiry formatted as a
    // round-trip "O" string.
    var expiring = await tenantLicenses
        .Where(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= soon)
        .OrderBy(l => l.ExpiryUtc)
        .Take(8)
        .Select(l => new { l.Id, l.Licensee, l.Product, expiryUtc = l.ExpiryUtc!.Value.ToString("O") })
        .ToListAsync();

    // The total activation count is the sum of the per-product counts, so it covers the same join.
    var totalActivations = actByProduct.Values.Sum();

    // Devices are distinct MachineId values across all of the tenant's activations, so a machine
    // activated under several licenses is counted once.
    var deviceCount = await (
        from a in db.Activations
        join l in tenantLicenses on a.LicenseId equals l.Id
        select a.MachineId)
        .Distinct()
        .CountAsync();

    // A plan with a null monthly price counts as free, like one priced 0; with no plan at all
    // isFree is false.
    var isFree = plan != null && plan.PriceMonthly.GetValueOrDefault() == 0m;

    // When the tenant row is missing, onboarded defaults to true. A null subscription status falls
    // back to "free" or "active" depending on isFree, and only Owner or Admin gets canManage.
    return Results.Ok(new
    {
        tenant = new
        {
            name               = t?.Name,
            plan               = t?.Plan,
            logoUrl            = t?.LogoUrl,
            onboarded          = t?.Onboarded ?? true,
            createdAt          = t?.CreatedAt.ToString("O"),
            renewsUtc          = t?.SubscriptionRenewsUtc?.ToString("O"),
            subscriptionStatus = t?.SubscriptionStatus ?? (isFree ? "free" : "active")
        },
        role      = who.Role.ToString().ToLowerInvariant(),
        canManage = who.Role == TeamRole.Owner || who.Role == TeamRole.Admin,
        isOwner   = who.Role == TeamRole.Owner,
        plan      = plan == null ? null : new
        {
            name              = plan.Name,
            maxActiveDevices  = plan.MaxActiveDevices,
            maxActiveLicenses = plan.MaxActiveLicenses,
            limitLabel        = plan.LimitLabel
        },
        usage = new
        {
            products     = productCount,
            licenses     = licenseCount,
            active       = activeCount,
            devices      = deviceCount,
            revoked      = revokedCount,
            expired      = expiredCount,
            activations  = totalActivations,
            expiringSoon = expiringCount,
            maxDevices   = plan?.MaxActiveDevices,
            maxLicenses  = plan?.MaxActiveLicenses
        },
        products = byProduct.Select(p => new
        {
            product     = p.Product,
            licenses    = p.Licenses,
            active      = p.Active,
            activations = actByProduct.TryGetValue(p.Product, out var c) ? c : 0
        }),
        monthly,
        expiring
    });
});
// These team routes pass route segments through as strings and the optional paging values
// unchanged; any checks happen in TeamHandlers.
app.MapGet("/v1/team/members",                async (HttpContext ctx, int? limit, int? offset) => await TeamHandlers.ListMembersAsync(ctx, limit, offset));
app.MapPost("/v1/team/members",               async (HttpContext ctx, EmailSender email, IConfiguration cfg) => await TeamHandlers.AddMemberAsync(ctx, email, cfg));
app.MapDelete("/v1/team/members/{memberId}",  async (string memberId, HttpContext ctx) => await TeamHandlers.RemoveMemberAsync(memberId, ctx));
app.MapPatch("/v1/team/members/{memberId}",   async (string memberId, HttpContext ctx) => await TeamHandlers.AssignRoleAsync(memberId, ctx));
app.MapGet ("/v1/team/roles",                 async (HttpContext ctx) => await TeamHandlers.ListCustomRolesAsync(ctx));
app.MapPost("/v1/team/roles",                 async (HttpContext ctx) => await TeamHandlers.CreateCustomRoleAsync(ctx));
app.MapPut ("/v1/team/roles/{roleId}",        async (string roleId, HttpContext ctx) => await TeamHandlers.UpdateCustomRoleAsync(roleId, ctx));
app.MapDelete("/v1/team/roles/{roleId}",      async (string roleId, HttpContext ctx) => await TeamHandlers.DeleteCustomRoleAsync(roleId, ctx));
app.MapGet ("/v1/team/invitations",           async (HttpContext ctx, int? limit, int? offset) => await TeamHandlers.ListInvitationsAsync(ctx, limit, offset));
app.MapPost("/v1/team/invitations",           async (HttpContext ctx, EmailSender email) => await TeamHandlers.InviteAsync(ctx, email));
// Registered as a method group with antiforgery validation turned off, so a form upload to this
// route is not rejected for lacking an antiforgery token.
app.MapPost("/v1/team/logo",                  TeamHandlers.UploadLogoAsync).DisableAntiforgery();
app.MapDelete("/v1/team/logo",                async (HttpContext ctx) => await TeamHandlers.DeleteLogoAsync(ctx));
app.MapDelete("/v1/team/invitations/{invitationId}", async (string invitationId, HttpContext ctx) => await TeamHandlers.CancelInvitationAsync(invitationId, ctx));
app.MapPost("/v1/team/invitations/send-all",  async (HttpContext ctx, EmailSender email) => await TeamHandlers.SendAllInvitationsAsync(ctx, email));
app.MapPost("/v1/team/invitations/cancel-all", async (HttpContext ctx) => await TeamHandlers.CancelAllInvitationsAsync(ctx));

// Public invite-landing endpoints — token alone gates these.
app.MapGet ("/v1/invitations/{token}",        async (string token, HttpContext ctx) => await TeamHandlers.GetInvitationAsync(token, ctx));
// Both invitation routes take only the token from the path; no tenant filter or rate-limit policy
// is attached.
app.MapPost("/v1/invitations/{token}/accept", async (string token, HttpContext ctx) => await TeamHandlers.AcceptInvitationAsync(token, ctx));

// ---------------------------------------------------------------------------
// API keys & tournament
// ---------------------------------------------------------------------------
app.MapPost("/v1/auth/api-keys",               async (HttpContext ctx) => await KeyHandlers.CreateApiKeyAsync(ctx));
// Listing and revoking API keys pass the request context and route id straight to KeyHandlers.
app.MapGet("/v1/auth/api-keys",                async (HttpContext ctx) => await KeyHandlers.ListApiKeysAsync(ctx));
app.MapDelete("/v1/auth/api-keys/{id}",        async (string id, HttpContext ctx) => await KeyHandlers.RevokeApiKeyAsync(id, ctx));

app.MapGet("/v1/tournament",                   async (HttpContext ctx) => await KeyHandlers.GetTournamentAsync(ctx));

// ---------------------------------------------------------------------------
// Tenant settings
// ---------------------------------------------------------------------------

app.MapPost("/v1/tenants/{tenantId}/events/ingest", async (string tenantId, HttpRequest req, HttpContext ctx) =>
    await TenantOpsHandlers.IngestTenantEventsAsync(tenantId, req, ctx.RequestServices.GetRequiredService<IssuingDbContext>()));

// Delegates to TenantSettingsHandlers, which receives only the HttpContext.
app.MapGet("/v1/tenant/products", async (HttpContext ctx) =>
    await TenantSettingsHandlers.BrowseProductsAsync(ctx));

// GET and PUT on the same path share CoreHandlers, one to read and one to write the settings.
app.MapGet("/v1/settings", async (HttpContext ctx) => await CoreHandlers.GetSettingsAsync(ctx));
app.MapPut("/v1/settings", async (HttpContext ctx) => await CoreHandlers.UpdateSettingsAsync(ctx));

// PUT /v1/settings/custom-field-schema
app.MapPut("/v1/settings/custom-field-schema", async (HttpContext ctx) =>
    await TenantSettingsHandlers.UpdateCustomFieldSchemaAsync(ctx));

// GET /v1/settings/custom-field-schema
app.MapGet("/v1/settings/custom-field-schema", async (HttpContext ctx) =>
    await TenantSettingsHandlers.GetCustomFieldSchemaAsync(ctx));

// ---------------------------------------------------------------------------
// Protected-page gate: anonymous visitors are sent to /admin-ui/sign-in.html
// with a same-origin returnUrl.
// ---------------------------------------------------------------------------

app.MapGet("/test-editor.html", (HttpContext ctx) =>
{
    // The scheme comes from X-Forwarded-Proto, defaulting to https, and the host from
    // X-Forwarded-Host, falling back to the request host. QueryString.Create encodes the value, so
    // host h yields /admin-ui/sign-in.html?returnUrl=https%3A%2F%2Fh%2Ftest-editor.html.
    var scheme = ctx.Request.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? "https";
    var host   = ctx.Request.Headers["X-Forwarded-Host"].FirstOrDefault() ?? ctx.Request.Host.Value;
    var query  = QueryString.Create(new[] { new KeyValuePair<string, string>("returnUrl", $"{scheme}://{host}/test-editor.html") });
    return Results.Redirect("/admin-ui/sign-in.html" + query);
});

// Any redirect destination must be same-origin AND must target a known page endpoint.
static string? SafeReturnUrl(HttpContext ctx, string? returnUrl)
{
    // Null, empty or whitespace input yields null.
    if (string.IsNullOrWhiteSpace(returnUrl)) return null;
    if (!Uri.TryCreate(returnUrl, UriKind.Relative, out var rel)) return null;
    // Protocol-relative values such as //h/x are rejected.
    if (!rel.IsAbsoluteUri && returnUrl.StartsWith("//", StringComparison.Ordinal)) return null;
    var scheme = ctx.Request.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? "https";
    var host = ctx.Request.Headers["X-Forwarded-Host"].FirstOrDefault() ?? ctx.Request.Host.Value;
    var absolute = new Uri(returnUrl, UriKind.RelativeOrAbsolute);
    if (absolute.IsAbsoluteUri)
    {
        if (!string.Equals(absolute.Scheme, scheme, StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.Equals(absolute.Authority, host, StringComparison.OrdinalIgnoreCase)) return null;
    }
    var absUri = new Uri(returnUrl, UriKind.RelativeOrAbsolute);
    var path  = absUri.IsAbsoluteUri ? absUri.AbsolutePath : returnUrl;
    // For relative input the whole string, query included, must appear in AllowedRedirectPaths, so
    // /admin-ui/ matches but /admin-ui/?x=1 does not unless listed verbatim.
    return AppConstants.AllowedRedirectPaths.Contains(path) ? returnUrl : null;
}

// Run blocks until shutdown; the function below is a local function declared after the top-level
// statements, not code that runs after them.
app.Run();

// Returns null when the path is blank or the file does not exist. Otherwise it returns the whole
// file trimmed at both ends, unlike the secrets loop, which strips only trailing line breaks.
static string? ReadTrimmedFile(string? path)
{
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        return null;

    return File.ReadAllText(path).Trim();
}
