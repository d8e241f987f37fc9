/*
 * Public and client-facing handlers: health, cron-triggered runners, the dashboard page, SDK
 * credit consumption and balance, seat freeing, coverage eligibility, signed fulfilment webhooks
 * from tenant stores and commerce providers, and the self-service trial request and resend. None
 * of them calls a team capability check. Access rests on the license key in the request, on the
 * cron trigger validation, or on a per-tenant signature over the raw webhook body. Both webhook
 * handlers read the exact body text before parsing, pass events to FulfillmentService, and raise
 * an alert when a license ends up revoked. The two trial endpoints share the same product and
 * email lookup, but only the request endpoint can create a license.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    // Health, cron triggers, the root page, and the SDK-facing client/trial/webhook endpoints.

    internal static IResult GetHealth() => Results.Ok(new { status = "ok", version = appVersion });

    internal static async Task<IResult> RunNotificationsAsync(HttpContext ctx, NotificationRunner runner)
    {
        // A non-null result from ValidateCronTrigger is returned unchanged, and the runner is not
        // touched.
        var denied = ValidateCronTrigger(ctx, "Notification trigger disabled: VALVORIA_CRON_SECRET is not configured.");
        if (denied is not null) return denied;
        var sent = await runner.RunOnceAsync(DateTime.UtcNow);
        return Results.Ok(new { sent });
    }

    internal static async Task<IResult> DeliverWebhooksAsync(HttpContext ctx, WebhookDeliveryRunner runner)
    {
        var denied = ValidateCronTrigger(ctx, "Webhook delivery trigger disabled: VALVORIA_CRON_SECRET is not configured.");
        if (denied is not null) return denied;
        var processed = await runner.RunOnceAsync(DateTime.UtcNow, 100);
        return Results.Ok(new { processed });
    }

    /// <summary>
    /// The page is rendered on every request from the current self-license state and the current
    /// UTC time, with flags for whether Google and GitHub sign-in are configured.
    /// </summary>
    internal static IResult GetRoot(SelfLicenseHolder self) => Results.Content(DashboardPage.Render(
        brand, supabaseAuth, oauth.Has("google"), oauth.Has("github"),
        self.State, DateTime.UtcNow, BuildUiAuthMethods(), appVersion), "text/html");

    /// <summary>
    /// The key is matched against the license Id. An unknown key, or a product that differs from
    /// the license's when one is given, returns 200 with status not_found instead of 404.
    /// </summary>
    internal static async Task<IResult> ConsumeAsync(HttpContext ctx, ConsumeRequest req, CreditService credits, ValvoriaDbContext db)
    {
        if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.Action))
            return Results.BadRequest(new { error = "key and action are required." });
        var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.Key);
        if (license is null || (!string.IsNullOrEmpty(req.Product) && license.Product != req.Product))
            return Results.Ok(new { status = "not_found" });
        // The license is looked up before quantity is checked, so an unknown key with quantity 0
        // answers not_found and not 400. A missing quantity means 1.
        var quantity = req.Quantity ?? 1;
        if (quantity <= 0)
            return Results.BadRequest(new { error = "quantity must be greater than zero." });
        // The tenant comes from the license itself, and the action is trimmed before it is matched
        // to a cost.
        var outcome = await credits.ConsumeByActionAsync(license.TenantId, license, req.Action.Trim(), quantity, req.IdempotencyKey, DateTime.UtcNow, req.DryRun);
        return Results.Ok(new { status = outcome.Status, action = outcome.Action, unitCost = outcome.UnitCost, quantity = outcome.Quantity, totalCost = outcome.TotalCost, balance = outcome.Balance, poolId = outcome.PoolId?.ToString(), idempotent = outcome.Idempotent, unit = outcome.Unit, dryRun = req.DryRun });
    }

    // Authenticated balance/validity without charging. Lets clients check remaining credits on demand.
    internal static async Task<IResult> GetClientBalanceAsync(HttpContext ctx, ClientBalanceRequest req, CreditService credits, ValvoriaDbContext db)
    {
        if (string.IsNullOrWhiteSpace(req.Key))
            return Results.BadRequest(new { error = "key is required." });
        var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == req.Key);
        // The not_found reply keeps the same shape as a success, with an empty pools array.
        if (license is null || (!string.IsNullOrEmpty(req.Product) && license.Product != req.Product))
            return Results.Ok(new { status = "not_found", pools = Array.Empty<object>() });
        var now = DateTime.UtcNow;
        var pools = db.CreditPools.Where(p => p.LicenseId == license.Id);
        // An optional pool name narrows the list by exact match, for example Pool = "api" returns
        // only pools named "api" on that license.
        if (!string.IsNullOrEmpty(req.Pool)) pools = pools.Where(p => p.Name == req.Pool);
        var list = await pools.ToListAsync();
        var outp = new List<object>(list.Count);
        foreach (var p in list)
            outp.Add(new { id = p.Id.ToString(), name = p.Name, unit = p.Unit, balance = await credits.EffectiveBalanceAsync(p, now) });
        return Results.Ok(new { status = "ok", license = license.Id, pools = outp });
    }

    internal static async Task<IResult> ClaimFreeSeatAsync(FreeSeatRequest req, ActivationService svc, AuditService audit, ValvoriaDbContext db)
    {
        // Holder-initiated free of own machine's seat. Idempotent "ok".
        var status = await svc.FreeSeatAsync(req.Key, req.MachineId, req.Product);
        // An audit entry is written only when the seat was freed ("ok") and the license still
        // exists. It is recorded under a principal built from the license's tenant with
        // TeamRole.Viewer and the request's machine id. Any other status is returned without an
        // audit entry.
        if (status == "ok") { var l = await db.Licenses.FirstOrDefaultAsync(x => x.Id == req.Key); if (l is not null) await audit.RecordAsync(new Principal(l.TenantId, "self-service", req.MachineId, TeamRole.Viewer), "license.free-seat", l.Id, req.MachineId, true); }
        return Results.Ok(new FreeSeatResponse(status));
    }

    // Coverage eligibility: is this licence entitled to run the requested product version?
    internal static async Task<IResult> CheckCoverageEligibilityAsync(CoverageEligibilityRequest req, ValvoriaDbContext db)
    {
        // The version must parse as SemVer. The parsed value drives the evaluation, while the raw
        // string is used to resolve the entitlement date.
        if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.Product) || !SemVer.TryParse(req.Version, out var version))
            return Results.BadRequest(new { error = "key, product and a semantic version are required" });

        // Filters are bypassed, and both key and product must match. A real key asked about
        // another product gets 404.
        var license = await db.Licenses.IgnoreQueryFilters().FirstOrDefaultAsync(l => l.Id == req.Key && l.Product == req.Product);
        if (license is null)
            return Results.NotFound(new { error = "license not found for this product" });

        var now = DateTime.UtcNow;
        var coverage = new CoverageService(db);
        var entitlementDate = await coverage.ResolveEntitlementDateAsync(license.TenantId, license.Product, req.Version, req.On, now);
        var view = await coverage.ReadAsync(license.TenantId, license.Id);
        var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
        var decision = CoverageEvaluator.Evaluate(set, version, entitlementDate, req.Channel);

        // Active means not revoked and either no expiry or an expiry strictly after now, so an
        // expiry exactly equal to now counts as inactive.
        var licenseActive = !license.Revoked && (!license.ExpiryUtc.HasValue || license.ExpiryUtc > now);
        // Not configured counts as covered.
        var covered = decision.Status is CoverageStatus.Covered or CoverageStatus.NotConfigured;
        // eligible is licenseActive AND covered. licenseActive is also returned on its own, so an
        // expired license for a covered version answers false, false, Covered.
        return Results.Ok(new CoverageEligibilityResponse(
            licenseActive & covered,
            licenseActive,
            decision.Status.ToString(),
            decision.Reason.ToString(),
            decision.NewestCovered?.ToString()));
    }

    // Signed fulfilment events from a tenant's store.
    internal static async Task<IResult> FulfillTenantWebhookAsync(HttpContext ctx, ValvoriaDbContext db, string tenant, FulfillmentService svc, AlertService alerts)
    {
        // The route value may be either the tenant's Id or its slug.
        var t = await db.Tenants.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == tenant || x.Slug == tenant);
        if (t is null) return Results.NotFound(new { Error = UiMessages.Format("err.tenantNotFound", tenant) });
        // A disabled tenant gets a bare 403, and a tenant without a webhook secret gets 503. Both
        // answers come before the body is read.
        if (!t.Enabled) return Results.StatusCode(StatusCodes.Status403Forbidden);
        if (string.IsNullOrEmpty(t.WebhookSecret))
            return Results.Problem(UiMessages.Format("err.webhookNotConfiguredTenant", t.Slug), statusCode: StatusCodes.Status503ServiceUnavailable);

        // The whole body is read as UTF-8 text first because the signature is checked against this
        // exact string, and the same string is then deserialised.
        string body;
        using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
            body = await reader.ReadToEndAsync();
        var signature = ctx.Request.Headers["X-Valvoria-Signature"].ToString();
        // A missing or wrong X-Valvoria-Signature header gives 401 before any JSON parsing
        // happens.
        if (!WebhookSignature.Verify(t.WebhookSecret, body, signature)) return Results.Unauthorized();

        FulfillEvent? evt;
        try
        {
            // Web defaults make property names camelCase and case-insensitive. Malformed JSON is
            // caught and answered with 400.
            evt = JsonSerializer.Deserialize<FulfillEvent>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch
        {
            return Results.BadRequest(new { Error = UiMessages.Get("err.invalidJsonBody") });
        }
        if (evt is null || string.IsNullOrWhiteSpace(evt.Type))
            return Results.BadRequest(new { Error = UiMessages.Get("err.eventTypeRequired") });

        // The with-expression replaces any tenant carried in the payload with the tenant whose
        // secret verified the signature.
        var result = await svc.HandleAsync(evt with { Tenant = t.Id });
        // A "revoked" outcome raises a revocation alert for the returned license, whose Id is read
        // without a null check.
        if (result.Status == "revoked") await RaiseRevokedAsync(alerts, t.Id, result.License!.Id);
        return Results.Ok(new { result.Status, LicenseId = result.License?.Id, Product = result.License?.Product });
    }

    internal static async Task<IResult> CommerceWebhookAsync(HttpContext ctx, ValvoriaDbContext db, string provider, string tenant, FulfillmentService svc, AlertService alerts)
    {
        // An unknown provider name gets 404 before any tenant lookup.
        if (!CommerceWebhooks.TryParseProvider(provider, out var prov))
            return Results.NotFound(new { error = "unknown commerce provider (stripe|lemonsqueezy|paddle|fastspring)" });
        var t = await db.Tenants.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == tenant || x.Slug == tenant);
        if (t == null) return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", tenant) });
        if (!t.Enabled) return Results.StatusCode(StatusCodes.Status403Forbidden);
        if (string.IsNullOrEmpty(t.WebhookSecret)) return Results.Problem(UiMessages.Format("err.webhookNotConfiguredTenant", t.Slug), statusCode: 503);

        string body;
        using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8)) body = await reader.ReadToEndAsync();
        // The signature header name and the verification scheme both depend on the provider.
        var sig = ctx.Request.Headers[CommerceWebhooks.SignatureHeader(prov)].ToString();
        if (!CommerceWebhooks.Verify(prov, t.WebhookSecret, body, sig)) return Results.Unauthorized();

        var ev = CommerceWebhooks.Parse(prov, body, t.Id);
        // A null from Parse means the event is not one this code handles. It is answered with 200
        // "ignored" and never reaches FulfillmentService.
        if (ev == null) return Results.Ok(new { status = "ignored" });

        var result = await svc.HandleAsync(ev);
        if (result.Status == "revoked") await RaiseRevokedAsync(alerts, t.Id, result.License!.Id);
        return Results.Ok(new { status = result.Status, licenseId = result.License?.Id, product = result.License?.Product });
    }

    // Self-service trial from the website (public, open). Creates a trial-flagged license on the
    // product for a work email and emails the key; a repeated request for the same product and
    // email returns the existing trial.
    internal static async Task<IResult> RequestTrialAsync(HttpContext ctx, TrialRequest req, ValvoriaDbContext db, NotificationService notify)
    {
        // CORS headers are added before any validation, so error replies also carry them.
        AddPublicCors(ctx);
        if (string.IsNullOrWhiteSpace(req.Product) || string.IsNullOrWhiteSpace(req.Email))
            return Results.BadRequest(new { error = "product and email are required" });
        var rawEmail = req.Email.Trim().ToLowerInvariant();
        if (rawEmail.Length < 3 || !rawEmail.Contains('@') || !rawEmail.Contains('.'))
            return Results.BadRequest(new { error = "a valid email is required" });
        var email = EmailIdentity.Canonical(rawEmail);
        // The domain is taken after the last "@" of the canonical address and checked against
        // freeEmailDomains.
        var domain = email.Substring(email.LastIndexOf('@') + 1);
        if (freeEmailDomains.Contains(domain))
            return Results.BadRequest(new { error = "please use your work email — personal email providers aren't accepted for trials" });

        var slug = req.Product.Trim().ToLowerInvariant();
        // Products are matched by slug across all tenants unless a tenant is given. No match gives
        // 404, and a match in more than one tenant gives 400.
        var matches = await db.Products.IgnoreQueryFilters()
            .Where(p => p.Slug == slug && (req.Tenant == null || p.TenantId == req.Tenant))
            .ToListAsync();
        if (matches.Count == 0) return Results.NotFound(new { error = "unknown product" });
        if (matches.Count > 1) return Results.BadRequest(new { error = "product exists in multiple tenants; specify tenant" });
        var product = matches[0];
        // A TrialDays of zero or less means trials are off and answers 403.
        if (product.TrialDays <= 0)
            return Results.Json(new { error = "trials are not enabled for this product" }, statusCode: 403);

        // Expiry is not part of the match, so a past trial that was never revoked is returned
        // again instead of a new one being created.
        var existing = await db.Licenses.IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.TenantId == product.TenantId && l.Product == slug
                && (l.ContactEmail == email || l.ContactEmail == rawEmail) && l.Trial && !l.Revoked);
        var created = false;
        License lic;
        if (existing is not null)
        {
            lic = existing;
        }
        else
        {
            // A product without a trial tier uses "pro". Entitlements are copied from the matching
            // tier row when one exists, otherwise they stay null.
            var tierName = string.IsNullOrWhiteSpace(product.TrialTier) ? "pro" : product.TrialTier;
            lic = new License
            {
                Id = "LIC-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(10)),
                TenantId = product.TenantId,
                Product = slug,
                Licensee = string.IsNullOrWhiteSpace(req.Company) ? email : req.Company.Trim(),
                Tier = tierName,
                EntitlementsJson = (await db.ProductTiers.IgnoreQueryFilters().AsNoTracking()
                    .FirstOrDefaultAsync(t => t.TenantId == product.TenantId && t.Product == slug && t.Name == tierName))?.EntitlementsJson,
                Seats = product.TrialSeats > 0 ? product.TrialSeats : 1,
                ExpiryUtc = DateTime.UtcNow.AddDays(product.TrialDays),
                Trial = true,
                ContactEmail = email,
                Notes = $"Self-service {product.TrialDays}-day trial.",
                CreatedAt = DateTime.UtcNow
            };
            db.Licenses.Add(lic);
            await db.SaveChangesAsync();
            created = true;
        }

        var emailed = false;
        // Mail is sent only when a license was just created. A send failure is swallowed and
        // leaves emailed false, but the saved license stays in place.
        if (created)
        {
            try
            {
                await notify.SendTrialAsync(email, product.Name, slug, lic.Id, lic.Tier, product.TrialDays, lic.ExpiryUtc);
                emailed = true;
            }
            catch { }
        }
        // The reply never includes the license key; the key is only delivered by email.
        return Results.Ok(new
        {
            ok = true,
            product = slug,
            trial = true,
            emailed,
            expiresUtc = lic.ExpiryUtc?.ToString("O"),
            trialDays = product.TrialDays,
            created
        });
    }

    internal static async Task<IResult> ResendTrialAsync(HttpContext ctx, TrialRequest req, ValvoriaDbContext db, NotificationService notify)
    {
        AddPublicCors(ctx);
        // Idempotent resend: NEVER mint a license (no key harvesting) — only re-email the tenant's
        // existing, non-revoked trial for this product+email, rate-limited.
        if (string.IsNullOrWhiteSpace(req.Product) || string.IsNullOrWhiteSpace(req.Email)) return Results.BadRequest(new { error = "product and email are required" });
        var slug = req.Product.Trim().ToLowerInvariant();
        var rawEmail = req.Email.Trim().ToLowerInvariant();
        // Mailbox aliases resolve to one canonical address, matched alongside the raw one.
        var email = EmailIdentity.Canonical(rawEmail);
        // Every outcome, including unknown product, no trial, the rate cap and send failures,
        // returns this same reply, so the caller cannot tell which case applied.
        var uniform = Results.Ok(new { issued = true, product = slug });
        var products = await db.Products.IgnoreQueryFilters()
            .Where(p => p.Slug == slug && (req.Tenant == null || p.TenantId == req.Tenant)).ToListAsync();
        if (products.Count != 1) return uniform; // unknown, or the product name lives in 2+ tenants: never guess
        var product = products[0];
        var lic = await db.Licenses.IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.TenantId == product.TenantId && l.Product == slug && (l.ContactEmail == email || l.ContactEmail == rawEmail) && l.Trial && !l.Revoked);
        if (lic is null) return uniform; // no matching trial: identical uniform reply
        // Resends are capped at three per license in any rolling 24 hours. A fourth request within
        // the day sends nothing.
        var since = DateTime.UtcNow.AddDays(-1);
        var resends = await db.NotificationLogs.IgnoreQueryFilters()
            .CountAsync(n => n.TenantId == lic.TenantId && n.LicenseId == lic.Id && n.Kind == "trial-resend" && n.At >= since);
        if (resends >= 3) return uniform; // spam cap (silently ignored)
        try
        {
            // Mail goes to the address stored on the license, not the one in the request. The log
            // row is written only after a successful send, so failed attempts do not count toward
            // the cap.
            await notify.SendTrialAsync(lic.ContactEmail!, product.Name, slug, lic.Id, lic.Tier, product.TrialDays, lic.ExpiryUtc, alreadyIssued: true);
            db.NotificationLogs.Add(new NotificationLog { TenantId = lic.TenantId, LicenseId = lic.Id, Kind = "trial-resend", At = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        catch { /* delivery is best-effort; the reply stays uniform regardless */ }
        return uniform;
    }
}
