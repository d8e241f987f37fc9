/*
 * Handles operator and customer-portal HTTP requests: operators maintain marketplace plans and
 * issue and list signed self-licenses, while customers use a portal token to read their own
 * licenses. The operator handlers return early with whatever RequireOperator yields before
 * touching data. Self-license issuing builds an entitlement map from an optional product tier plus
 * request overrides, signs it with the configured tenant's key, and records it only after signing
 * succeeds. Each portal handler calls AuthenticatePortal first, because that call both yields the
 * customer email and sets the context's tenant filter that the license queries then rely on.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria.Licensing;
using Valvoria.Signing;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
        // --- Plans (marketplace) ----------------------------------------------------
        internal static async Task<IResult> UpsertPlanAsync(HttpContext ctx, ValvoriaDbContext db, string key, UpsertPlanRequest req)
        {
            // Operator endpoints share this guard, and a non-null result is returned unchanged, so
            // nothing below runs for a denied caller.
            if (RequireOperator(ctx) is { } denied) return denied;
            // The key is normalised before the empty check, so an all-space key is rejected and
            // "Pro " and "pro" update the same row.
            key = key.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(key))
                return Results.BadRequest(new { error = UiMessages.Get("err.nameSlugRequired") });
            var plan = await db.Plans.FirstOrDefaultAsync(x => x.Key == key);
            var created = plan is null;
            if (plan is null) plan = new Plan { Key = key };
            // Only Name and Currency keep their stored values when omitted; every other field is
            // overwritten from the request, so callers send the whole plan each time.
            plan.Name = req.Name ?? plan.Name;
            // A blank currency keeps the stored one, and a new plan with no stored currency falls
            // back to USD.
            plan.Currency = string.IsNullOrWhiteSpace(req.Currency) ? plan.Currency ?? "USD" : req.Currency;
            plan.PriceMonthly = req.PriceMonthly;
            plan.PriceAnnual = req.PriceAnnual;
            plan.MaxActiveLicenses = req.MaxActiveLicenses;
            plan.MaxActiveDevices = req.MaxActiveDevices;
            plan.MaxProducts = req.MaxProducts;
            plan.CoreTypesOnly = req.CoreTypesOnly;
            plan.Sso = req.Sso;
            plan.Sla = req.Sla;
            plan.WhiteLabel = req.WhiteLabel;
            plan.SelfServe = req.SelfServe;
            plan.IsPublic = req.IsPublic;
            plan.Highlight = req.Highlight;
            plan.Tagline = req.Tagline;
            plan.LimitLabel = req.LimitLabel;
            // An empty or absent feature list is stored as null, not as an empty JSON array.
            plan.FeaturesJson = req.Features is { Count: > 0 }
                ? JsonSerializer.Serialize(req.Features) : null;
            plan.LsVariantMonthly = req.LsVariantMonthly;
            plan.LsVariantAnnual = req.LsVariantAnnual;
            plan.EventWebhooksEnabled = req.EventWebhooksEnabled;
            plan.UsageHistoryRetentionDays = req.UsageHistoryRetentionDays;
            plan.MaxCreditBlockAmount = req.MaxCreditBlockAmount;
            plan.CreditBlockSyncIntervalHours = req.CreditBlockSyncIntervalHours;
            plan.SortOrder = req.SortOrder;
            plan.UpdatedAt = DateTime.UtcNow;
            // Only a new plan is added; changes to an existing plan are picked up by the context's
            // change tracking on save.
            if (created) db.Plans.Add(plan);
            await db.SaveChangesAsync();
            return Results.Ok(PlanCardRow(plan, true));
        }

        // --- Self-licenses ----------------------------------------------------------
        internal static async Task<IResult> IssueSelfLicenseAsync(HttpContext ctx, ValvoriaDbContext db, IssueSelfLicenseRequest req)
        {
            if (RequireOperator(ctx) is { } denied) return denied;
            // Without a configured issuing tenant the endpoint answers 503 rather than signing
            // with an undefined key.
            if (string.IsNullOrWhiteSpace(selfLicenseTenant))
                return Results.Problem("Self-license issuing is not configured (VALVORIA_SELF_LICENSE_TENANT unset).", statusCode: 503);
            if (string.IsNullOrWhiteSpace(req.Licensee))
                return Results.BadRequest(new { error = "licensee is required." });
            var signingKey = await ResolveSigningKeyAsync(selfLicenseTenant, selfLicenseProduct, db);
            if (string.IsNullOrEmpty(signingKey))
                return Results.Problem($"Issuing tenant '{selfLicenseTenant}' has no signing key configured.", statusCode: 503);

            var now = DateTime.UtcNow;
            Dictionary<string, string> ents;
            string edition;
            if (!string.IsNullOrWhiteSpace(req.Tier))
            {
                // IgnoreQueryFilters stops the context's global filters from hiding the issuing
                // tenant's tiers; the tenant and product are instead matched explicitly, and the
                // tier name must match exactly.
                var tier = await db.ProductTiers.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(t => t.TenantId == selfLicenseTenant
                                              && t.Product == selfLicenseProduct
                                              && t.Name == req.Tier);
                if (tier is null)
                    return Results.BadRequest(new { error = $"Tier '{req.Tier}' not found on product '{selfLicenseProduct}'." });
                // Empty JSON, or JSON that deserialises to null, both yield an empty entitlement
                // map.
                ents = string.IsNullOrEmpty(tier.EntitlementsJson)
                    ? new Dictionary<string, string>()
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(tier.EntitlementsJson) ?? new Dictionary<string, string>();
                // The edition defaults to the tier's name unless the request supplies one.
                edition = string.IsNullOrWhiteSpace(req.Edition) ? tier.Name : req.Edition.Trim();
            }
            else
            {
                ents = new Dictionary<string, string>();
                // With no tier there are no inherited entitlements and the edition defaults to
                // "self-hosted".
                edition = string.IsNullOrWhiteSpace(req.Edition) ? "self-hosted" : req.Edition.Trim();
            }

            // A limit given in the request is written with invariant-culture digits; with no
            // limit, "unlimited" is set only when the tier did not already supply that entry.
            if (req.MaxActiveLicenses is long maxLicenses)
                ents[""] = maxLicenses.ToString(CultureInfo.InvariantCulture);
            else if (!ents.ContainsKey(""))
                ents[""] = "unlimited";

            if (req.MaxProducts is int maxProducts)
                ents[""] = maxProducts.ToString(CultureInfo.InvariantCulture);
            else if (!ents.ContainsKey(""))
                ents[""] = "unlimited";

            // Each non-blank feature becomes a trimmed key set to "true", overwriting any tier
            // value of the same name.
            foreach (var feature in req.Features ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(feature))
                    ents[feature.Trim()] = "true";

            // Trial is true only when that entry equals "true" ignoring case.
            var trial = ents.TryGetValue("", out var trialFlag)
                        && string.Equals(trialFlag, "true", StringComparison.OrdinalIgnoreCase);
            int? days = null;
            // A positive requested day count wins; otherwise a trial gets 30 days and a non-trial
            // license never expires. Example: Days = 0 on a trial gives 30 days; Days = null on a
            // non-trial gives a null expiry.
            if (req.Days is int requestedDays && requestedDays > 0) days = requestedDays;
            else if (trial) days = 30;

            var doc = new LicenseDocument
            {
                Product = selfLicenseProduct,
                Licensee = req.Licensee.Trim(),
                Tier = edition,
                LicenseId = "KR-SELF-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                ExpiryUtc = days.HasValue ? now.AddDays(days.Value).ToString("O") : null,
                Entitlements = ents,
            };

            LicenseDocument signed;
            try
            {
                // Any exception from signing is reported as a 500, and because it returns before
                // the record is added, a failed signing stores nothing.
                signed = LicenseSigner.Sign(doc, signingKey);
            }
            catch
            {
                return Results.Problem("The issuing tenant's signing key is not a valid PKCS#8 RSA private key.", statusCode: 500);
            }

            // The record stores the expiry as a DateTime and the final entitlement map as JSON, so
            // the listing endpoint can reproduce what was signed.
            db.SelfLicenseRecords.Add(new SelfLicenseRecord
            {
                LicenseId = doc.LicenseId,
                Licensee = doc.Licensee,
                Edition = edition,
                Tier = string.IsNullOrWhiteSpace(req.Tier) ? null : req.Tier.Trim(),
                ExpiryUtc = days.HasValue ? now.AddDays(days.Value) : null,
                EntitlementsJson = JsonSerializer.Serialize(ents),
                IssuedUtc = now,
            });
            await db.SaveChangesAsync();
            return Results.Ok(new
            {
                licenseId = doc.LicenseId,
                licensee = doc.Licensee,
                tier = doc.Tier,
                product = doc.Product,
                expiryUtc = doc.ExpiryUtc,
                entitlements = ents,
                license = signed.ToJson(),
            });
        }

        internal static async Task<IResult> ListSelfLicensesAsync(HttpContext ctx, ValvoriaDbContext db, int? limit)
        {
            if (RequireOperator(ctx) is { } denied) return denied;
            // Example: limit 5000 gives 1000, limit 20 gives 20, and a null, zero or negative
            // limit gives 100.
            var take = limit is int requested && requested > 0 ? Math.Min(requested, 1000) : 100;
            var rows = await db.SelfLicenseRecords
                .OrderByDescending(r => r.IssuedUtc)
                .Take(take)
                .ToListAsync();
            return Results.Ok(new
            {
                items = rows.Select(r => new
                {
                    id = r.Id.ToString(),
                    licenseId = r.LicenseId,
                    licensee = r.Licensee,
                    edition = r.Edition,
                    tier = r.Tier,
                    expiryUtc = r.ExpiryUtc?.ToString("O"),
                    entitlements = string.IsNullOrEmpty(r.EntitlementsJson)
                        ? new Dictionary<string, string>()
                        : JsonSerializer.Deserialize<Dictionary<string, string>>(r.EntitlementsJson) ?? new Dictionary<string, string>(),
                    issuedUtc = r.IssuedUtc.ToString("O"),
                }),
            });
        }

        // --- Customer portal --------------------------------------------------------
        // The portal token arrives as ?token= or X-Portal-Token; a valid token
        // scopes the context to the token's tenant and yields the customer email.
        internal static (bool Ok, string Email) AuthenticatePortal(HttpContext ctx, ValvoriaDbContext db)
        {
            // The query parameter takes precedence; the header is read only when the query value
            // is empty.
            var token = ctx.Request.Query["token"].ToString();
            if (string.IsNullOrEmpty(token))
                token = ctx.Request.Headers["X-Portal-Token"].ToString();
            // With no portal secret configured every token is refused, so all portal data
            // endpoints answer 401.
            if (string.IsNullOrEmpty(portalSecret)
                || !PortalTokens.TryVerify(token, portalSecret, DateTime.UtcNow, out var email, out var tenant))
                return (false, "");
            // Setting the tenant filter here scopes every later query on this context to the
            // token's tenant, which is why each portal handler authenticates before querying
            // licenses.
            db.TenantFilter = tenant;
            return (true, email);
        }

        // Always answers 202 so the endpoint does not reveal which emails hold licenses.
        internal static async Task<IResult> RequestPortalLinkAsync(HttpContext ctx, ValvoriaDbContext db, NotificationService notify, PortalRequest req)
        {
            // The only non-202 answers depend on configuration or an empty email, never on whether
            // licenses exist.
            if (string.IsNullOrEmpty(portalSecret))
                return Results.Problem(UiMessages.Get("err.portalDisabled"), statusCode: 503);
            if (string.IsNullOrWhiteSpace(req.Email))
                return Results.BadRequest(new { error = UiMessages.Get("err.emailRequired") });
            // The tenant comes from the X-Tenant header, defaulting to "default", and scopes the
            // lookup below.
            var tenant = ctx.Request.Headers["X-Tenant"].ToString();
            if (string.IsNullOrEmpty(tenant)) tenant = "default";
            db.TenantFilter = tenant;
            // The email is trimmed and lower-cased before an exact comparison with stored contact
            // emails.
            var email = req.Email.Trim().ToLowerInvariant();
            if (await db.Licenses.AnyAsync(l => l.ContactEmail == email))
            {
                var token = PortalTokens.Issue(email, tenant, portalSecret, DateTime.UtcNow, 30);
                // Without a public URL the link is relative; a trailing slash is trimmed so the
                // path does not start with "//portal".
                var link = (string.IsNullOrEmpty(publicUrl) ? "" : publicUrl.TrimEnd('/'))
                           + "/portal?token=" + Uri.EscapeDataString(token);
                await notify.SendMagicLinkAsync(email, link);
            }
            return Results.Accepted();
        }

        internal static async Task<IResult> GetPortalLicenseKeyAsync(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            var (ok, email) = AuthenticatePortal(ctx, db);
            if (!ok) return Results.Unauthorized();
            // Matching on both id and the token's email means a customer only reaches licenses
            // listed under their own address, within the tenant set by authentication.
            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            return license is null
                ? Results.NotFound(new { error = "not_found" })
                : Results.Ok(new { id = license.Id, product = license.Product });
        }

        internal static async Task<IResult> GetPortalLicenseCoverageAsync(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            var (ok, email) = AuthenticatePortal(ctx, db);
            if (!ok) return Results.Unauthorized();
            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license is null) return Results.NotFound(new { error = "not_found" });
            var coverage = new CoverageService(db);
            // Coverage is read for the license's own tenant, folded into a coverage set, and
            // turned into one status sentence naming the product.
            var view = await coverage.ReadAsync(license.TenantId, license.Id, CancellationToken.None);
            var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
            var status = CoverageMessaging.StatusSentence(set.Grants, set.IsNotConfigured,
                new CoverageMessageOptions { Product = license.Product });
            return Results.Ok(new PortalCoverageView(status, view.SupportUntilUtc?.ToString("O")));
        }

        internal static async Task<IResult> GetPortalLicenseFileAsync(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            var (ok, email) = AuthenticatePortal(ctx, db);
            if (!ok) return Results.Unauthorized();
            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license is null) return Results.NotFound(new { error = "not_found" });
            // The signing key is resolved per tenant and product, and a missing key gives 503
            // instead of an unsigned file.
            var signingKey = await ResolveSigningKeyAsync(license.TenantId, license.Product, db);
            if (string.IsNullOrEmpty(signingKey))
                return Results.Problem(UiMessages.Get("err.fileUnavailable"), statusCode: 503);
            // The file is signed anew from the stored license on each request, not read from a
            // stored copy.
            var signed = LicenseSigner.Sign(ToWireLicense(license), signingKey);
            return Results.Content(signed.ToJson(), "application/json");
        }

        internal static async Task<IResult> GetPortalLicenseCreditsAsync(HttpContext ctx, ValvoriaDbContext db, CreditService credits, string id)
        {
            var (ok, email) = AuthenticatePortal(ctx, db);
            if (!ok) return Results.Unauthorized();
            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license is null) return Results.NotFound(new { error = "not_found" });
            // One timestamp is taken so that every pool's balance is computed at the same instant.
            var now = DateTime.UtcNow;
            // Pools are listed oldest first, and each balance is awaited one at a time.
            var pools = await db.CreditPools
                .Where(p => p.LicenseId == license.Id)
                .OrderBy(p => p.CreatedAt)
                .ToListAsync();
            var views = new List<object>(pools.Count);
            foreach (var pool in pools)
            {
                views.Add(new
                {
                    id = pool.Id.ToString(),
                    name = pool.Name,
                    unit = pool.Unit,
                    balance = await credits.EffectiveBalanceAsync(pool, now),
                    overagePolicy = pool.OveragePolicy,
                    resetCadence = pool.ResetCadence,
                    lowThreshold = pool.LowThreshold,
                    expiryUtc = pool.ExpiryUtc?.ToString("O"),
                });
            }
            return Results.Ok(new { licenseId = license.Id, pools = views });
        }

        internal static async Task<IResult> ClaimPortalFreeSeatAsync(HttpContext ctx, ValvoriaDbContext db, string id, PortalFreeSeatRequest req, ActivationService svc)
        {
            var (ok, email) = AuthenticatePortal(ctx, db);
            if (!ok) return Results.Unauthorized();
            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license is null) return Results.NotFound(new { error = "not_found" });
            // The license is checked before the machine id, so an unknown license yields 404 even
            // when the machine id is blank.
            if (string.IsNullOrWhiteSpace(req.MachineId))
                return Results.BadRequest(new { error = UiMessages.Get("err.machineIdRequired") });
            // The route id and the license's product are passed on; the route id equals the found
            // license's id because of the query above.
            var token = await svc.FreeSeatAsync(id, req.MachineId, license.Product);
            return Results.Ok(new { token, licenseId = id, machineId = req.MachineId });
        }

        /// <summary>
        /// The page takes no token and renders from the brand, the self-license state and the
        /// current UTC time.
        /// </summary>
        internal static IResult GetPortalPage(SelfLicenseHolder self) =>
            Results.Content(PortalPage.Render(brand, self.State, DateTime.UtcNow), "text/html");
}
