/*
 * Serves the platform endpoints: operator-only tenant creation, tenant update and the plan
 * catalog, a public plan list, a reseller licence API keyed by the X-Reseller-Token header, and
 * workspace stats, usage, notifications and account details gated by the Read capability. Every
 * handler except the public plan list checks access first and returns that denial before reading
 * data. Several handlers read static settings kept elsewhere in the partial Program class, such as
 * the signing key-encryption key, operator mode, billing, the OAuth base URL and the
 * coverage-entitled plans. Licence activity and device counts are repeated across stats, usage and
 * account with the same definitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria.Licensing;
using HttpResults = Microsoft.AspNetCore.Http.Results;

public partial class Program
{
    // Create a tenant with its own unpredictable webhook secret and an initial owner.
    static async Task<IResult> CreateTenantAsync(HttpContext ctx, ValvoriaDbContext db, TeamService team, CreateTenantRequest req)
    {
        // RequireOperator hands back a result only when access is refused, and the pattern binds
        // that result so it is returned as is.
        if (RequireOperator(ctx) is { } denied) return denied;
        // Only name and slug are checked; the plan is stored exactly as sent, unlike the update
        // path, which trims and lowercases it.
        if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.Slug))
            return Results.BadRequest(new { error = UiMessages.Get("err.nameSlugRequired") });
        // Slugs are stored trimmed and lowercase, so "Acme " and "acme" count as duplicates.
        string slug = req.Slug.Trim().ToLowerInvariant();
        // The lookup uses the normalized slug, so it matches the form that will be stored.
        if (await db.Tenants.AnyAsync(t => t.Slug == slug))
            return Results.Conflict(new { error = UiMessages.Format("err.slugExists", slug) });
        // A new key pair is made for each tenant; the public half goes into the response, and the
        // key protected under kek is only stored.
        var (pub, protectedKey) = TenantSigning.Generate(kek);
        // A blank status is stored as null, and the renewal date is whatever ParseUtcOpt makes of
        // the raw string.
        var tenant = new Tenant { Name = req.Name.Trim(), Slug = slug, Plan = req.Plan, WebhookSecret = NewWebhookSecret(),
            SigningKeyEnc = protectedKey, SigningPublicKey = pub, SubscriptionRenewsUtc = ParseUtcOpt(req.RenewsUtc), SubscriptionStatus = string.IsNullOrWhiteSpace(req.Status) ? null : req.Status };
        db.Tenants.Add(tenant);
        // The tenant is saved before the owner is created, so the owner is added to a stored
        // tenant; if owner creation throws, the tenant row remains.
        await db.SaveChangesAsync();
        // `owner.Token` is returned only in this creation response.
        var owner = await team.CreateAsync(tenant.Id, req.Name.Trim() + " (owner)", "owner", req.OwnerEmail);
        // The webhook path is built from the stored slug, so it shows the trimmed, lowercased
        // form.
        return Results.Created($"/platform/tenants/{tenant.Id}", new
        {
            tenantId = tenant.Id, tenant.Name, tenant.Slug, tenant.Plan,
            ownerToken = owner.Token, tenant.WebhookSecret,
            webhook = $"/webhooks/fulfill/{tenant.Slug}",
            tenant.SigningPublicKey,
        });
    }

    /// <summary>
    /// Operator-only partial update, where each field left null in the request keeps its stored
    /// value.
    /// </summary>
    static async Task<IResult> UpdateTenantAsync(HttpContext ctx, ValvoriaDbContext db, string id, UpdateTenantRequest req)
    {
        if (RequireOperator(ctx) is { } denied) return denied;
        var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
        if (t is null) return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", id) });
        // Enabled is nullable, so an explicit false disables the tenant while an omitted value
        // changes nothing.
        if (req.Enabled is not null) t.Enabled = req.Enabled.Value;
        // The plan is normalized here. `Plan` and `Status` are changed only when a non-blank value is
        // given, so an empty string leaves the stored value.
        if (!string.IsNullOrWhiteSpace(req.Plan)) t.Plan = req.Plan.Trim().ToLowerInvariant();
        // Any non-null `RenewsUtc` replaces the stored date with whatever `ParseUtcOpt` returns.
        if (req.RenewsUtc is not null) t.SubscriptionRenewsUtc = ParseUtcOpt(req.RenewsUtc);
        // Unlike the plan, the status is stored untrimmed and with its original case.
        if (!string.IsNullOrWhiteSpace(req.Status)) t.SubscriptionStatus = req.Status;
        await db.SaveChangesAsync();
        // Only id, enabled and plan are echoed back, not the renewal date or status.
        return Results.Ok(new { id = t.Id, t.Enabled, t.Plan });
    }

    // Public plan list (pricing pages on other hosts may fetch it).
    static async Task<IResult> ListPublicPlansAsync(HttpContext ctx, ValvoriaDbContext db)
    {
        // The wildcard CORS header lets a browser page on any origin read this response; no
        // credentials or access check apply here.
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        // Only public plans are listed, in ascending SortOrder.
        var plans = await db.Plans.Where(p => p.IsPublic).OrderBy(p => p.SortOrder).ToListAsync();
        // The false flag leaves out the detail sheet that the operator catalog asks for with true.
        return Results.Ok(new { plans = plans.Select(p => PlanCardRow(p, false)) });
    }

    // The plan catalog, including each plan's detail sheet.
    static async Task<IResult> ListPlatformPlansAsync(HttpContext ctx, ValvoriaDbContext db)
    {
        if (RequireOperator(ctx) is { } denied) return denied;
        // Unlike the public list, this includes non-public plans, in the same SortOrder.
        var plans = await db.Plans.OrderBy(p => p.SortOrder).ToListAsync();
        return Results.Ok(new { plans = plans.Select(p => PlanCardRow(p, true)) });
    }

    // Reseller API, authenticated by the X-Reseller-Token header.
    static async Task<IResult> IssueResellerLicenseAsync(HttpContext ctx, ResellerIssueRequest req, ResellerService svc)
    {
        // A missing header becomes an empty string here, and the service decides whether that
        // authenticates.
        var reseller = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
        // Failed authentication gets a bare 401 with no error body.
        if (reseller is null) return HttpResults.Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Licensee))
            return HttpResults.BadRequest(new { Error = UiMessages.Get("err.licenseeRequired") });

        // The product falls back to the reseller's own product, then to a fixed default, when the
        // request gives none.
        var product = !string.IsNullOrWhiteSpace(req.Product) ? req.Product : reseller.Product ?? "nebula";
        // The key is made before issuing so it can be used in the Created location; a collision
        // comes back as "duplicate" and a 409.
        var key = LicenseKey.Generate("LIC-", 10);
        // Expiry stays null when the request gives none.
        DateTime? expiry = null;
        if (!string.IsNullOrEmpty(req.ExpiryUtc))
        {
            // Expiry dates without a zone are taken as UTC and converted to UTC, so "2030-01-01"
            // means midnight UTC.
            if (!DateTime.TryParse(req.ExpiryUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return HttpResults.BadRequest(new { Error = UiMessages.Get("err.expiryInvalid") });
            expiry = parsed;
        }

        // The tier defaults to "pro" and seats default to 1 when omitted.
        var result = await svc.IssueAsync(reseller, key, req.Licensee, product,
            string.IsNullOrEmpty(req.Tier) ? "pro" : req.Tier, req.Seats ?? 1, expiry, req.Trial);
        // A new licence is reported with zero activations, and the admin-only fields of the view
        // are left null. Any status not matched below comes back as a 400 whose error is the
        // status text itself.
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
    }

    static async Task<IResult> ListResellerLicensesAsync(HttpContext ctx, ResellerService svc)
    {
        var reseller = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
        if (reseller is null) return HttpResults.Unauthorized();
        // Only licences belonging to this reseller's id are listed; the used-seat figure is each
        // licence's activation count.
        var licenses = await svc.ListLicensesAsync(reseller.Id);
        return HttpResults.Ok(licenses.Select(l => new AdminLicenseView(
            l.Id, l.Licensee, l.Product, l.Tier, l.Seats, l.Activations.Count,
            l.ExpiryUtc?.ToString("O"), l.Revoked, l.Trial, l.CreatedAt.ToString("O"),
            null, null, null, null, null, null, null, null)));
    }

    static async Task<IResult> RevokeResellerLicenseAsync(HttpContext ctx, string id, ResellerService svc, AlertService alerts)
    {
        var reseller = await svc.AuthenticateAsync(ctx.Request.Headers["X-Reseller-Token"].ToString());
        if (reseller is null) return HttpResults.Unauthorized();
        var status = await svc.RevokeAsync(reseller, id);
        // The revocation alert is raised only after a successful revoke, and before the response
        // is written.
        if (status == "ok") await RaiseRevokedAsync(alerts, reseller.TenantId, id);
        // Any status other than "ok" is answered as not found, so a reseller cannot tell another
        // reseller's licence from one that does not exist.
        return status == "ok"
            ? HttpResults.Ok(new { status = "revoked", id })
            : HttpResults.NotFound(new { Error = "not_found" });
    }

    // Licence, product and device counters for the caller's workspace.
    static async Task<IResult> GetStatsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
    {
        // The caller's identity is discarded; the counts below carry no tenant condition of their
        // own.
        var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;

        var now = DateTime.UtcNow;
        // The expiring-soon window is 60 days, so with now at midnight on 1 January of a non-leap
        // year, soon is midnight on 2 March.
        var soon = now.AddDays(60);
        var products = await db.Products.CountAsync();
        var licenses = await db.Licenses.CountAsync();
        // Active, revoked and expired split all licences with no overlap, so the three counts add
        // up to licenses; expiringSoon is a subset of active.
        var active = await db.Licenses.CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now));
        var revoked = await db.Licenses.CountAsync(l => l.Revoked);
        var expired = await db.Licenses.CountAsync(l => !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc <= now);
        var expiringSoon = await db.Licenses.CountAsync(l =>
            !l.Revoked && l.ExpiryUtc != null && l.ExpiryUtc > now && l.ExpiryUtc <= soon);
        // Activations are scoped through their licence, which carries the tenant filter.
        var activations = await db.Activations
            .Join(db.Licenses, a => a.LicenseId, l => l.Id, (a, l) => a.Id)
            .CountAsync();
        // Distinct machine ids count a machine once even when it holds activations on several
        // licences, while activations counts each one.
        var devices = await db.Activations
            .Join(db.Licenses, a => a.LicenseId, l => l.Id, (a, l) => a.MachineId)
            .Distinct()
            .CountAsync();

        return Results.Ok(new { products, licenses, active, revoked, expired, expiringSoon, activations, devices });
    }

    // The workspace's plan limits next to its current usage.
    static async Task<IResult> GetUsageAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null) return denied;

        var now = DateTime.UtcNow;
        // With no plan found, the plan key and every limit come out null, while usage is still
        // counted.
        var plan = await TenantPlanAsync(who.TenantId, db);
        // This uses the same active definition as the stats endpoint, so the two figures agree.
        var activeLicenses = await db.Licenses.CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now));
        var activeDevices = await db.Activations
            .Join(db.Licenses, a => a.LicenseId, l => l.Id, (a, l) => a.MachineId)
            .Distinct()
            .CountAsync();
        var products = await db.Products.CountAsync();

        return Results.Ok(new
        {
            plan = plan?.Key,
            usage = new { activeLicenses, activeDevices, products },
            limits = new
            {
                maxActiveLicenses = plan?.MaxActiveLicenses,
                maxActiveDevices = plan?.MaxActiveDevices,
                maxProducts = plan?.MaxProducts,
            },
        });
    }

    /// <summary>
    /// The optional license parameter narrows the list to one licence id; an empty value lists all.
    /// </summary>
    static async Task<IResult> ListNotificationsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string? license, int? limit)
    {
        // This list is gated by team capability, not by a portal token, and is not limited to
        // one contact address.
        var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null)
            return denied;

        // Null or non-positive limits give 100, and larger ones are capped at 1000. For
        // example, 20 gives 20 and 5000 gives 1000.
        var take = limit is > 0 ? Math.Min(limit.Value, 1000) : 100;
        var query = db.NotificationLogs.AsQueryable();
        if (!string.IsNullOrEmpty(license))
            query = query.Where(x => x.LicenseId == license);

        // Newest entries come first, and the cap applies after the licence filter.
        var items = await query
            .OrderByDescending(x => x.At)
            .Take(take)
            .Select(x => new { id = x.Id.ToString(), licenseId = x.LicenseId, kind = x.Kind, at = x.At.ToString("O") })
            .ToListAsync();
        return Results.Ok(new { items });
    }

    // Tenant details, caller role, plan limits, usage counts, feature flags and integration endpoints.
    static async Task<IResult> GetAccountAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, SelfLicenseHolder self)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null) return denied;

        var now = DateTime.UtcNow;
        var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
        // The plan lookup is skipped when the tenant is missing or has no plan, so plan stays null
        // in both cases.
        var plan = string.IsNullOrEmpty(t?.Plan) ? null : await db.Plans.FirstOrDefaultAsync(p => p.Key == t!.Plan);

        var activeLicenses = await db.Licenses.CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now));
        var activeDevices = await db.Activations
            .Join(db.Licenses, a => a.LicenseId, l => l.Id, (a, l) => a.MachineId)
            .Distinct()
            .CountAsync();
        var products = await db.Products.CountAsync();

        // A configured base wins, with trailing slashes trimmed so the joined paths get one slash;
        // otherwise the request host is used, always with https.
        var baseUrl = string.IsNullOrEmpty(oauthBase) ? $"https://{ctx.Request.Host}" : oauthBase.TrimEnd('/');

        // With no tenant row, tenant fields are null but onboarded defaults to true. With no plan,
        // event webhooks and all types are reported as allowed. In operator mode the numbered
        // features are always on and coverage comes from the entitled plan list; otherwise they
        // come from this installation's own licence, and hosted is always the inverse of
        // operatorMode.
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
            },
            selfLicense = UiShell.SelfLicense(self.State, now),
        });
    }
}
