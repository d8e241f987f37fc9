/*
 * Reads every setting from environment variables, registers an Entity Framework Core context for
 * PostgreSQL, maps the HTTP routes and then runs the web host. The routes cover signed fulfilment
 * webhooks per tenant, a two-step team login (password, then MFA code) with a Supabase token
 * exchange, a public plan listing, a reseller licence API and a coverage eligibility check.
 * Handlers get the database context and services by injection, and the login routes narrow the
 * context by setting its TenantFilter before calling the auth service. Settings are read before
 * the builder is created, and routes are mapped after Build and before Run.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Services;
using Valvoria.IssuingService.Resources;
using HttpResults = Microsoft.AspNetCore.Http.Results;
using Valvoria.IssuingService.Data;
using Valvoria.Licensing;
using Microsoft.EntityFrameworkCore;

/// <summary>Entry point: composes the services and maps the HTTP routes.</summary>
public partial class Program
{
public static void Main(string[] args)
{
    // Falls back to a local PostgreSQL connection string when DATABASE_URL is absent.
    var connString = Environment.GetEnvironmentVariable("DATABASE_URL")
        ?? "Host=localhost;Port=5432;Database=valvoria;Username=valvoria;Password=valvoria";
    // Trailing slashes are trimmed so that paths appended later do not produce a double slash.
    var publicUrl = (Environment.GetEnvironmentVariable("VALVORIA_PUBLIC_URL") ?? "http://localhost:8848").TrimEnd('/');
    var vendorEmail = Environment.GetEnvironmentVariable("VALVORIA_ADMIN_EMAIL") ?? "admin@example.com";

    // This is the only setting whose absence stops startup: the throw happens before the host is
    // built.
    var insecureKek = Environment.GetEnvironmentVariable("INSECURE_KEK")
        ?? throw new InvalidOperationException("INSECURE_KEK is required");
    var kek = PayloadCrypto.DeriveSealingKey(insecureKek);

    // When SIGNING_SECRET is unset, the INSECURE_KEK value is reused as the signing key; the
    // webhook and portal secrets below fall back the same way.
    var signingKey = Environment.GetEnvironmentVariable("SIGNING_SECRET") ?? insecureKek;

    var platformToken = Environment.GetEnvironmentVariable("VALVORIA_PLATFORM_TOKEN");
    var adminToken = Environment.GetEnvironmentVariable("VALVORIA_ADMIN_TOKEN");

    // Only the exact string "1" turns HSTS on; "true" or "yes" leave it off.
    var hstsEnabled = Environment.GetEnvironmentVariable("VALVORIA_HSTS") == "1";
    // A missing or non-numeric value makes TryParse fail, so the default applies.
    var hstsMaxAge = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_HSTS_MAX_AGE"), out var hma)
        ? hma : 15552000; // 180 days

    // The informational version is preferred, then the assembly version, then "dev".
    var appVersion = typeof(Program).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().Select(a => a.InformationalVersion).FirstOrDefault()
        ?? typeof(Program).Assembly.GetName().Version?.ToString()
        ?? "dev";

    var cronSecret = Environment.GetEnvironmentVariable("VALVORIA_CRON_SECRET");

    var supabaseAuth = SupabaseAuthOptions.FromEnvironment();
    var oauth = OAuthOptions.FromEnvironment();
    var sso = SsoOptions.FromEnvironment();
    var selfSignupPlan = Environment.GetEnvironmentVariable("VALVORIA_SELFSIGNUP_PLAN");

    var brand = Configuration.LoadBrand();

    // Builds a case-insensitive set: entries are trimmed and empty ones are dropped, so
    // "Gmail.com, ,yahoo.com" yields two domains.
    var FreeEmailDomains = (Environment.GetEnvironmentVariable("VALVORIA_FREE_EMAIL_DOMAINS")
        ?? "gmail.com,googlemail.com,yahoo.com,outlook.com,hotmail.com,live.com,aol.com,icloud.com,me.com,mac.com,proton.me,protonmail.com,pm.me,gmx.com,mail.com,yandex.com")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    var webhookSecret = Environment.GetEnvironmentVariable("VALVORIA_WEBHOOK_SECRET") ?? insecureKek;

    // Defaults to the public URL, trimmed the same way.
    var oauthBase = (Environment.GetEnvironmentVariable("VALVORIA_OAUTH_BASE") ?? publicUrl).TrimEnd('/');

    // Like HSTS, only "1" enables billing.
    var billingEnabled = Environment.GetEnvironmentVariable("VALVORIA_BILLING_ENABLED") == "1";
    var lsStoreId = Environment.GetEnvironmentVariable("LS_STORE_ID");
    var lsApiKey = Environment.GetEnvironmentVariable("LS_API_KEY");
    // One HttpClient is created for the whole process, with JSON:API media types set as its
    // default headers.
    var lsHttp = new HttpClient();
    lsHttp.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/vnd.api+json");
    lsHttp.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/vnd.api+json");

    string? selfLicenseTenant = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_TENANT");
    string? selfLicenseProduct = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_PRODUCT");

    var portalSecret = Environment.GetEnvironmentVariable("VALVORIA_PORTAL_SECRET") ?? insecureKek;

    var builder = WebApplication.CreateBuilder(args);

    // Connects through Npgsql and suppresses one EF Core warning about required navigations
    // combined with query filters.
    builder.Services.AddDbContext<ValvoriaDbContext>(opt => opt
        .UseNpgsql(connString)
        .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.PossibleIncorrectRequiredNavigationWithQueryFilterInteractionWarning)));

    var app = builder.Build();

    // Signed fulfilment events from a tenant's store.
    app.MapPost("/webhooks/fulfill/{tenant}", async (HttpContext ctx, ValvoriaDbContext db, string tenant, FulfillmentService svc) =>
    {
        // The path segment may be either the tenant's Id or its Slug, and query filters are
        // ignored so that tenant scoping cannot hide the row.
        var t = await db.Tenants.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == tenant || x.Slug == tenant);
        if (t is null) return HttpResults.NotFound(new { Error = UiMessages.Format("err.tenantNotFound", tenant) });
        // The checks run in order: an unknown tenant gets 404, a disabled one 403, and a tenant
        // without a webhook secret 503.
        if (!t.Enabled) return HttpResults.StatusCode(StatusCodes.Status403Forbidden);
        if (string.IsNullOrEmpty(t.WebhookSecret))
            return HttpResults.Problem(UiMessages.Format("err.webhookNotConfiguredTenant", t.Slug), statusCode: StatusCodes.Status503ServiceUnavailable);

        string body;
        // The body is read as raw text so that the signature is checked against exactly what was
        // received, before any parsing.
        using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
            body = await reader.ReadToEndAsync();
        var signature = ctx.Request.Headers["X-Valvoria-Signature"].ToString();
        // The header is read even when absent (as an empty string); verification fails then, and
        // the request is rejected before deserialisation.
        if (!WebhookSignature.Verify(t.WebhookSecret, body, signature)) return HttpResults.Unauthorized();

        FulfillEvent? evt;
        try
        {
            // Web defaults match property names case-insensitively with camelCase naming; any
            // parse failure is turned into a 400 below.
            evt = JsonSerializer.Deserialize<FulfillEvent>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch
        {
            return HttpResults.BadRequest(new { Error = UiMessages.Get("err.invalidJsonBody") });
        }
        if (evt is null || string.IsNullOrWhiteSpace(evt.Type))
            return HttpResults.BadRequest(new { Error = UiMessages.Get("err.eventTypeRequired") });

        // The record copy overwrites any tenant named in the body with the tenant resolved from
        // the URL.
        var result = await svc.HandleAsync(evt with { Tenant = t.Id });
        return HttpResults.Ok(new { result.Status, LicenseId = result.License?.Id, Product = result.License?.Product });
    });

	app.MapPost("/team/login", async (HttpContext ctx, ValvoriaDbContext db, LoginRequest req, AuthService auth) =>
	{
		if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
			return HttpResults.BadRequest(new { Error = UiMessages.Get("err.emailPasswordRequired") });
		// Login is tenant-scoped: only members of the host's subdomain workspace can log in.
		db.TenantFilter = SubdomainTenantId(ctx);
		// A null challenge means the credentials were rejected, which returns 401.
		var challenge = await auth.BeginLoginAsync(req.Email, req.Password);
		return challenge is null ? HttpResults.Unauthorized() : Results.Ok(challenge);
	});

    app.MapPost("/team/login/mfa", async (HttpContext ctx, ValvoriaDbContext db, MfaRequest req, AuthService auth) =>
    {
        if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password) || string.IsNullOrWhiteSpace(req.Code))
            return HttpResults.BadRequest(new { Error = UiMessages.Get("err.emailPasswordCodeRequired") });
        // The same subdomain scoping as the first login step is applied, so the code is checked
        // only within that workspace.
        db.TenantFilter = SubdomainTenantId(ctx);
        // Email and password are sent again with the code, so this step repeats the credential
        // check instead of relying on state kept from step one.
        var token = await auth.CompleteLoginAsync(req.Email, req.Password, req.Code, DateTime.UtcNow, 12);
        return token is null ? HttpResults.Unauthorized() : Results.Ok(new { token, kind = "session" });
    });

    // Exchanges a Supabase Auth access token for a Valvoria session.
    app.MapPost("/team/login/google", async (HttpContext ctx, ValvoriaDbContext db, AuthService auth) =>
    {
        if (!auth.SupabaseEnabled)
            return HttpResults.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: StatusCodes.Status503ServiceUnavailable);
        var authz = ctx.Request.Headers["Authorization"].ToString();
        // The scheme match ignores case, and the seven characters of "Bearer " are cut off; any
        // other scheme yields an empty token and 401.
        var accessToken = authz.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authz[7..].Trim() : "";
        if (string.IsNullOrWhiteSpace(accessToken)) return HttpResults.Unauthorized();

        var member = await auth.SupabaseMemberAsync(accessToken);
        // A token with no matching member gives 401 if it does not resolve to an email, or 403
        // with no_workspace_membership if it does, separating a bad token from a user with no
        // workspace.
        if (member is null)
        {
            var email = await auth.SupabaseEmailFromTokenAsync(accessToken);
            return email is null
                ? HttpResults.Unauthorized()
                : HttpResults.Json(new { Error = "no_workspace_membership" }, statusCode: StatusCodes.Status403Forbidden);
        }

        // If the tenant row is not found, the response still succeeds with Tenant set to null.
        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == member.TenantId);
        return Results.Ok(new { Member = member.Email, member.TenantId, Tenant = tenant is null ? null : new { tenant.Id, tenant.Slug, tenant.Name }, Role = member.Role });
    });
    app.MapGet("/team/plans", async (HttpContext ctx, ValvoriaDbContext db) =>
    {
        // The wildcard CORS header is set on this response only.
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        // Only plans marked public are listed, in ascending SortOrder.
        var plans = await db.Plans.Where(p => p.IsPublic).OrderBy(p => p.SortOrder).ToListAsync();
        return HttpResults.Ok(new { Plans = plans.Select(p => PublicPlan(p, true)) });
    });

    // Reseller API, authenticated by the X-Reseller-Token header.
    app.MapPost("/reseller/licenses", async (HttpContext ctx, ResellerIssueRequest req, ResellerService svc) =>
    {
        // Each reseller route authenticates on its own from the X-Reseller-Token header and
        // returns 401 when no reseller matches.
        var reseller = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
        if (reseller is null) return HttpResults.Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Licensee))
            return HttpResults.BadRequest(new { Error = UiMessages.Get("err.licenseeRequired") });

        // The product comes from the request, then from the reseller's product, then from
        // "nebula".
        var product = !string.IsNullOrWhiteSpace(req.Product) ? req.Product : reseller.Product ?? "nebula";
        var key = LicenseKey.Generate("LIC-", 10);
        DateTime? expiry = null;
        if (!string.IsNullOrEmpty(req.ExpiryUtc))
        {
            // A timestamp without an offset is taken as UTC, and one with an offset is converted,
            // so "2030-01-01T00:00:00+02:00" becomes 2029-12-31T22:00Z.
            if (!DateTime.TryParse(req.ExpiryUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return HttpResults.BadRequest(new { Error = UiMessages.Get("err.expiryInvalid") });
            expiry = parsed;
        }

        // Tier defaults to "pro" and seats to 1 when omitted.
        var result = await svc.IssueAsync(reseller, key, req.Licensee, product,
            string.IsNullOrEmpty(req.Tier) ? "pro" : req.Tier, req.Seats ?? 1, expiry, req.Trial);
        // Known failure statuses map to 403 or 409, and any other status is returned as a 400 with
        // the status as its error.
        return result.Status switch
        {
            "ok" => HttpResults.Created("/reseller/licenses/" + key, new AdminLicenseView(
                result.License.Id, result.License.Licensee, result.License.Product, result.License.Tier,
                result.License.Seats, 0, result.License.ExpiryUtc?.ToString("O"), result.License.Revoked,
                result.License.Trial, result.License.CreatedAt.ToString("O"),
                null, null, null, null, null, null, null, null)),
            "over_allocation" => HttpResults.Json(new { Error = "over_allocation", Message = UiMessages.Get("err.overAllocation") }, statusCode: StatusCodes.Status403Forbidden),
            "product_not_allowed" => HttpResults.Json(new { Error = "product_not_allowed" }, statusCode: StatusCodes.Status403Forbidden),
            "duplicate" => HttpResults.Conflict(new { Error = "duplicate" }),
            _ => HttpResults.BadRequest(new { Error = result.Status }),
        };
    });

    app.MapGet("/reseller/licenses", async (HttpContext ctx, ResellerService svc) =>
    {
        var reseller = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
        if (reseller is null) return HttpResults.Unauthorized();
        var licenses = await svc.ListLicensesAsync(reseller.Id);
        // Unlike the create response, which reports zero activations, the list reports each
        // licence's current activation count.
        return HttpResults.Ok(licenses.Select(l => new AdminLicenseView(
            l.Id, l.Licensee, l.Product, l.Tier, l.Seats, l.Activations.Count,
            l.ExpiryUtc?.ToString("O"), l.Revoked, l.Trial, l.CreatedAt.ToString("O"),
            null, null, null, null, null, null, null, null)));
    });

    app.MapPost("/reseller/licenses/{id}/revoke", async (HttpContext ctx, string id, ResellerService svc) =>
    {
        var reseller = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
        if (reseller is null) return HttpResults.Unauthorized();
        var status = await svc.RevokeAsync(reseller, id);
        // Every status other than "ok" is reported as 404.
        return status == "ok"
            ? HttpResults.Ok(new { status = "revoked", id })
            : HttpResults.NotFound(new { Error = "not_found" });
    });

    // Whether a licence is valid and its update coverage includes the requested version.
    app.MapPost("/coverage/eligibility", async (ValvoriaDbContext db, CoverageEligibilityRequest req) =>
    {
        // The version must parse as semantic; a missing key or product, or an unparseable version,
        // gives 400.
        if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.Product) || !SemVer.TryParse(req.Version, out var version))
            return HttpResults.BadRequest(new { Error = "key, product and a semantic version are required" });

        // Query filters are bypassed because this route carries no tenant context; key and product
        // must both match.
        var license = await db.Licenses.IgnoreQueryFilters().FirstOrDefaultAsync(l => l.Id == req.Key && l.Product == req.Product);
        if (license is null) return HttpResults.NotFound(new { Error = "license not found for this product" });

        var now = DateTime.UtcNow;
        var coverage = new CoverageService(db);
        // Coverage is evaluated against an entitlement date resolved from the version, the
        // optional requested date and the current time, using the licence's configured coverage
        // and ledger.
        var entitlementDate = await coverage.ResolveEntitlementDateAsync(license.TenantId, license.Product, req.Version, req.On, now);
        var view = await coverage.ReadAsync(license.TenantId, license.Id);
        var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
        var decision = CoverageEvaluator.Evaluate(set, version, entitlementDate, req.Channel);

        // A licence without an expiry never lapses; otherwise it must expire strictly after now.
        var licenseValid = !license.Revoked && (!license.ExpiryUtc.HasValue || license.ExpiryUtc.Value > now);
        // A grace-period status counts as covered.
        var covered = decision.Status == CoverageStatus.Covered || decision.Status == CoverageStatus.Grace;
        // Eligibility needs both flags, and licence validity is also returned separately so
        // callers can tell which one failed.
        return HttpResults.Ok(new CoverageEligibilityResponse(licenseValid & covered, licenseValid,
            decision.Status.ToString(), decision.Reason.ToString(), decision.NewestCovered?.ToString()));
    });

// Blocks until the host shuts down.
app.Run();
}
}
