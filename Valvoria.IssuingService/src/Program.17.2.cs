/*
 * Builds a web host that registers a PostgreSQL database context only when a "Default" connection
 * string is set, plus team and license services, and serves a single account endpoint. Operator
 * mode, an OAuth base URL and a set of coverage plan keys are read once from environment variables
 * and captured by the handler. GET /api/account authorizes the caller for read access, loads their
 * tenant and its plan, counts usage and returns tenant, role, limits, feature flags and
 * integration URLs as one JSON object.
 */
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.EntityFrameworkCore;

// ---------------- Host setup ----------------
var builder = WebApplication.CreateBuilder(args);

var connString = builder.Configuration.GetConnectionString("Default");
// A missing or empty connection string skips the context registration entirely.
if (!string.IsNullOrEmpty(connString))
    builder.Services.AddDbContext<ValvoriaDbContext>(o => o.UseNpgsql(connString));

builder.Services.AddScoped<TeamService>();
builder.Services.AddSingleton<SelfLicenseHolder>();
// Matching is case-insensitive because of ToLower, so "Yes" or "TRUE" enable it; an unset variable
// yields null and the mode is off.
var operatorMode = Environment.GetEnvironmentVariable("VALVORIA_OPERATOR_MODE")?.ToLower() is "1" or "true" or "yes";
var oauthBase = Environment.GetEnvironmentVariable("VALVORIA_OAUTH_BASE") ?? "";
// Entries are trimmed and empties dropped, so " pro, team,," gives {"pro", "team"}; if the
// variable is unset, the set is empty.
var coverageEntitledPlans = new HashSet<string>(
    (Environment.GetEnvironmentVariable("VALVORIA_COVERAGE_PLANS") ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

var app = builder.Build();

// Never reassigned here, so the response always reports billing as enabled, in two places.
bool billingEnabled = true;

// ---------------- Account overview ----------------
// Tenant details, caller role, plan limits, usage counts, feature flags and integration endpoints.
app.MapGet("/api/account", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, SelfLicenseHolder self) =>
{
    // A non-null denied result ends the request early; otherwise who supplies the tenant id and
    // role.
    var (denied, who) = await AuthorizeAsync(ctx, Capability.Read, team, db);
    if (denied != null) return denied;

    var now = DateTime.UtcNow;
    var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
    // With no tenant or an empty plan key, the lookup is skipped and plan stays null; a null plan
    // turns eventWebhooks and allTypes on.
    var plan = string.IsNullOrEmpty(t?.Plan) ? null : await db.Plans.FirstOrDefaultAsync(p => p.Key == t!.Plan);

    // A license expiring exactly at now no longer counts as active.
    var activeLicenses = await db.Licenses.CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now));
    // Distinct machine ids mean one machine activated under two licenses counts once.
    var activeDevices = await db.Activations
        .Join(db.Licenses, a => a.LicenseId, l => l.Id, (a, l) => a.MachineId)
        .Distinct()
        .CountAsync();
    var products = await db.Products.CountAsync();

    // Trimming the trailing slash keeps the appended "/v1/..." paths from doubling the slash.
    var baseUrl = string.IsNullOrEmpty(oauthBase) ? $"https://{ctx.Request.Host}" : oauthBase.TrimEnd('/');

    // In operator mode, feature1 to feature3 are always on and coverage depends on the plan key
    // being in the configured set; otherwise each flag comes from the held license state.
    return Results.Ok(new
    {
        tenant = new
        {
            name = t?.Name,
            slug = t?.Slug,
            plan = t?.Plan,
            logoUrl = t?.LogoUrl,
            onboarded = t?.Onboarded ?? true
        },
        role = who.Role.ToString().ToLowerInvariant(),
        canManage = who.Role == TeamRole.Owner || who.Role == TeamRole.Admin,
        isOwner = who.Role == TeamRole.Owner,
        plan = plan == null ? null : new
        {
            name = plan.Name,
            maxActiveLicenses = plan.MaxActiveLicenses,
            maxActiveDevices = plan.MaxActiveDevices,
            maxProducts = plan.MaxProducts,
            sso = plan.Sso,
            whiteLabel = plan.WhiteLabel,
            limitLabel = plan.LimitLabel
        },
        usage = new { activeLicenses, activeDevices, products },
        billingEnabled,
        features = new
        {
            coverage = operatorMode ? coverageEntitledPlans.Contains(plan?.Key ?? "") : self.State.HasFeature("coverage"),
            eventWebhooks = plan == null || plan.EventWebhooksEnabled,
            feature1 = operatorMode || self.State.HasFeature("feature_1"),
            feature2 = operatorMode || self.State.HasFeature("feature_2"),
            feature3 = operatorMode || self.State.HasFeature("feature_3"),
            allTypes = plan == null || !plan.CoreTypesOnly,
            coreTypesOnly = plan?.CoreTypesOnly ?? false,
            planKey = plan?.Key,
            operatorMode,
            hosted = !operatorMode,
            billingEnabled,
            usageHistoryRetentionDays = plan?.UsageHistoryRetentionDays,
            maxProducts = plan?.MaxProducts,
            maxActiveDevices = plan?.MaxActiveDevices,
            maxCreditBlockAmount = plan?.MaxCreditBlockAmount,
            creditBlockSyncIntervalHours = plan?.CreditBlockSyncIntervalHours
        },
        integration = new
        {
            apiBaseUrl = baseUrl,
            slug = t?.Slug,
            signingPublicKey = t?.SigningPublicKey,
            validateUrl = baseUrl + "/v1/validate",
            activateUrl = baseUrl + "/v1/activate",
            fulfillWebhookUrl = baseUrl + "/webhooks/fulfill/" + t?.Slug
        }
    });
});

await app.RunAsync();
