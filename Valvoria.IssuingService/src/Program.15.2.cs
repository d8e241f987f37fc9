/*
 * Builds and starts the issuing web service. It registers options, a Postgres EF Core context,
 * scoped services, hosted background services, typed HTTP clients, named rate-limit policies and a
 * persisted error store. After the app is built, it resolves the DB-first effective config and
 * derives boot flags from it. Those flags decide whether Postgres roles are created, databases
 * provisioned, migrations applied and seed data written. It then maps a /health probe and the
 * license-issuing endpoint. `effectiveCfg` is shared by every later step and can be re-resolved
 * mid-boot, so the order of these steps matters.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Npgsql;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();

builder.Services.Configure<Valvoria.IssuingService.Data.HydrateOptions>(
    builder.Configuration.GetSection(Valvoria.IssuingService.Data.HydrateOptions.SectionName));

// HttpClient for the self-delivery fallback in retrievelinks (central server unreachable).
builder.Services.AddHttpClient();

// Together with UseForwardedHeaders below, this makes RemoteIpAddress, scheme and host come from
// the X-Forwarded-* headers, and the rate-limit partition keys read that RemoteIpAddress.
builder.Services.Configure<ForwardedHeadersOptions>(o =>
{
    o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto | ForwardedHeaders.XForwardedHost;
});

builder.Services.Configure<SsoOptions>(builder.Configuration.GetSection(SsoOptions.SectionName));

// The connection string is read through the service provider when options are built, not captured
// here, so contexts created after boot code changes configuration pick up the new value. The
// migrations history table lives in the context's own schema.
builder.Services.AddDbContext<IssuingDbContext>((sp, opts) =>
{
    opts.UseNpgsql(
    sp.GetRequiredService<IConfiguration>().GetConnectionString("IssuingDb"),
    b => b.MigrationsHistoryTable("__EFMigrationsHistory", IssuingDbContext.Schema));
});

builder.Services.AddScoped<IAuditService, AuditLogger>();
builder.Services.AddScoped<IncrementalIssuer>();
builder.Services.AddScoped<LicenseAuthzService>();
builder.Services.AddScoped<IHostedAppService, HostedAppService>();
builder.Services.AddScoped<IWriterService, WriterService>();
builder.Services.AddScoped<MaintenanceActions>();
builder.Services.AddScoped<IEmailService, SmtpEmailService>();
// A single instance is registered and the hosted service resolves that same instance, so /health,
// which injects this type, sees the state of the running background service.
builder.Services.AddSingleton<SmtpAutoDisableHostedService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<SmtpAutoDisableHostedService>());
builder.Services.AddHostedService<EntitlementsCatchUpService>();
builder.Services.AddHostedService<LiveCatchUpService>();
builder.Services.AddHostedService<EntitlementsSignalGuard>();
builder.Services.AddSingleton<ILicensingHost, ServerEditionLicensingHost>();
builder.Services.AddHttpClient();

// Classified reads for register-time email autofill (nameFromEmail). Route from
// builder.Configuration (raw IConfiguration): effectiveCfg isn't built yet at this point.
// For the email ⇒ name lookup we need just the RouteUrl within effectiveCfg — route.json
// at the server root is the only thing that matters there.
builder.Services.AddHttpClient<IEntitledIdentityClient, EntitledIdentityClient>()
    .ConfigureHttpClient(http => http.Timeout = TimeSpan.FromSeconds(6));

// License Vending Machine wire client (central-vend role).
builder.Services.AddHttpClient<VendClient>()
    .ConfigureHttpClient(http => http.Timeout = TimeSpan.FromSeconds(10));

// Each policy takes its numbers from the code here. With QueueLimit 0, a request beyond
// PermitLimit in the current window is rejected at once instead of waiting.
builder.Services.AddRateLimiter(rl =>
{
    // Auth/SSO endpoints — keyed per remote IP, tight.
    rl.AddFixedWindowLimiter("auth", o =>
    {
        // AddFixedWindowLimiter creates one limiter shared by every request on endpoints using
        // "auth", not one per IP. The eleventh call in any minute is rejected, whoever sends it.
        o.PermitLimit = 10; o.Window = TimeSpan.FromMinutes(1);
        o.QueueLimit = 0; o.AutoReplenishment = true;
    });
    // Admin API — per remote IP, generous.
    rl.AddFixedWindowLimiter("admin-api", o =>
    {
        // A single shared limiter: 120 permits per minute, and up to 20 further requests wait for
        // the next window before being rejected.
        o.PermitLimit = 120; o.Window = TimeSpan.FromMinutes(1);
        o.QueueLimit = 20; o.AutoReplenishment = true;
    });
    // Email-flow mutations — partitioned per (remote IP, email-in-path-or-body) so we don't
    // punish a shared NAT for one store's typo, but do catch a single store being hammered
    // by many IPs or one IP burning through many stores.
    foreach (var policyName in new[] {
        "adminEmail-create", "adminEmail-delete", "adminEmail-issue",
        "adminEmail-renew", "adminEmail-edit", "adminEmail-confirmreg",
        "adminEmail-trial", "adminEmail-stripe",
    })
    {
        // The same partitioning lambda is registered under each of the eight policy names. Each
        // policy therefore keeps its own set of per-key limiters.
        rl.AddPolicy(policyName, ctx =>
        {
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "anon";
            // Only the route value and the query string are read, not the body. When the route has
            // no email, the query lookup returns an empty string rather than null, so the key
            // becomes "ip|".
            var email = ctx.Request.RouteValues["email"] as string
                         ?? ctx.Request.Query["email"].ToString()
                         ?? "noemail";
            // Lowercasing makes "A@B" and "a@b" from the same IP share one partition.
            var key = $"{ip}|{email.ToLowerInvariant()}";
            // A limiter is created lazily for each distinct key and allows 15 requests per minute
            // for that key alone.
            return RateLimitPartition.GetFixedWindowLimiter(key, _ =>
                new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 15,
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0, AutoReplenishment = true,
                });
        });
    }
    // Public untrusted-import dry-run — anonymous per-IP cap so the endpoint
    // is a parser-abuse surface, never an enumeration oracle.
    rl.AddFixedWindowLimiter("flow-import", o =>
    {
        // One shared limiter for all callers, 20 requests per minute, with no queueing.
        o.PermitLimit = 20; o.Window = TimeSpan.FromMinutes(1);
        o.QueueLimit = 0; o.AutoReplenishment = true;
    });
    // Central vend pool 409 storm guard: one limiter, burst-tuned because a pool of
    // stores racing after a central reset MUST converge inside the short retry bound.
    rl.AddFixedWindowLimiter("vend-convergence", o =>
    {
        // This is a per-second window, so up to 30 requests pass each second across all callers
        // before rejection.
        o.PermitLimit = 30; o.Window = TimeSpan.FromSeconds(1);
        o.QueueLimit = 0; o.AutoReplenishment = true;
    });
    // Every policy sends Retry-After: 30, even where the real window is one second or one minute.
    // The status code is not set here, so the library's rejection status applies.
    rl.OnRejected = async (ctx, ct) =>
    {
        ctx.HttpContext.Response.Headers.RetryAfter =
            ((int)TimeSpan.FromSeconds(30).TotalSeconds).ToString();
        await ctx.HttpContext.Response.WriteAsJsonAsync(new { error = UiMessages.Get("rateLimit.exceeded") }, ct);
    };
});

// When Enrollment:EncryptionKey is set, the key-taking constructor is used. Otherwise the store is
// built with only the 50-entry cap.
builder.Services.AddSingleton<IErrorStore, JsonErrorStore>(sp =>
{
    const int MaxPersistedErrors = 50;
    var encKey = sp.GetRequiredService<IConfiguration>()["Enrollment:EncryptionKey"];
    return string.IsNullOrWhiteSpace(encKey)
        ? new JsonErrorStore(maxErrors: MaxPersistedErrors)
        : new JsonErrorStore(encKey, MaxPersistedErrors);
});
// The same singleton store is also run as a hosted service and exposed as
// IEnrollmentErrorLogWriter. The cast throws at resolution if the registered store does not
// implement that interface.
builder.Services.AddHostedService(sp => sp.GetRequiredService<IErrorStore>());
builder.Services.AddSingleton(sp => (IEnrollmentErrorLogWriter)sp.GetRequiredService<IErrorStore>());

var app = builder.Build();
// Forwarded headers must be applied before the rate limiter, so that partition keys see the
// forwarded client address rather than the proxy's.
app.UseForwardedHeaders();
app.UseRateLimiter();

// DB-first effective config is the sole source of truth — resolved synchronously here so the
// admin endpoints can read it via GetRequiredService<ValvoriaConfig>(). appsettings.json seeds
// the DB only when a row is absent.
var effectiveCfg = await AdminEndpoints.ResolveEffectiveConfigAsync(app.Services, app.Configuration);

// AppConfig is the DB-first scalar config layer that AdminEndpoints.GetEffectiveOrDefault reads
// its live @Admin:* values from (routes, body limits, rate-limit windows). It must be seeded
// BEFORE any endpoint resolves it lazily — a missing provider would silently fall back to the
// registered-but-empty instance and throw on first resolution.
using var seedScope = app.Services.CreateScope();
// Resolving and discarding forces the store to be constructed now. The `using var` scope is only
// disposed when the top-level program ends, so it lives for the app's lifetime.
_ = seedScope.ServiceProvider.GetRequiredService<AppConfigStore>();

var adminSkipMigrate = AdminSkipMigrateFlag.IsEnabled();
// Doubling single quotes makes the password usable inside a quoted SQL literal: `pa'ss` becomes
// `pa''ss`. A missing password yields "", which skips the role setup below.
var bootSql = (effectiveCfg.AdminPostgresPassword ?? "").Replace("'", "''");
var dbReset = await DatabaseResetProvisioner.DetectAsync(effectiveCfg.ConnectionString);
var connectionOverrideApplied = effectiveCfg.ApplyConnectionString(app.Configuration, ValvoriaConfigSource.ConnectionStringOverride, ValvoriaConfigSource.DatabaseReset);
// Hybrid enrollment is chosen only when migrations are not skipped and the configured database
// cannot be reached.
var autoHybridEnrollment = !adminSkipMigrate && !DatabaseReachable(effectiveCfg.ConnectionString);
// autoUa needs the config flag, a detected reset and a reachable database. Example:
// AutoUaTenant=true and dbReset=true with an unreachable DB gives autoHybridEnrollment=true, so
// autoUa is false.
var autoUa = effectiveCfg.AutoUaTenant && dbReset && !autoHybridEnrollment;
var dbProvisioning = effectiveCfg.AutoDbProvision && (connectionOverrideApplied || autoUa);
var isHosted = effectiveCfg.IsHostedMode;
// Existing databases are reconciled, and Valvoria roles managed, only when provisioning runs in
// non-hosted mode.
var reconcileExisting = dbProvisioning && !isHosted;
// Matches only strings longer than 65 characters ending, case-insensitively, with
// ";UserId=valvoria_issuing;Password=" plus the quote-doubled password. With password abc the
// suffix is ";UserId=valvoria_issuing;Password=abc".
bool SkipMigrateConnStr(string? cs) => cs is { Length: > 65 } &&
    cs.EndsWith(";UserId=valvoria_issuing;Password=" + bootSql, StringComparison.OrdinalIgnoreCase);
// Issuing migrations are skipped during provisioning only when an override was applied, autoUa is
// off, and the connection string matches that role suffix.
var skipMigrateForProvision = connectionOverrideApplied && !autoUa && SkipMigrateConnStr(effectiveCfg.ConnectionString);

// autoUa already implies dbReset and !autoHybridEnrollment, so this effectively tests
// `!adminSkipMigrate && autoUa`. The same call can run again inside the provisioning block.
if (!adminSkipMigrate && autoUa && dbReset && !autoHybridEnrollment)
    await AemDatabaseProvisioner.UseAutoProvisionedConnectionStringIfDbResetAsync(app.Configuration);

// Normal boot: Valvoria role accounts must exist before EF migrate.
if (!string.IsNullOrWhiteSpace(bootSql))
{
    var supaUser = effectiveCfg.AdminPostgresUser;
    try
    {
        // Prefers an admin string built from the maintenance connection, or from the main one when
        // none resolves. If that builder returns null, the second builder is used instead.
        var maintCs = NpgsqlSupabaseConnectionStrings.BuildAdmin(
            NpgsqlSupabaseConnectionStrings.ResolveMaintenance(effectiveCfg) ?? effectiveCfg.ConnectionString,
            supaUser, effectiveCfg.AdminPostgresPassword!)
            ?? NpgsqlSupabaseConnectionStrings.BuildForAdmin(
                effectiveCfg.ConnectionString, supaUser, effectiveCfg.AdminPostgresPassword!);
        (await AdminBootstrap.EnsureValvoriaRolesAsync(maintCs, effectiveCfg.AdminPostgresPassword!)).ThrowIfFailed();
    }
    catch (Exception ex) { Console.WriteLine($"[bootstrap] WARN — Valvoria role setup failed: {ex.Message}"); }
}

// Supabase auto-provision of the issuing and library databases.
if (dbProvisioning)
{
    Console.WriteLine(dbReset
        ? "First boot detected — running database + schema provisioning..."
        : "Boot — running database + schema provisioning...");
    try
    {
        var envPath = Path.Combine(AppContext.BaseDirectory, ValvoriaPaths.Folder, ValvoriaPaths.File);
        // WipeOnBoot follows dbReset, and the reset role is used only for an automatic UA reset.
        // MigrateIssuing is turned off when the connection already targets the issuing role.
        var boot = await AemDatabaseProvisioner.ProvisionAsync(new AemDatabaseProvisionOptions
        {
            SupabaseDbPassword = effectiveCfg.AdminPostgresPassword!,
            SupabaseDbUser = effectiveCfg.AdminPostgresUser,
            ValvoriaConnectionString = effectiveCfg.ConnectionString,
            ProjectRef = effectiveCfg.SupabaseProjectRef,
            EnvPath = envPath,
            Rotate = false,
            MigrateIssuing = !skipMigrateForProvision,
            WipeOnBoot = dbReset,
            UseDbResetRole = autoUa && dbReset,
            HostedMode = isHosted,
            ReconcileExisting = reconcileExisting,
            ManageValvoriaRoles = reconcileExisting,
        }, CancellationToken.None);
        // A failed provisioning result throws into the catch below, which logs and lets boot
        // continue.
        boot.ThrowIfFailed();
        // After the env file is rewritten, the effective config is re-resolved, so the hybrid and
        // deployment steps below and the TestMode check see the new values.
        if (boot.PasswordsWritten && boot.EnvFileSaved && !isHosted)
        {
            EnvFileWriter.Save(Path.Combine(AppContext.BaseDirectory, ValvoriaPaths.Folder, ValvoriaPaths.File),
                AdminBootstrap.BuildValvoriaDbDictionary(effectiveCfg.Location == ValvoriaConfigLocation.Supabase, effectiveCfg.SupabaseProjectRef, effectiveCfg.AdminPostgresPassword));
            effectiveCfg = await ValvoriaConfig.ResolveAsync(app.Services);
        }
        if (autoHybridEnrollment && EnrollmentDeploy.LocalServerReady())
        {
            var explicitIp = Environment.GetEnvironmentVariable("VALVORIA_HYBRID_IP");
            ServerAccessResolver.ApplyHybridServerConnection(explicitIp);
        }
        if (autoUa && dbReset && !autoHybridEnrollment)
            await AemDatabaseProvisioner.UseAutoProvisionedConnectionStringIfDbResetAsync(app.Configuration);
        // Setting Password to null keeps the secret out of the printed connection string.
        Console.WriteLine(MsgFormat.Format("Console.autoBootProvisionDone", boot.ProjectRef, new NpgsqlConnectionStringBuilder(boot.ConnectionString) { Password = null }.ToString()));
        if (autoUa)
            await EnrollmentDeploy.PrepareLocalServerDeploymentAsync(effectiveCfg, redeploy: false, CancellationToken.None);
    }
    catch (Exception ex)
    {
        Console.WriteLine(MsgFormat.Format("Console.autoProvisionWarn", ex.Message));
    }
}

// Reports health as one JSON object that mixes booleans, strings and numbers. A failing check does
// not change the status code; it only sets values to false or "notconfigured".
app.MapGet("/health", async (IConfiguration cfg, IHttpClientFactory httpFactory, ILoggerFactory loggers, IEntitledIdentityClient eiClient, SmtpAutoDisableHostedService autoDisable) =>
{
    var result = new Dictionary<string, object?>();

    // 1. Database (IssuingDb)
    var connString = cfg.GetConnectionString("IssuingDb");
    string? dbError = null;
    try
    {
        // A fresh connection and a SELECT 1 test real reachability, independent of any DbContext
        // state.
        await using var conn = new NpgsqlConnection(connString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT 1", conn);
        await cmd.ExecuteScalarAsync();
        result["database"] = true;
    }
    catch (Exception ex)
    {
        result["database"] = false;
        dbError = ex.Message;
    }
    string? dbHost = null;
    // The host is parsed separately, so it is still reported when the connection failed. A parse
    // failure leaves it null.
    try
    {
        var csb = new NpgsqlConnectionStringBuilder(connString);
        if (!string.IsNullOrWhiteSpace(csb.Host))
            dbHost = csb.Host;
    }
    catch
    {
        /* keep dbHost null */
    }
    if (dbError is not null)
        result["databaseError"] = dbError;
    result["databaseHost"] = dbHost;

    // Issuing + EntitledIdentity now share one Postgres cluster: derive host/port from effective config.
    result["entitledIdentityDatabase"] = result.TryGetValue("database", out var issDb) && Equals(issDb, true);
    result["entitledIdentityDatabaseHost"] = dbHost;
    var issConnSb = new NpgsqlConnectionStringBuilder(connString ?? "");
    result["issuingDatabaseHost"] = dbHost;
    // When the connection string names no port, the builder's Npgsql default port is reported.
    result["issuingDatabasePort"] = issConnSb.Port;
    result["entitledIdentityDatabasePort"] = issConnSb.Port;

    // 2. EntitledIdentity
    var eiBase = cfg.GetSection("EntitledIdentity").GetValue<string>("RouteUrl");
    // The key holds the string "notconfigured" when no route URL is set, and the client's
    // IsAvailable value otherwise.
    result["entitledIdentityAvailable"] = string.IsNullOrWhiteSpace(eiBase) ? "notconfigured" : eiClient.IsAvailable;
    result["entitledIdentityRouteUrl"] = eiBase;

    // 3. SMTP
    var smtp = new SmtpSettings();
    cfg.GetSection(SmtpSettings.SectionName).Bind(smtp);
    var smtpHost = smtp.Host?.Trim();
    if (string.IsNullOrWhiteSpace(smtpHost))
    {
        result["smtpConfigured"] = "notconfigured";
        result["smtpAvailable"] = "notconfigured";
    }
    else if (await autoDisable.IsAutoDisabledAsync())
    {
        result["smtpConfigured"] = true;
        result["smtpAvailable"] = false;
        result["smtpStatus"] = "autodisabled";
        result["smtpHost"] = smtpHost;
    }
    else
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            client.ReceiveTimeout = 4000;
            client.SendTimeout = 4000;
            // Only a TCP connect is attempted, with no SMTP handshake. The Receive and Send
            // timeouts do not bound the connect, so a 4-second Task.Delay race does.
            var connectTask = client.ConnectAsync(smtpHost, smtp.Port);
            if (await Task.WhenAny(connectTask, Task.Delay(4000)) == connectTask)
            {
                await connectTask;
                result["smtpConfigured"] = true;
                result["smtpAvailable"] = true;
            }
            else
            {
                // The delay won, so the host counts as unreachable. The pending connect ends when
                // the client is disposed.
                result["smtpConfigured"] = true;
                result["smtpAvailable"] = false;
            }
        }
        catch
        {
            // DNS failures, refused connections and similar errors all count as unavailable.
            result["smtpConfigured"] = true;
            result["smtpAvailable"] = false;
        }
    }

    return Results.Json(result);
});

await using (var scope = app.Services.CreateAsyncScope())
{
    var bootDb = scope.ServiceProvider.GetRequiredService<IssuingDbContext>();
    var bootLogger = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();
    var cfgOpt = scope.ServiceProvider.GetRequiredService<IConfiguration>();
    var bootCliSecret = cfgOpt.GetSection(AdminBootstrapCliOptions.SectionName).GetValue<string>("AdminSecret");

    // The table merge must run before MigrateAsync so that migrations see the tables in public.
    if (!adminSkipMigrate && ValvoriaRoles.RolesMustBeMergedAfterMigrate(bootDb.Database))
    {
        bootLogger.LogInformation("Issuing search_path is shared — merging Valvoria tables into public on this connection.");
        await ValvoriaRoles.EnsureIssuingTablesInPublicAsync(bootDb.Database, bootLogger);
    }
    if (!adminSkipMigrate)
    {
        bootLogger.LogInformation("Applying Issuing service migrations...");
        await bootDb.Database.MigrateAsync();

        // The check only warns; boot continues even when rows lack TenantId.
        if (await LicenseScopeObserver.RowsMissingTenantAsync(bootDb))
        {
            bootLogger.LogWarning("Issuing startup observed dormant rows missing TenantId during EF migrations. Run backfill-issuing-license-tenants before entitlement enforcement.");
        }

        try
        {
            // A backfill failure is logged and does not stop startup.
            await LicenseScopeObserver.BackfillSignalRowsAsync(bootDb.Database, bootLogger);
        }
        catch (Exception backfillEx)
        {
            bootLogger.LogWarning(backfillEx, "EntitlementsChangedAt backfill skipped: {Message}", backfillEx.Message);
        }
    }
    else if (!File.Exists(ValvoriaPaths.KeyPath(cfgOpt)))
    {
        bootLogger.LogInformation("Signing keypair missing — generating on first boot.");
        await JwtKeyManager.EnsureKeyPairAsync(bootDb.Database, cfgOpt, CancellationToken.None);
    }

    var skipBootstrapSso = EnvIsTrue(Environment.GetEnvironmentVariable("VALVORIA_SKIP_BOOTSTRAP55"));
    // Either the environment flag or an active origin lock skips the SSO app seed.
    if (skipBootstrapSso || ValvoriaOriginLock.IsActive(ValvoriaOriginLock.DefaultPath))
        bootLogger.LogInformation("Bootstrap-55 Origin SSO seed SKIPPED (orgLock present).");
    else
        await AdminBootstrap.EnsureBootstrapSsoAppAsync(app.Services, bootLogger, bootCliSecret);
    // Admin login seeding and the admin_errors count run only in the Development environment.
    if (app.Environment.IsDevelopment())
    {
        var n = await bootDb.AdminErrors.CountAsync();
        app.Logger.LogInformation("Startup diagnostics — admin_errors: {Count}", n);
        await AdminBootstrap.EnsureDevAdminLoginAsync(bootDb, app.Logger);
    }
}

// This only logs. The flag's effect is applied where the config is resolved.
if (effectiveCfg.TestMode)
{
    app.Logger.LogWarning(
        "VALVORIA_TEST_MODE is active — @Admin:TestEndpointsEnabled is forced on for this process; " +
        "production test-endpoint setting is ignored.");
}

// ── Issue a license ───────────────────────────────────────────────────────
app.MapPost("/admin/licenses", async (HttpContext ctx, CreateLicenseRequest req, string? team, IWriterService w, IssuingDbContext db, IAuditService audit, ValvoriaConfig self, ICreditService credits) =>
{
    // Requires the Manage capability for the requested team. After this, `who` supplies the tenant
    // for every query.
    var (deny, who) = await AuthorizeAsync(ctx, Capability.Manage, team, db);
    if (deny is not null) return deny;
    if (string.IsNullOrWhiteSpace(req.Licensee) || string.IsNullOrWhiteSpace(req.Product))
        return Results.BadRequest(new { error = UiMessages.Get("err.licenseFieldsRequired") });
    // A generated id is "LIC-" plus 20 uppercase hex characters from 10 random bytes. A
    // caller-supplied id is used as given.
    var licenseId = string.IsNullOrWhiteSpace(req.Id)
        ? "LIC-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(10))
        : req.Id;
    // The lookup ignores the context's query filters, so ids hidden by those filters still count
    // as taken and give 409.
    if (await db.Licenses.IgnoreQueryFilters().AnyAsync(l => l.Id == licenseId))
        return Results.Conflict(new { error = UiMessages.Format("err.licenseExists", licenseId) });

    var tenantRow = await db.Tenants.FirstOrDefaultAsync(t => t.Id == who.TenantId);
    var tenantPlanRow = string.IsNullOrEmpty(tenantRow?.Plan)
        ? null
        : await db.Plans.FirstOrDefaultAsync(p => p.Key == tenantRow.Plan);
    // The product cap applies only when the tenant has a plan with MaxProducts set, and only to
    // new slugs. With MaxProducts 3 and 3 existing products, a new slug gets 402, while an
    // existing slug passes.
    if (tenantPlanRow?.MaxProducts is int planMaxProducts)
    {
        var productExists = await db.Products.IgnoreQueryFilters()
            .AnyAsync(p => p.TenantId == who.TenantId && p.Slug == req.Product);
        if (!productExists)
        {
            var distinctProductCount = await db.Products.IgnoreQueryFilters()
                .CountAsync(p => p.TenantId == who.TenantId);
            if (distinctProductCount >= planMaxProducts)
            {
                return Results.Json(
                    new { error = UiMessages.Format("err.planProductLimit", tenantPlanRow.Name, planMaxProducts) },
                    statusCode: (int)HttpStatusCode.PaymentRequired);
            }
        }
    }

    // The edition cap counts unrevoked licenses across all rows, treating a null expiry as never
    // expiring. With a cap of 100 and 100 active licenses, the call returns 402.
    if (self.State.IsLicensed && self.State.MaxActiveLicenses is long mal)
    {
        var slNow = DateTime.UtcNow;
        var activeCount = await db.Licenses.IgnoreQueryFilters()
            .CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > slNow));
        if (activeCount >= mal)
        {
            return Results.Json(
                new { error = $"This Valvoria instance's license allows up to {mal} active licenses. Upgrade your Valvoria edition to issue more." },
                statusCode: (int)HttpStatusCode.PaymentRequired);
        }
    }

    // A missing product is added to the context here and saved together with the license.
    if (!await db.Products.IgnoreQueryFilters()
            .AnyAsync(p => p.TenantId == who.TenantId && p.Slug == req.Product))
    {
        db.Products.Add(new Product
        {
            TenantId = who.TenantId,
            Slug = req.Product,
            Name = req.Product,
        });
    }

    DateTime? expiry = null;
    if (!string.IsNullOrEmpty(req.ExpiryUtc))
    {
        // A string without an offset is taken as UTC. One with +02:00 is shifted back two hours.
        // Unparseable input returns 400.
        if (!DateTime.TryParse(req.ExpiryUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var x))
            return Results.BadRequest(new { error = UiMessages.Get("err.expiryInvalid") });
        expiry = x;
    }

    // The tier defaults to "pro", and the product tier is looked up under that name.
    var tierName = string.IsNullOrEmpty(req.Tier) ? "pro" : req.Tier;
    var productTier = await db.ProductTiers.IgnoreQueryFilters()
        .FirstOrDefaultAsync(t => t.TenantId == who.TenantId &&
                                  t.Product == req.Product &&
                                  t.Name == tierName);

    var lic = new License
    {
        Id = licenseId,
        TenantId = who.TenantId,
        Licensee = req.Licensee,
        Product = req.Product,
        Tier = tierName,
        Seats = req.Seats is > 0 ? req.Seats.Value : (productTier?.Seats is > 0 ? productTier.Seats : 1),
        ExpiryUtc = expiry,
        Trial = req.Trial,
        Notes = req.Notes,
        ContactEmail = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim().ToLowerInvariant(),
        CreatedAt = DateTime.UtcNow,
    };
    var entitlements = req.Entitlements;
    // Entitlements fall back from the request to the product tier's JSON, then to the tenant's
    // tier template. The template is consulted only when the tier has no JSON.
    if (entitlements is null || entitlements.Count == 0)
    {
        if (productTier is not null && !string.IsNullOrEmpty(productTier.EntitlementsJson))
            entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(productTier.EntitlementsJson);
        else
        {
            var template = await db.TierTemplates.IgnoreQueryFilters()
                .FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Name == tierName);
            if (template is not null && !string.IsNullOrEmpty(template.EntitlementsJson))
                entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(template.EntitlementsJson);
        }
    }
    // An empty or null dictionary is stored as null rather than "{}".
    lic.EntitlementsJson = entitlements is { Count: > 0 } ? JsonSerializer.Serialize(entitlements) : null;
    db.Licenses.Add(lic);
    // The license and any new product are committed before auditing, state writing and coverage. A
    // later failure therefore leaves the license saved.
    await db.SaveChangesAsync();
    await audit.RecordAsync(who, "license.issue", lic.Id,
        $"{lic.Product} · {lic.Tier} · {lic.Seats} seat(s)", true);
    await WriteLicenseStateAsync(lic, credits, db, DateTime.UtcNow, softDeleted: false);
    if (!string.IsNullOrEmpty(productTier?.CoveragePolicyJson))
    {
        try
        {
            var input = JsonSerializer.Deserialize<CoveragePolicyInput>(productTier.CoveragePolicyJson);
            // An unknown preset name is skipped silently. Parsing ignores case, so a lowercase
            // preset name matches the enum member.
            if (input is not null && Enum.TryParse<CoveragePreset>(input.Preset, ignoreCase: true, out var p))
            {
                var policy = new CoveragePolicy(p, input.Major, input.PeriodMonths, input.Channel);
                var coverage = new CoverageService(db);
                // Grants are expanded relative to now and appended one at a time. Any exception
                // stops further grants, but the response still reports the license as created.
                foreach (var cfg in CoveragePresets.Expand(policy, DateTime.UtcNow))
                    await coverage.AppendGrantAsync(who.TenantId, lic.Id, cfg);
            }
        }
        catch { /* malformed tier policy: license still issues */ }
    }
    // Returns 201 with a Location of the license path and a view of the license built with a
    // second argument of 0.
    return Results.Created($"/admin/licenses/{lic.Id}", LicenseView(lic, 0));
}).RequireRateLimiting(Limits.AdminEmailIssue);
