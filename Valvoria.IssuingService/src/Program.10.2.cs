using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Auth;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Routing;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
builder.AddServiceDefaults();

AppContext.SetSwitch("Microsoft.AspNetCore.OpenApi.AllowExecutionForOpenApiDocumentGeneration", false);

// Request-size bomb guard: Kestrel's limits bound how large a body the server will
// buffer/parse at all (default 30 MB — each end handler maps error batches and header
// trailers up to 10 MB, so un-capped a few MB of gzip expands into hundreds of MB).
// 11 MB leaves headroom above the largest 10 MB body while shrinking the amplification.
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 11L * 1024 * 1024);

// ASP.NET sits behind nginx (TLS + host headers). Trust the forwarded headers so the
// host gets the real client host + X-Forwarded-Proto/Port — otherwise links generated
// from the request (Invite.PublicUrl, …) fall back to http://host:port instead of
// https://host.
// Only the single nginx hop is a trusted proxy — never the unbounded "trust every
// X-Forwarded-For" (that would let any client forge the IP and defeat the rate limiter).
builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
	options.ForwardedHeaders = ForwardedHeaders.XForwardedFor |
	    ForwardedHeaders.XForwardedProto | ForwardedHeaders.XForwardedHost;
	// Forwarded headers are honoured only when the direct peer is inside this /16. A request from
	// any other address keeps its socket IP, scheme and host unchanged.
	options.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(
	    System.Net.IPAddress.Parse("172.28.0.0"), 16));
});

// Config bound through IOptions — the supported pattern.
builder.Services.Configure<IssuingOptions>(builder.Configuration.GetSection(IssuingOptions.SectionName));
builder.Services.Configure<StripeOptions>(builder.Configuration.GetSection(StripeOptions.SectionName));
builder.Services.Configure<PaymentOptions>(builder.Configuration.GetSection(PaymentOptions.SectionName));
builder.Services.Configure<SmtpOptions>(builder.Configuration.GetSection(SmtpOptions.SectionName));

var connectionString = builder.Configuration.GetConnectionString("DefaultConnection");
// Without a connection string no DbContext is registered. Anything that injects ValvoriaDbContext
// then fails to resolve at request time.
if (!string.IsNullOrWhiteSpace(connectionString))
{
    builder.Services.AddDbContext<ValvoriaDbContext>(o =>
    {
        AppContext.SetSwitch("Npgsql.DisableDateTimeInfinityConversions", false);
        o.UseNpgsql(connectionString, npg =>
        {
            // Transient (dropped connection / brief network partition) and
            // known-transient SQL states retry with bounded backoff: a follow-up
            // Firestore sync or email is real business state — a blip must not lose
            // it. Across N instances too, since the DB connection moves.
            npg.EnableRetryOnFailure(maxRetryCount: 5, maxRetryDelay: TimeSpan.FromSeconds(10), errorCodesToAdd: null);
            // A hung query ties up a connection + request thread indefinitely past
            // the edge's 100s read timeout; bound it well inside that.
            npg.CommandTimeout(30);
        });
    });
}

// Identity: external (Google) sign-in + cookie session for the team dashboard,
// with `login` as the challenge scheme (see TeamAuth.cs). API keys live in the DB.
builder.Services.AddTeamAuth();
// Persisted DataProtection keys: every instance must decrypt the auth cookie and
// agree on the Google correlation cookie, so the key ring is shared in Postgres.
var issuingOptions = builder.Configuration.GetSection(IssuingOptions.SectionName).Get<IssuingOptions>() ?? new IssuingOptions();
builder.Services.AddIssuingDataProtection(builder.Environment.EnvironmentName, issuingOptions, connectionString);
builder.Services.AddSingleton<ReleaseCertificateStore>();
builder.Services.AddScoped<AdminRoleGrants>();
builder.Services.AddScoped<StaticReleaseArchiveService>();
builder.Services.AddScoped<ReleaseSync>();
builder.Services.AddScoped<LicenseSyncService>();
builder.Services.AddScoped<ReleaseService>();
builder.Services.AddScoped<CoverageService>();
builder.Services.AddScoped<CoverageSeatSync>();
builder.Services.AddScoped<PaymentService>();
builder.Services.AddScoped<StripePaymentProvider>();
builder.Services.AddScoped<OrderService>();
builder.Services.AddScoped<MailerSendMailer>();
builder.Services.AddScoped<SmtpMailer>();
// Servers are provider-neutral: Firecrest locally, Trackpoint in last-mile mode.
builder.Services.AddScoped<IUpdateApplier, HttpUpdateApplier>();
// Live `servers` count from tracking; a failed check fails the rollout closed.
builder.Services.AddScoped<IServerCountProvider, TrackingServerCountProvider>();
builder.Services.AddScoped<VerificationService>();
builder.Services.AddScoped<DepartmentService>();
builder.Services.AddScoped<RegistrationService>();
builder.Services.AddScoped<ProductProvisioner>();
builder.Services.AddScoped<LicenseCommands>();
builder.Services.AddScoped<TrackingAccess>();
builder.Services.AddScoped<ManagementPrincipalService>();
builder.Services.AddScoped<TeamService>();
builder.Services.AddScoped<ITeamLifecycleHook, IssuingServiceLicenseLifecycleHook>();
builder.Services.AddHttpClient("TrackingValidation");
builder.Services.AddScoped<ITrackingValidationBroker, TrackingValidationBroker>();
builder.Services.AddScoped<ITrackingValidationTransport, HttpTrackingValidationTransport>();
builder.Services.AddHttpClient("Audit");
// Chosen per scope from configuration. An empty TRACKPOINT_AUDIT_URL silently discards audit
// events.
builder.Services.AddScoped<IAuditSink>(sp => string.IsNullOrWhiteSpace(sp.GetRequiredService<IConfiguration>()["TRACKPOINT_AUDIT_URL"])
    ? new NoOpAuditSink()
    : new TrackpointAuditSink(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Audit"), sp.GetRequiredService<IConfiguration>()));
// Certificate issuance is an injectable mint port, not a field on
// IssuingOptions: it lets the pre-mint/config-safety check be tested with a
// counting mint to prove a broken environment never signs (IssuancePlan.cs).
builder.Services.AddScoped<RegistrationService.ICertificateMint, RegistrationService.StoreCertificateMint>();

// Forward the logged-in user's identity (email/display/tenant/role) to Valvoria.Identity.
builder.Services.AddHttpContextAccessor();
builder.Services.AddTransient<Valvoria.IssuingService.Auth.IdentityForwardingHandler>();
var identityBase = builder.Configuration["Identity:BaseUrl"] ?? "https://identity.example";
builder.Services.AddHttpClient<IIdentityClient, IdentityClient>((sp, http) =>
{
    // The trailing slash makes relative request paths append to the base address instead of
    // replacing its last segment.
    http.BaseAddress = new Uri(identityBase.TrimEnd('/') + "/");
})
.AddHttpMessageHandler<Valvoria.IssuingService.Auth.IdentityForwardingHandler>();

// Typed Valvoria.Server API client for managing the tracking server (team gate, which
// today only lives in Valvoria.Identity — see AdminCatalogApi.cs).
builder.Services.AddHttpClient<ITrackingServerApi, TrackingServerApi>((sp, http) =>
{
	http.BaseAddress = new Uri(sp.GetRequiredService<IConfiguration>()["Tracking:BaseUrl"] ?? "https://api.example");
});

// Server-side Firestore sync, mirroring the old Cloudflare Worker (firestore.js):
// a service account writes signingKeys/* and apiKeys/* on behalf of the app.
builder.Services.Configure<FirestoreOptions>(sync =>
{
    sync.ServiceAccountKeyPath = builder.Configuration["Firestore:ServiceAccountKey"]
        ?? builder.Configuration["GOOGLE_APPLICATION_CREDENTIALS"];
});
// Cross-project controls/audit replication (see CrossProjectFirestore.cs +
// Docs/REMEDIATION.md). Carried in the Firestore options so the sync branches
// alongside the writes that trigger it; a mis-pointed tenant database gets no
// controls = enforcement off everywhere (Architecture/CONTROLS.md §10).
builder.Services.Configure<FirestoreOptions>(sync => sync.CombinedDatabase =
    builder.Configuration["Firestore:CombinedDatabase"]
    ?? Environment.GetEnvironmentVariable("FIRESTORE_COMBINED_DATABASE"));
builder.Services.AddScoped<FirestoreSync>();

// Bound once at startup. Changes to configuration after this point do not reach the platform
// policy or the signer.
var jwt = builder.Configuration.GetSection(IssuingOptions.SectionName).Get<IssuingOptions>() ?? new IssuingOptions();
builder.Services.AddAuthentication()
    .AddJwtBearer("Bearer", o =>
    {
        var handler = new JsonWebTokenHandler
        {
            InboundClaimTypeMap = new Dictionary<string, string>()
        };

        // Claim names are kept exactly as issued. The platform policy below matches the literal
        // "email" claim.
        o.MapInboundClaims = false;
        o.TokenValidationParameters = ExternalJwtValidation.Parameters(
            builder.Configuration.GetSection(ExternalJwtValidation.SectionName).Get<ExternalJwtOptions>());
        // Only the handler with the empty inbound map validates tokens, so no default handler can
        // remap claim types.
        o.TokenHandlers.Clear();
        o.TokenHandlers.Add(handler);

        o.Events = new JwtBearerEvents
        {
            OnAuthenticationFailed = ctx =>
            {
                var logger = ctx.HttpContext.RequestServices
                    .GetRequiredService<ILoggerFactory>()
                    .CreateLogger("Valvoria.IssuingService.Jwt");

                logger.LogWarning(ctx.Exception,
                    "JWT authentication failed for {Path}", ctx.Request.Path);

                return Task.CompletedTask;
            },
            OnChallenge = ctx =>
            {
                var logger = ctx.HttpContext.RequestServices
                    .GetRequiredService<ILoggerFactory>()
                    .CreateLogger("Valvoria.IssuingService.Jwt");

                logger.LogInformation(
                    "JWT challenge for {Path}: {Error} {Description}",
                    ctx.Request.Path,
                    ctx.Error,
                    ctx.ErrorDescription);

                return Task.CompletedTask;
            }
        };
    });

builder.Services.AddAuthorization(options =>
{
    // Dashboard/API keys go through the DB-backed scheme + the `team` policy;
    // pipeline hand-off uses the tenant-management `platform` policy.
    options.AddPolicy("team", p =>
        p.AddAuthenticationSchemes(TeamAuth.DbApiKeyScheme).RequireClaim("type", TeamAuth.ApiKeyClaim));
    // The email comparison ignores case. If ApiKeyEmail is null, Equals returns false and no token
    // satisfies this policy.
    options.AddPolicy("platform", p =>
        p.AddAuthenticationSchemes("Bearer").RequireAssertion(context =>
            context.User.Claims.Any(claim =>
                claim.Type == "email" &&
                claim.Value.Equals(jwt.ApiKeyEmail, StringComparison.OrdinalIgnoreCase))));
    options.AddPolicy("temporary-license-manager", p =>
        p.AddAuthenticationSchemes("Bearer")
			.RequireAssertion(context => TemporaryLicensePolicy.IsManager(context.User)));
	options.AddPolicy("platform-catalog-operator", p =>
		p.AddAuthenticationSchemes("Bearer")
			.AddRequirements(new PlatformIdentityRequirement()));
});

builder.Services.AddScoped<IAuthorizationHandler, PlatformIdentityHandler>();
builder.Services.AddHttpClient(PlatformIdentityAuthentication.ProviderHttpClient);

// The signing key PEM is read once and the signer is shared for the life of the process.
builder.Services.AddSingleton(_ =>
	IssuingOptions.PlatformTokenSigner.FromPrivateKeyPem(jwt.GetPlatformTokenPrivateKeyPem()));

// Anonymous abuse guard (the minted /trial flow is the one anonymous write path).
// Fixed window per *client* network, keyed on the forwarded client IP. The reverse
// proxy overwrites x-forwarded-for with the real peer, so this cannot be rotated per
// request. Limits are tight-by-default and env-tunable (RateLimit__TrialPermitLimit /
// RateLimit__TrialWindowMinutes) so a real launch can raise them without a redeploy.
builder.Services.AddRateLimiter(rl =>
{
    // The partition key comes from the X-Forwarded-For header value, with the socket address as
    // fallback. The key does not come from the rewritten RemoteIpAddress alone.
    string? Ip(HttpContext ctx) => Valvoria.IssuingService.RateLimitPolicy.ClientIp(
        ctx.Request.Headers["X-Forwarded-For"].ToString(), ctx.Connection.RemoteIpAddress?.ToString());

    // Each configured policy gets its own limiter per client. A client's use of one policy does
    // not count against another.
    foreach (var p in Valvoria.IssuingService.RateLimitPolicy.FromEnvironment(builder.Configuration))
    {
        // One client per bucket; retry_after lets the CLI back off granularly.
        rl.AddPolicy(p.Name, ctx => RateLimitPartition.GetFixedWindowLimiter(
            Ip(ctx) ?? "unknown",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = p.Permits,
                Window = TimeSpan.FromMinutes(p.WindowMinutes), QueueLimit = 0,
                AutoReplenishment = true
            }));
    }
    rl.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    rl.OnRejected = (ctx, token) =>
    {
        // Rounded up so the client never retries early: 12.3 s becomes "13", and 0.2 s becomes
        // "1".
        if (ctx.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retry))
            ctx.HttpContext.Response.Headers.RetryAfter = ((int)Math.Ceiling(retry.TotalSeconds)).ToString();
        return ValueTask.CompletedTask;
    };
});

var app = builder.Build();
// Authenticator timing is logged only outside Development. A missing section logs the
// ExternalAuthTiming defaults.
if (!builder.Environment.IsDevelopment())
{
    var timing = builder.Configuration.GetSection(Valvoria.IssuingService.Auth.ExternalAuthTiming.SectionName)
        .Get<Valvoria.IssuingService.Auth.ExternalAuthTiming>() ?? new();
    app.Logger.LogInformation(
        "External authenticator timing: metadataTimeout={Metadata}, fallbackStale={Fallback}, refresh={Refresh}, stale={Stale}, verifyWatchdog={Watchdog}",
        timing.MetadataTimeout,
        timing.MetadataFallbackStaleness,
        timing.MetadataRefreshInterval,
        timing.TokenValidationStaleness,
        timing.TokenVerificationWatchdog);
}
// This has to come first. Later middleware, link generation and authentication then see the
// client's scheme and host, not the proxy's.
app.UseForwardedHeaders();
app.UseResponseCompression();
// The limiter runs before authentication, so rejected trial requests never reach the
// database-backed schemes.
app.UseRateLimiter();
app.UseAuthentication();
var typedApiStatusCheck = new Valvoria.IssuingService.Services.TypedApiStatusCheckMiddleware();
// This runs after authentication has set the user and before authorization decides, so the check
// sees the authenticated principal.
app.Use((ctx, next) => typedApiStatusCheck.Invoke(ctx, next));
app.UseAuthorization();

var publicRoot = string.IsNullOrWhiteSpace(builder.Configuration["Public:RootPath"])
    ? Path.Combine(builder.Environment.ContentRootPath, "..", "Valvoria.Web", "wwwroot")
    : builder.Configuration["Public:RootPath"]!;
var publicProvider = new PhysicalFileProvider(Path.GetFullPath(publicRoot));
var staticFileOptions = new StaticFileOptions
{
    FileProvider = publicProvider,
    OnPrepareResponse = doc => doc.Context.Response.Headers.CacheControl = "public,max-age=900"
};
// This must come before UseStaticFiles. It only rewrites a directory path to its default document,
// and the static file middleware then serves that document.
app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = publicProvider });
app.UseStaticFiles(staticFileOptions);

// Outside a request there is no HttpContext, so the callers get default IssuingOptions rather than
// the configured values.
IssuingOptions Opt(IHttpContextAccessor accessor) => accessor.HttpContext?.RequestServices.GetRequiredService<IOptions<IssuingOptions>>().Value ?? new();
app.UseAdminCatalogApi();
app.UseTrackingApi(Opt);

app.UseTrialApi(Opt);
app.UseReleaseQueryApi(Opt);

// Product list for the team dashboard: every product with its tiers, its total
// licence count and the count of licences that are neither revoked nor expired.
async Task<IResult> ListProductsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
{
    var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
    if (denied is not null)
        return denied;

    var products = await db.Products.OrderBy(p => p.Name).ToListAsync();
    var tiers = await db.ProductTiers.ToListAsync();
    // The same instant is used for both the active count and the view, so a licence cannot expire
    // between the two.
    var nowP = DateTime.UtcNow;
    var counts = (await db.Licenses
            .GroupBy(l => l.Product)
            .Select(g => new { Product = g.Key, C = g.Count() })
            .ToListAsync())
        .ToDictionary(x => x.Product, x => x.C);
    // A product with no licences, or with no active ones, has no entry in these dictionaries.
    // ProductView receives the dictionaries as they are.
    var activeCounts = (await db.Licenses
            .Where(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > nowP))
            .GroupBy(l => l.Product)
            .Select(g => new { Product = g.Key, C = g.Count() })
            .ToListAsync())
        .ToDictionary(x => x.Product, x => x.C);

    return Results.Ok(products.Select(p => ProductView(p, tiers, counts, activeCounts, nowP)));
}

// Release preview: how many of the tenant's live licences for a product would
// cover the given version on the entitlement date.
async Task<IResult> PreviewReleaseAsync(string slug, HttpContext ctx, TeamService team, ValvoriaDbContext db,
    string version, string? on, string? channel)
{
    var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
    if (denied is not null)
        return denied;

    // The version is validated before any database work, so a malformed version costs no queries.
    if (!SemVer.TryParse(version, out var semVer))
        return Results.BadRequest(new { error = "version must be a semantic version (e.g. 2.1.0)" });

    // The slug is normalised, so " Foo " and "foo" select the same product rows.
    slug = slug.Trim().ToLowerInvariant();
    var now = DateTime.UtcNow;
    var coverage = new CoverageService(db);
    // The entitlement date is resolved once and applied to every licence in the loop.
    var entitlementDate = await coverage.ResolveEntitlementDateAsync(who.TenantId, slug, version, on, now);

    // Tenant query filters are bypassed, so the explicit TenantId condition is the only tenant
    // scoping here. Revoked licences are excluded, but expired ones remain and are left to the
    // evaluator.
    var licenseIds = await db.Licenses.IgnoreQueryFilters()
        .Where(l => l.TenantId == who.TenantId && l.Product == slug && !l.Revoked)
        .Select(l => l.Id)
        .ToListAsync();

    var covered = 0;
    var notCovered = 0;
    var indeterminate = 0;
    // This makes one coverage read per licence. A product with 500 licences costs 500 sequential
    // reads.
    foreach (var licenseId in licenseIds)
    {
        var view = await coverage.ReadAsync(who.TenantId, licenseId);
        var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
        switch (CoverageEvaluator.Evaluate(set, semVer, entitlementDate, channel).Status)
        {
            case CoverageStatus.Covered:
                covered++;
                break;
            case CoverageStatus.Indeterminate:
                indeterminate++;
                break;
            // Every status other than Covered or Indeterminate is counted as not covered. The
            // three counters therefore always sum to licenseIds.Count.
            default:
                notCovered++;
                break;
        }
    }

    // The total is sent alongside the three counters so the client can check the split: for
    // example, 7 + 2 + 1 = 10.
    return Results.Ok(new ReleasePreviewView(slug, version, covered, notCovered, indeterminate, licenseIds.Count));
}

// Fidelity foundation, phase 2: the autonomous DGST watcher. Launched after
// the edge so its first pass can read live products. Reads synchronously at
// startup but never compares with the served JSON — fidelity is the publisher's
// single job (.manifest-build.lock), never this process's.
var archiveWatcherScope = app.Services.CreateScope();
var releaseArchiveService = archiveWatcherScope.ServiceProvider.GetRequiredService<StaticReleaseArchiveService>();
var releaseArchiveSource = builder.Configuration["Public:ReleasesRoot"];
// This context comes from a scope that lives as long as the watcher, not as long as a
// request.
var archiveWatcherDb = archiveWatcherScope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
// The watcher starts after Build and before Run. Its first pass happens before the server accepts
// requests.
releaseArchiveService.StartPublicWatcher(
    DbCatalogReleaseSource.UsingManifestRows(archiveWatcherDb),
    string.IsNullOrWhiteSpace(releaseArchiveSource)
        ? Path.Combine(builder.Environment.ContentRootPath, "..", "Valvoria.Web", "releases")
        : releaseArchiveSource);

await app.RunValvoriaServiceAsync();
