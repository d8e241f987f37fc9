/*
 * Holds the process-wide settings that startup fills in and the helpers that route handlers share.
 * Handlers call RequireCapabilityAsync, RequireOperator or ValidateCronTrigger first. The
 * capability check also sets the DbContext's TenantFilter, so it must run before any tenant-scoped
 * query on that context. Signing-key lookup walks from the product key to the tenant key to the
 * platform key, decrypting stored keys with the KEK. The remaining helpers plug into the request
 * pipeline (HSTS header, no-store static files, maintenance write gate) or report database
 * reachability and pending migrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

public partial class Program
{
    // Startup settings Main resolves once; the route handlers read them.
    static string? adminToken, signingKey, webhookSecret, platformToken, cronSecret, selfLicensePubKey, selfLicenseTenant,
        selfTrialTier, portalSecret, vendorEmail, oauthBase;
    /// <summary>
    /// Key-encryption key passed to TenantSigning.Unprotect for both product and tenant signing
    /// keys.
    /// </summary>
    static byte[]? kek;
    static int leaseTtlDays, selfLicenseGraceDays, selfTrialDays;
    static bool operatorMode, updateCheckDisabled, evalTelemetryEnabled, billingEnabled;
    static string selfLicenseProduct = "", publicUrl = "", selfSignupPlan = "", lsApiKey = "", lsStoreId = "", appVersion = "", dataRoot = "";
    /// <summary>
    /// Built with a case-insensitive comparer, so membership checks ignore letter case: "Pro"
    /// matches "pro".
    /// </summary>
    static HashSet<string> coverageEntitledPlans = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Also case-insensitive, so domain checks do not depend on how an address is capitalised.
    /// </summary>
    static HashSet<string> freeEmailDomains = new(StringComparer.OrdinalIgnoreCase);
    static BrandConfig brand = BrandConfig.Neutral;
    /// <summary>
    /// Defaults that hold unless reassigned: SSO starts with four null arguments and Supabase
    /// sign-in with three.
    /// </summary>
    static SsoOptions sso = new(null, null, null, null);
    static SupabaseAuthOptions supabaseAuth = new(null, null, null);
    static OAuthOptions oauth = new();
    /// <summary>
    /// One HttpClient instance is kept for the life of the process rather than one per call.
    /// </summary>
    static HttpClient lsHttp = new();
    /// <summary>
    /// Built from environment variables when Program's static fields are initialized, not from the
    /// instance file configuration.
    /// </summary>
    static OutboundGate outboundGate = OutboundGate.FromEnvironment(Environment.GetEnvironmentVariable);
    /// <summary>
    /// BuildDatabaseStatusAsync reads IsEmbedded from this to report the database mode.
    /// </summary>
    static InstanceConfig fileCfg = new();
    static EmbeddedPostgresManager? embeddedPg;

    // Resolves the caller from X-Admin-Token: platform operator (needs X-Tenant), env admin token, or a team member with the required capability.
    internal static async Task<(IResult? Denied, Principal Principal)> RequireCapabilityAsync(HttpContext ctx, Capability need, TeamService team, ValvoriaDbContext db)
    {
        // Placeholder principal returned with every denial. Callers must check Denied first,
        // because its empty tenant and Viewer role carry no grant.
        var none = new Principal("", "", "", TeamRole.Viewer);
        var token = ctx.Request.Headers["X-Admin-Token"].ToString();
        // With no header the result is 401 before any token comparison.
        if (string.IsNullOrEmpty(token)) return (Results.Unauthorized(), none);
        // The platform token is tried first and only in operator mode. Outside that mode the same
        // value falls through to the admin and member checks.
        if (operatorMode && SecureEquals(token, platformToken!))
        {
            var tenant = ctx.Request.Headers["X-Tenant"].ToString();
            if (string.IsNullOrEmpty(tenant))
                return (Results.Json(new { error = "tenant_required", message = UiMessages.Get("err.tenantRequired") }, statusCode: StatusCodes.Status400BadRequest), none);
            // The tenant filter comes straight from the X-Tenant header, so every later query on
            // this context is scoped to that tenant.
            db.TenantFilter = tenant;
            return (null, new Principal(tenant, "platform", "Platform operator", TeamRole.Owner));
        }
        // Skipped when no admin token is configured, so an empty setting never matches.
        if (!string.IsNullOrEmpty(adminToken) && SecureEquals(token, adminToken))
        {
            // The env admin always acts on the default tenant, as owner.
            db.TenantFilter = "default";
            return (null, new Principal("default", "env-admin", "Env admin token", TeamRole.Owner));
        }
        // Any other token is looked up as a member token, and no match gives 401.
        var member = await team.ResolveMemberAsync(token);
        if (member is null) return (Results.Unauthorized(), none);
        // A stored role that fails to parse is treated as too weak. The result is 403 naming the
        // needed capability in lower case, for example required = "own" for Capability.Own.
        if (!TeamService.TryParseRole(member.Role, out var role) || !TeamService.Allows(role, need))
            return (Results.Json(new { error = "insufficient_role", required = need.ToString().ToLowerInvariant() }, statusCode: StatusCodes.Status403Forbidden), none);
        // For members the tenant comes from their record, not from any header.
        db.TenantFilter = member.TenantId;
        return (null, new Principal(member.TenantId, member.Id, member.Name, role));
    }

    // Platform-operator routes: 503 outside operator mode, 401 unless the platform token is sent.
    internal static IResult? RequireOperator(HttpContext ctx)
    {
        // Mode is checked before the token, so outside operator mode even a correct token gets
        // 503.
        if (!operatorMode) return Results.Problem(UiMessages.Get("err.platformDisabled"), statusCode: StatusCodes.Status503ServiceUnavailable);
        var tok = ctx.Request.Headers["X-Admin-Token"].ToString();
        // Null means the caller may proceed. An empty or wrong token gives 401.
        return string.IsNullOrEmpty(tok) || !SecureEquals(tok, platformToken!) ? Results.Unauthorized() : null;
    }

    // Cron triggers accept the platform token in operator mode, otherwise the deployment-wide VALVORIA_CRON_SECRET.
    internal static IResult? ValidateCronTrigger(HttpContext ctx, string disabledMessage)
    {
        // In operator mode the platform token is an alternative. If it is absent or wrong, the
        // cron secret is still checked.
        if (operatorMode)
        {
            var tok = ctx.Request.Headers["X-Admin-Token"].ToString();
            if (!string.IsNullOrEmpty(tok) && SecureEquals(tok, platformToken!)) return null;
        }
        // With no cron secret configured the trigger answers 503 with the caller's message, unless
        // the platform token already passed above.
        if (string.IsNullOrEmpty(cronSecret)) return Results.Problem(disabledMessage, statusCode: StatusCodes.Status503ServiceUnavailable);
        var provided = ctx.Request.Headers["X-Cron-Secret"].ToString();
        return string.IsNullOrEmpty(provided) || !SecureEquals(provided, cronSecret) ? Results.Unauthorized() : null;
    }

    // Tenant's own signing key (decrypted under the KEK), else the platform key; null if the stored key can't be decrypted.
    internal static async Task<string?> ResolveTenantSigningKeyAsync(string tenantId, ValvoriaDbContext db)
    {
        // IgnoreQueryFilters reads the tenant row regardless of the TenantFilter set on this
        // context.
        var tenant = await db.Tenants.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == tenantId);
        // A missing tenant row, or one with no stored key, falls back to the platform signingKey.
        if (tenant is null || string.IsNullOrEmpty(tenant.SigningKeyEnc)) return signingKey;
        // A decryption failure returns null rather than falling back, so a broken tenant key never
        // silently signs with the platform key.
        try { return TenantSigning.Unprotect(tenant.SigningKeyEnc, kek); }
        catch { return null; }
    }

    // Product-specific signing key if one is set, else the tenant's.
    internal static async Task<string?> ResolveSigningKeyAsync(string tenantId, string? product, ValvoriaDbContext db)
    {
        if (!string.IsNullOrEmpty(product))
        {
            // Products are matched by tenant and slug together, so the same slug under another
            // tenant is ignored.
            var prod = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Slug == product);
            // A product without its own key drops through to the tenant lookup. A product key that
            // fails to decrypt yields null without trying the tenant key.
            if (prod is not null && !string.IsNullOrEmpty(prod.SigningKeyEnc))
            {
                try { return TenantSigning.Unprotect(prod.SigningKeyEnc, kek); }
                catch { return null; }
            }
        }
        return await ResolveTenantSigningKeyAsync(tenantId, db);
    }

    // The database could not be reached: a system alert for the default tenant, at most once an hour.
    static Task RaiseDbErrorAsync(AlertService alerts) => alerts.RaiseAsync("default", "system.db_error", "[Valvoria] Database unreachable",
        "The service could not reach its database.", null, TimeSpan.FromHours(1));

    // A revoked licence raises its tenant's alert, once per licence.
    internal static Task RaiseRevokedAsync(AlertService alerts, string tenantId, string licenseId) => alerts.RaiseAsync(tenantId, "license.revoked",
        $"[Valvoria] License {licenseId} revoked", $"License {licenseId} was revoked.", licenseId);

    // Body as JSON; a malformed or empty body throws with the reason.
    static async Task<T> JsonBody<T>(HttpRequest request)
        => await request.ReadFromJsonAsync<T>() ?? throw new JsonException("Request body is empty.");

    static void LogEmbeddedPostgres(string message, bool warn)
    {
        if (warn) Console.Error.WriteLine("[embedded-postgres] " + message);
        else Console.WriteLine("[embedded-postgres] " + message);
    }

    /// <summary>
    /// The header is added only when enabled and the request came over HTTPS. maxAge is in seconds
    /// and formatted with the invariant culture, so 31536000 gives max-age=31536000.
    /// </summary>
    static Task ApplyHstsAsync(HttpContext ctx, Func<Task> next, bool enabled, int maxAge)
    {
        if (enabled && ctx.Request.IsHttps)
            ctx.Response.Headers["Strict-Transport-Security"] = "max-age=" + maxAge.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return next();
    }

    /// <summary>
    /// Static files are sent with no-store, so browsers refetch them on every request.
    /// </summary>
    static void PrepareStaticFileResponse(StaticFileResponseContext ctx) => ctx.Context.Response.Headers["Cache-Control"] = "no-store";

    // Writes answer 503 while a database move holds the maintenance gate.
    static Task HandleDatabaseMoveAsync(HttpContext ctx, Func<Task> next)
        => RejectWritesDuringMaintenance(ctx.RequestServices.GetRequiredService<MaintenanceGate>())(ctx, next);

    static async Task<object> BuildDatabaseStatusAsync(ValvoriaDbContext db, DatabaseMigrationService migration, CancellationToken ct)
    {
        bool connected;
        string[] pending = Array.Empty<string>();
        // Any exception, including cancellation through ct, is reported as connected = false
        // rather than thrown.
        try
        {
            connected = await db.Database.CanConnectAsync(ct);
            // Pending migrations are queried only after a successful connect; otherwise the list
            // stays empty.
            if (connected) pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToArray();
        }
        catch { connected = false; }
        return new
        {
            mode = fileCfg.IsEmbedded ? "embedded" : "external",
            connected,
            pendingMigrations = pending,
            move = migration.StatusView(),
        };
    }
}
