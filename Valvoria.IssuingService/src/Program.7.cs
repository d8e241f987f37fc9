/*
 * Boots the self-hosted license-issuing web service and maps its admin HTTP API. Startup loads
 * setup options, the instance key and the outbound gate. It then configures the host, moving the
 * content root under ProgramData when running as a Windows Service, and optionally starts an
 * embedded PostgreSQL before the app is built. A middleware resolves each request's admin
 * principal and stores it in HttpContext.Items. Every endpoint then calls RequireAsync, which
 * reads that stored principal, so the middleware must stay ahead of the endpoints. The endpoints
 * cover instance state, update checks, feedback, the built-in database (backup, export, move),
 * product upserts, signing keys and trial policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Valvoria.IssuingService.Updates;
using Valvoria.IssuingService.Feedback;
using Valvoria.IssuingService.Resources;

// Everything here is loaded before the web builder exists: csOverride later feeds UseUrls, and
// fileCfg decides whether the database is embedded and which port range it uses.
var (operatorMode, sealKey, sessKey, fileCfg, csOverride) = SetupHost.Load(args);
// The same kek is later used to encrypt product signing keys and is handed to the database move,
// so every key consumer sees one instance.
var kek = InstanceKey.Load(); // database-at-rest + BYOK key wrapping
SecretsProtection.AttachProduction(() => kek); // database-at-rest data protection (identity/MFA/setup-code keys)
var (appVersion, updateCheckDisabled) = AppInfo.Load();
// The loaded gate is read through IsBlocked by the update and feedback endpoints, which skip any
// outbound call while it is blocked.
var outboundGate = OutboundGate.Load();
OutboundGate.Install();
var appBuilder = WebApplication.CreateBuilder(args);
// Running as an OS service (systemd / launchd / Windows Service) makes the
// host's current directory "/" (or System32), so relative files like
// valvoria-sessions.key or valvoria-state.json get written to unwritable
// paths — operators then see errors about writing "/appsettings.json".
// Windows Services get their data paths anchored to ProgramData instead.
if (WindowsServiceHelpers.IsWindowsService())
{
    var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    // Falls back to a fixed path if the special-folder lookup returns nothing.
    if (string.IsNullOrWhiteSpace(programData)) programData = @"C:\ProgramData";
    // This must happen before Build and before dataRoot is derived, so the database directory ends
    // up under ProgramData\Valvoria\data.
    appBuilder.Environment.ContentRootPath = Path.Combine(programData, "Valvoria");
    Directory.CreateDirectory(appBuilder.Environment.ContentRootPath);
}

// Localization, language-based. Cookie → Accept-Language → default, so the UI's
// saved choice wins and a browser with no choice falls back to the default culture.
appBuilder.Services.Configure<Microsoft.AspNetCore.Builder.RequestLocalizationOptions>(o =>
{
    // One culture per catalog key, so each key must be a valid culture name or the CultureInfo
    // constructor throws when the options are built.
    o.SupportedCultures = UiMessages.Catalogs.Keys.Select(c => new System.Globalization.CultureInfo(c)).Cast<System.Globalization.CultureInfo>().ToList();
    // UI culture and formatting culture share the same list, so a request never resolves to a mix
    // of two catalogs.
    o.SupportedUICultures = o.SupportedCultures;
    o.DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture(UiMessages.Fallback);
    // Replacing the default provider list also drops the query-string provider, so a ?culture=
    // parameter has no effect.
    o.RequestCultureProviders = new List<Microsoft.AspNetCore.Localization.IRequestCultureProvider>
    {
        new Microsoft.AspNetCore.Localization.CookieRequestCultureProvider(),
        new Microsoft.AspNetCore.Localization.AcceptLanguageHeaderRequestCultureProvider(),
    };
});
appBuilder.Services.AddHttpContextAccessor();
var host = appBuilder.Host;
if (WindowsServiceHelpers.IsWindowsService())
{
    host.UseWindowsService();
}

// A runtime-settable override, e.g. from setup (--urls), wins over appsettings.
if (!string.IsNullOrWhiteSpace(csOverride))
{
    // UseUrls on the web host takes precedence over any URLs configured in appsettings.
    appBuilder.WebHost.UseUrls(csOverride!);
}

// Derived from the possibly relocated content root, so the embedded database and its backups
// follow the service directory.
var dataRoot = Path.Combine(appBuilder.Environment.ContentRootPath, "data");
var embeddedPg = fileCfg.IsEmbedded ? new EmbeddedPostgresManager(dataRoot, fileCfg.PortRange) : null;
if (embeddedPg != null)
{
    // The order matters: the data directory is initialised, credentials are enforced, and only
    // then is the server started. All of this happens before Build, so the database is already
    // running when the app starts serving requests.
    embeddedPg.EnsureInitialized();
    embeddedPg.EnforceCredentials();
    embeddedPg.Start();
    // Registered as an already-built instance, so the container never constructs or replaces it.
    appBuilder.Services.AddSingleton(new EmbeddedPgService(embeddedPg));
}

// Registrations are frozen here; everything after configures the request pipeline and endpoints.
var app = appBuilder.Build();

// Admin token → tenant+role scope; header wins, then cookie.
app.Use(async (ctx, next) =>
{
    Principal? p = null;
    // A signed-in user counts as admin only when the role claim equals the Admin policy name; any
    // other signed-in user falls through to token lookup.
    if (ctx.User.Identity?.IsAuthenticated == true && ctx.User.FindFirst(ClaimTypes.Role)?.Value == CsAuthzPolicies.Admin)
        p = Principal.FromClaims(ctx.User);
    else
    {
        string? tok = null;
        // A token in the request header wins; the admin cookie is consulted only when no header
        // token is present.
        if (AdminToken.TryGetFromRequest(ctx.Request, out var hToken))
            tok = hToken;
        else
        {
            var c = AdminCookie.Read(ctx); if (c != null) tok = c.Token;
        }
        // A token that fails to decode leaves p null, so the request still proceeds and
        // RequireAsync later answers 401 instead of this middleware.
        if (!string.IsNullOrEmpty(tok) && AdminToken.TryDecode(tok!, out var ten, out var role))
            p = Principal.Admin(ten!, role!);
    }
    // Null is stored too, so RequireAsync's lookup always finds the key and its cast yields null
    // for anonymous requests.
    ctx.Items[Principal.ContextKey] = p;
    // Only requests that carry a principal are CSRF-checked; anonymous requests pass straight
    // through to the 401 path.
    if (p != null && AdminCsrf.RequiresCheck(ctx.Request) && !AdminCsrf.Valid(ctx, p))
    {
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // The localized message is JSON-serialized so quotes or backslashes in it cannot break the
        // hand-built JSON body.
        await ctx.Response.WriteAsync("{\"code\":\"csrf_missing_or_invalid\",\"message\":" + JsonSerializer.Serialize(UiMessages.Get("err.csrfInvalid")) + "}");
        // Returning without calling next short-circuits the pipeline, so the endpoint never runs.
        return;
    }
    await next();
});

app.UseRequestLocalization();
app.UseStaticFiles();
app.UseHttpsRedirection();

// Endpoints on this group get the /admin prefix; a few below are mapped on app with the full
// /admin path, which yields the same URLs.
var admin = app.MapGroup("/admin");

// Instance status: database, license phase, feature flags, alerting.
admin.MapGet("/state", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, SelfLicenseHolder self, SmtpOptions globalSmtp) =>
{
    var (deny, who) = await RequireAsync(ctx, Capability.Read, team, db);
    if (deny != null) return deny;

    var now = DateTime.UtcNow;
    var license = self.State;
    string? dbError = null;
    bool dbOk;
    // A connection failure reports only the exception type name, not its message, in the response.
    try { dbOk = await db.Database.CanConnectAsync(); }
    catch (Exception ex) { dbOk = false; dbError = ex.GetType().Name; }
    var pendingMigrations = 0;
    // Pending migrations are queried only for relational providers; any failure leaves the count
    // at 0.
    if (db.Database.IsRelational())
    {
        try { pendingMigrations = (await db.Database.GetPendingMigrationsAsync()).Count(); }
        catch { }
    }

    var tenantSmtp = await db.AlertSmtpConfigs.FirstOrDefaultAsync(c => c.TenantId == who!.TenantId);
    // SMTP counts as configured if the tenant's own config is enabled with a host, or a global
    // host is set. For example, a disabled tenant config plus a global host still gives true.
    var smtpConfigured = (tenantSmtp != null && tenantSmtp.Enabled && !string.IsNullOrWhiteSpace(tenantSmtp.Host)) || !string.IsNullOrWhiteSpace(globalSmtp.Host);
    var rulesEnabled = await db.AlertRules.CountAsync(r => r.Enabled);
    // The window is anchored to the same now used for the response, so it covers exactly the 24
    // hours before now.
    var errors24h = await db.AlertLogs.CountAsync(l => l.Event == "system.error" && l.SentUtc >= now.AddHours(-24));

    DateTime? startedUtc = null;
    // Reading the process start time can throw; uptime is then reported as null rather than
    // failing the request.
    try { startedUtc = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
    catch { }

    return Results.Ok(new
    {
        now = now.ToString("O"),
        version = appVersion,
        uptimeSeconds = startedUtc.HasValue ? (long)(now - startedUtc.Value).TotalSeconds : (long?)null,
        database = new { ok = dbOk, error = dbError, pendingMigrations },
        license = new { status = license.Status.ToString().ToLowerInvariant(), phase = license.Phase(now), isTrial = license.IsTrial, daysUntilExpiry = license.DaysUntilExpiry(now), runtimeBlocked = license.RuntimeBlocked(now) },
        features = new { operatorMode, feature1 = license.HasFeature("feature-1"), feature2 = license.HasFeature("feature-2"), feature3 = license.HasFeature("feature-3") },
        smtpConfigured,
        alerts = new { rulesEnabled, errors24h },
    });
});

app.MapGet("/admin/updates", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, UpdateChecker updates) =>
{
    var (deny, _) = await RequireAsync(ctx, Capability.Read, team, db);
    if (deny != null) return deny;
    if (updateCheckDisabled)
        return Results.Json(new { disabled = true, current = appVersion, message = UiMessages.Get("err.updateCheckDisabled") }, statusCode: 403);
    // When outbound traffic is blocked, the checker is never called and the response looks like an
    // unreachable server.
    if (outboundGate.IsBlocked) return Results.Ok(new { current = appVersion, reachable = false, message = UiMessages.Get("err.updateUnreachable") });
    var r = await updates.CheckAsync(appVersion, ctx.RequestAborted);
    if (!r.Reachable) return Results.Ok(new { current = r.Current, reachable = false, message = UiMessages.Get("err.updateUnreachable") });
    return Results.Ok(new { current = r.Current, latest = r.Latest, updateAvailable = r.UpdateAvailable, notes = r.Notes, url = r.Url, reachable = true });
});

// Product feedback, forwarded unless outbound traffic is blocked.
admin.MapPost("/feedback", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, FeedbackSender feedback, FeedbackRequest? req) =>
{
    var (deny, _) = await RequireAsync(ctx, Capability.Read, team, db);
    if (deny != null) return deny;
    // A missing body or message becomes an empty string, which is rejected with 400 below.
    var message = (req?.Message ?? "").Trim();
    if (message.Length == 0) return Results.BadRequest(new { message = UiMessages.Get("err.feedbackMessageRequired") });
    // Messages are cut to their first 8000 characters; for example, a 9000-character message keeps
    // characters 0 to 7999.
    if (message.Length > 8000) message = message[..8000];
    var payload = new FeedbackPayload
    {
        Product = "valvoria-self-hosted",
        Version = appVersion,
        Os = FeedbackSender.CoarseOs(),
        Message = message,
        Email = string.IsNullOrWhiteSpace(req!.Email) ? null : req.Email.Trim(),
        Category = FeedbackSender.NormalizeCategory(req.Category),
    };
    // A blocked gate is treated exactly like a failed send, producing the not-forwarded reply.
    var result = outboundGate.IsBlocked
        ? new FeedbackResult(false)
        : await feedback.SendAsync(payload, ctx.RequestAborted);
    return result.Forwarded
        ? Results.Ok(new { ok = true })
        : Results.Ok(new { ok = false, product = payload.Product, version = payload.Version, os = payload.Os, message = UiMessages.Get("err.feedbackUnreachable") });
});

admin.MapGet("/system/database-mode", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig) =>
{
    var (deny, _) = await RequireAsync(ctx, Capability.Read, team, db);
    if (deny != null) return deny;
    return Results.Ok(new { mode = fileCfg.IsEmbedded ? "embedded" : "external", status = mig.StatusView() });
});

admin.MapPost("/system/database-backup", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig) =>
{
    // Own capability also makes RequireAsync demand an active team member with a valid
    // re-authentication.
    var (deny, _) = await RequireAsync(ctx, Capability.Own, team, db);
    if (deny != null) return deny;
    // Both checks are required: the config must say embedded and the manager must have been
    // created at startup.
    if (!fileCfg.IsEmbedded || embeddedPg == null) return Results.BadRequest(new { message = "Back up now applies only to the built-in database." });
    // The raised exception's message is passed through in the 500 problem detail.
    try { var path = mig.Backup(embeddedPg, fileCfg, dataRoot); return Results.Ok(new { ok = true, path }); }
    catch (Exception ex) { return Results.Problem("Backup failed: " + ex.Message, statusCode: 500); }
});

admin.MapPost("/system/database-export", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig) =>
{
    var (deny, _) = await RequireAsync(ctx, Capability.Own, team, db);
    if (deny != null) return deny;
    if (!fileCfg.IsEmbedded || embeddedPg == null) return Results.BadRequest(new { message = "Export applies only to the built-in database." });
    // Export runs the same Backup and streams the resulting file as a download named after the
    // backup file.
    try { var path = mig.Backup(embeddedPg, fileCfg, dataRoot); return Results.File(path, "application/octet-stream", Path.GetFileName(path)); }
    catch (Exception ex) { return Results.Problem("Export failed: " + ex.Message, statusCode: 500); }
});

admin.MapPost("/system/database-move", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig) =>
{
    var (deny, _) = await RequireAsync(ctx, Capability.Own, team, db);
    if (deny != null) return deny;
    if (!fileCfg.IsEmbedded || embeddedPg == null) return Results.BadRequest(new { message = "This instance isn't on the built-in database." });
    // The body is parsed as a flat string map; only the "db" key, trimmed, is used as the target
    // connection string.
    var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, string>>();
    var db2 = body != null && body.TryGetValue("db", out var v) ? v?.Trim() : null;
    if (string.IsNullOrWhiteSpace(db2)) return Results.BadRequest(new { message = "Provide the target PostgreSQL connection string." });
    // TryStartMove returns false while another move is running, giving 409. It receives the probe
    // used to test the target and a callback that restarts the service in normal mode.
    bool started = mig.TryStartMove(embeddedPg, fileCfg, dataRoot, kek, db2!, SetupHost.ProbeDatabaseAsync, () => Restarter.RestartIntoNormalMode(app.Logger));
    if (!started) return Results.Conflict(new { message = "A move is already in progress." });
    // 202 Accepted is returned with a snapshot of the move status.
    return Results.Accepted("/admin/database/move/status", mig.StatusView());
});

admin.MapGet("/system/database-move", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig) =>
{
    var (deny, _) = await RequireAsync(ctx, Capability.Read, team, db);
    if (deny != null) return deny;
    return Results.Ok(mig.StatusView());
});

// Create or update a product (name, description, optional trial policy).
admin.MapPost("/products", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, AuditService audit, SelfLicenseHolder self, CreateProductRequest req) =>
{
    var (deny, who) = await RequireAsync(ctx, Capability.Manage, team, db);
    if (deny != null) return deny;
    if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { message = UiMessages.Get("err.nameRequired") });
    // The slug comes from req.Slug if given, otherwise from the name. For example, a name of "  My
    // Product " gives "my-product".
    var slug = Slug(string.IsNullOrWhiteSpace(req.Slug) ? req.Name : req.Slug);
    // Query filters are bypassed and the tenant is matched explicitly.
    var existing = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.TenantId == who.TenantId && p.Slug == slug);
    var now = DateTime.UtcNow;
    // Software-license meter: caps the number of products defined on this instance.
    if (existing == null)
    {
        // The cap applies only when a new product would be created; a null cap means no limit.
        var cap = self.State.EffectiveMaxProducts(now);
        if (cap != null)
        {
            var capN = cap.Value;
            // The count ignores filters and has no tenant condition, so it is instance-wide. For
            // example, with a cap of 1 and one product in any tenant, the request gets 402.
            var count = await db.Products.IgnoreQueryFilters().CountAsync();
            if (count >= capN)
            {
                var msg = self.State.IsCommunityNow(now)
                    ? $"The free Community Edition allows up to {capN} product. Add a Valvoria license to define more."
                    : $"This Valvoria instance's license allows up to {capN} products. Upgrade your Valvoria edition to define more.";
                return Results.Json(new { message = msg }, statusCode: 402);
            }
        }
    }
    if (existing == null)
    {
        var created = new Product { TenantId = who.TenantId, Slug = slug, Name = req.Name.Trim(), Description = req.Description };
        // Trial fields change only when TrialDays is supplied. Negative days clamp to 0, and
        // missing or non-positive seats default to 1.
        if (req.TrialDays is { } d) { created.TrialDays = Math.Max(0, d); created.TrialTier = req.TrialTier; created.TrialSeats = req.TrialSeats is > 0 ? req.TrialSeats.Value : 1; }
        db.Products.Add(created);
    }
    else { existing.Name = req.Name.Trim(); existing.Description = req.Description; if (req.TrialDays is { } d) { existing.TrialDays = Math.Max(0, d); existing.TrialTier = req.TrialTier; existing.TrialSeats = req.TrialSeats is > 0 ? req.TrialSeats.Value : 1; } }
    // The audit record is written only after the product save succeeds.
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "product.upsert", slug);
    return Results.Ok(new { slug, name = req.Name.Trim(), description = req.Description });
});

// Generate a product's signing keypair (or register your own PKCS#8 private key). The private
// key is stored encrypted; on rotation the previous public keys stay listed so licenses signed
// with them can still be verified.
admin.MapPost("/products/{slug}/signing-key", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, AuditService audit, string slug, ProductSigningKeyRequest? req) =>
{
    var (deny, who) = await RequireAsync(ctx, Capability.Manage, team, db);
    if (deny != null) return deny;
    // The slug from the route is matched as given, with no trimming or lowercasing.
    var p = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TenantId == who.TenantId && x.Slug == slug);
    if (p == null) return Results.NotFound(new { message = "Product not found." });
    // Rotation is detected from an existing encrypted private key; a first call is a plain
    // generate.
    var rotating = !string.IsNullOrEmpty(p.SigningKeyEnc);
    // Replacing an existing key needs rotate=true; otherwise the request gets 409 and nothing
    // changes.
    if (rotating && !(req?.Rotate ?? false))
        return Results.Conflict(new { message = "This product already has a signing key. Rotating it changes the key new licenses are signed with; existing licenses keep working only if your app also embeds the previous public key. Set rotate=true to proceed." });
    string publicKey; string encrypted;
    if (!string.IsNullOrWhiteSpace(req?.PrivateKeyPkcs8Base64))
    {
        // A supplied key has its public key derived and is encrypted with kek; any failure in
        // either step becomes 400.
        try { publicKey = TenantSigning.PublicFromPrivate(req!.PrivateKeyPkcs8Base64!); encrypted = TenantSigning.Protect(req.PrivateKeyPkcs8Base64!, kek); }
        catch { return Results.BadRequest(new { message = "privateKeyPkcs8Base64 is not a valid PKCS#8 RSA private key." }); }
    }
    else (publicKey, encrypted) = TenantSigning.Generate(kek);
    if (rotating && !string.IsNullOrEmpty(p.SigningPublicKey))
    {
        var prev = string.IsNullOrEmpty(p.PreviousSigningPublicKeysJson)
            ? new List<string>()
            : JsonSerializer.Deserialize<List<string>>(p.PreviousSigningPublicKeysJson) ?? new List<string>();
        // The outgoing public key is prepended only if not already listed, so the list stays
        // newest-first without duplicates. For example, previous ["B"] with current "A" becomes
        // ["A","B"].
        if (!prev.Contains(p.SigningPublicKey)) prev.Insert(0, p.SigningPublicKey);
        p.PreviousSigningPublicKeysJson = JsonSerializer.Serialize(prev);
    }
    // The encrypted private key and its public key are updated together, so they always belong to
    // the same keypair.
    p.SigningKeyEnc = encrypted; p.SigningPublicKey = publicKey;
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, rotating ? "product.signing-key.rotate" : "product.signing-key.generate", slug);
    // The list is read back from the stored JSON so the response matches what was saved.
    var previousKeys = string.IsNullOrEmpty(p.PreviousSigningPublicKeysJson)
        ? new List<string>()
        : JsonSerializer.Deserialize<List<string>>(p.PreviousSigningPublicKeysJson) ?? new List<string>();
    return Results.Ok(new { slug, signingPublicKey = publicKey, rotated = rotating, previousSigningPublicKeys = previousKeys });
});

// Trial policy: duration, tier and seats of a product's trials. Days=0 disables trials.
app.MapPost("/admin/products/{slug}/trial", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, AuditService audit, string slug, ProductTrialRequest req) =>
{
    var (deny, who) = await RequireAsync(ctx, Capability.Manage, team, db);
    if (deny != null) return deny;
    // Unlike the signing-key endpoint, the slug is trimmed and lowercased before lookup.
    slug = slug.Trim().ToLowerInvariant();
    var p = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TenantId == who.TenantId && x.Slug == slug);
    if (p == null) return Results.NotFound(new { message = UiMessages.Get("err.productNotFound") });
    // Negative days clamp to 0, which disables trials.
    p.TrialDays = Math.Max(0, req.Days);
    // A blank tier is stored as null rather than as an empty string.
    p.TrialTier = string.IsNullOrWhiteSpace(req.Tier) ? null : req.Tier.Trim();
    p.TrialSeats = req.Seats is > 0 ? req.Seats.Value : 1;
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "product.trial", $"{slug} days={p.TrialDays} tier={p.TrialTier}");
    return Results.Ok(new { slug, trialDays = p.TrialDays, trialTier = p.TrialTier, trialSeats = p.TrialSeats });
});

// Run blocks until shutdown. The local functions below are still callable from the endpoints,
// because local functions in top-level statements are in scope throughout.
app.Run();

// Trims, lowercases and replaces each run of whitespace with one hyphen; other characters are
// kept. For example, "Pro  Suite\tX" becomes "pro-suite-x".
static string Slug(string name) => Regex.Replace(name.Trim().ToLowerInvariant(), @"\s+", "-");
// Returns a non-null deny result to send back as-is, or null deny with the principal. The optional
// override switches both the re-authentication proof and the timestamp it is checked against.
static async Task<(IResult? deny, Principal? who)> RequireAsync(HttpContext ctx, Capability cap, TeamService team, ValvoriaDbContext db, string? reauthOverride = null)
{
    // This reads the principal stored by the middleware; the as-cast yields null when nothing
    // valid was stored.
    var who = ctx.Items[Principal.ContextKey] as Principal;
    if (who == null)
        return (Results.Problem(UiMessages.Get("err.authRequired"), statusCode: StatusCodes.Status401Unauthorized), null);
    // The capability check runs before the member check, so an unauthorized principal gets 403
    // even without a team member.
    if (!who.Can(cap))
        return (Results.Problem(UiMessages.Get("err.notAuthorized"), statusCode: StatusCodes.Status403Forbidden), who);

    // Own/Manage need a signed-in team member with a fresh re-authentication.
    if (cap == Capability.Own || cap == Capability.Manage)
    {
        // Principals without a member id, such as those from a bare admin token, cannot use Own or
        // Manage.
        if (who.MemberId == null)
            return (Results.Problem(UiMessages.Get("err.teamAuthRequired"), statusCode: StatusCodes.Status401Unauthorized), who);
        else
        {
            // The member must exist and be Active; the read is untracked because the entity is
            // never modified here.
            var m = await db.TeamMembers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == who.MemberId.Value && x.Active);
            if (m == null) return (Results.Problem(UiMessages.Get("err.memberNotRecognised"), statusCode: StatusCodes.Status401Unauthorized), who);
            // With no override, the proof comes from the X-Reauth header. An empty-string override
            // is used as the proof itself, not the header.
            var desired = reauthOverride != null ? reauthOverride : ctx.Request.Headers["X-Reauth"].ToString();
            // The proof is checked against a string binding tenant, numeric role and session
            // generation. The password-confirm time is used when the override is null or empty,
            // and the TOTP challenge time otherwise.
            if (!TeamMemberCrypto.ReauthValid(desired, $"{who.TenantId}:{(int)who.Role}:{m.SessionGeneration}", string.IsNullOrEmpty(reauthOverride) ? m.LastPasswordConfirmUtc : m.LastTotpChallengeUtc))
                return (RedirectReauthenticationRequired(), who);
        }
    }
    return (null, who);
}

// 428 Precondition Required signals that the caller must re-authenticate before retrying.
static Microsoft.AspNetCore.Http.IResult RedirectReauthenticationRequired() => Results.Json(new { message = UiMessages.Get("err.reauthRequired") }, statusCode: 428);
