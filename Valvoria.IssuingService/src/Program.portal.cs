/*
 * Serves the self-service licence portal: a caller asks for a magic link by e-mail, receives a
 * signed token bound to that address and a tenant, and presents it on later calls by query or
 * header. Each token-based route first runs TryPortalPrincipal, which verifies the token and sets
 * the tenant filter on the shared database context before any licence query runs. Licence lookups
 * then match both the requested id and the token's e-mail. Coverage, signed licence files, credit
 * balances and seat release are built from that licence through the injected services, while the
 * notification log listing uses a team capability check instead of a portal token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria.Signing;

public partial class Program
{
    private sealed partial class PortalRoutes
    {
        /// Reads the portal token from the `token` query value or the
        /// X-Portal-Token header and scopes the context to its tenant.
        internal (bool Ok, string Email) TryPortalPrincipal(HttpContext ctx, ValvoriaDbContext db)
        {
            // The query value wins; the header is read only when the query value is missing or
            // empty.
            var token = ctx.Request.Query["token"].ToString();
            if (string.IsNullOrEmpty(token))
                token = ctx.Request.Headers["X-Portal-Token"].ToString();
            // An empty portalSecret turns the portal off, so every token is rejected; verification
            // is checked against the current UTC time.
            if (string.IsNullOrEmpty(portalSecret) || !PortalTokens.TryVerify(token, portalSecret, DateTime.UtcNow, out var email, out var tenant))
                return (false, "");
            // Mutates the caller's context, so callers must run this before any licence query for
            // the filter to apply.
            db.TenantFilter = tenant;
            return (true, email);
        }

        /// Sends a magic link only when a licence exists for the address; the
        /// answer is always 202 so the endpoint does not reveal which e-mails are known.
        internal async Task<IResult> RequestMagicLinkAsync(HttpContext ctx, ValvoriaDbContext db, NotificationService notify, PortalRequest req)
        {
            // Portal-off is reported as 503 before the e-mail is even checked.
            if (string.IsNullOrEmpty(portalSecret))
                return Results.Problem(UiMessages.Get("err.portalDisabled"), statusCode: 503);
            if (string.IsNullOrWhiteSpace(req.Email))
                return Results.BadRequest(new { error = UiMessages.Get("err.emailRequired") });

            // This route has no token yet, so the tenant comes from the X-Tenant header and falls
            // back to "default".
            var tenant = ctx.Request.Headers["X-Tenant"].ToString();
            if (string.IsNullOrEmpty(tenant))
                tenant = "default";
            db.TenantFilter = tenant;

            var email = req.Email.Trim().ToLowerInvariant();
            var known = await db.Licenses.AnyAsync(l => l.ContactEmail == email);
            if (known)
            {
                // The token carries the normalised e-mail and the tenant, which TryPortalPrincipal
                // later returns.
                var token = PortalTokens.Issue(email, tenant, portalSecret, DateTime.UtcNow, 30);
                // With no publicUrl the link is relative ("/portal?token=..."); trailing slashes
                // are trimmed so a base ending in '/' does not give "//portal", and the token is
                // escaped for use in a query string.
                var link = (string.IsNullOrEmpty(publicUrl) ? "" : publicUrl.TrimEnd('/')) + "/portal?token=" + Uri.EscapeDataString(token);
                await notify.SendMagicLinkAsync(email, link);
            }
            // Known and unknown addresses get the same 202.
            return Results.Accepted();
        }

        internal async Task<IResult> GetLicenseAsync(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            var (ok, email) = TryPortalPrincipal(ctx, db);
            if (!ok)
                return Results.Unauthorized();

            // Requiring both id and contact e-mail means another holder's licence looks the same
            // as a missing one: 404.
            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            return license == null
                ? Results.NotFound(new { error = "not_found" })
                : Results.Ok(new { id = license.Id, product = license.Product });
        }

        internal async Task<IResult> GetCoverageAsync(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            var (ok, email) = TryPortalPrincipal(ctx, db);
            if (!ok)
                return Results.Unauthorized();

            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license == null)
                return Results.NotFound(new { error = "not_found" });

            var coverage = new CoverageService(db);
            // No cancellation token is passed through.
            var view = await coverage.ReadAsync(license.TenantId, license.Id, default);
            var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
            var status = CoverageMessaging.StatusSentence(set.Grants, set.IsNotConfigured, new CoverageMessageOptions { Product = license.Product });
            var supportUntil = view.SupportUntilUtc;
            // Support end is sent as an ISO 8601 round-trip string, or null when unset.
            return Results.Ok(new PortalCoverageView(status, supportUntil.HasValue ? supportUntil.GetValueOrDefault().ToString("O") : null));
        }

        internal async Task<IResult> DownloadLicenseFileAsync(HttpContext ctx, ValvoriaDbContext db, SelfLicenseHolder self, string id)
        {
            var (ok, email) = TryPortalPrincipal(ctx, db);
            if (!ok)
                return Results.Unauthorized();
            // Checked before the licence lookup, so on community edition every caller gets 402
            // regardless of the id.
            if (self.State.IsCommunityEdition(DateTime.UtcNow))
                return Results.Json(new { error = "offline_unavailable" }, statusCode: 402);

            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license == null)
                return Results.NotFound(new { error = "not_found" });

            // The key is chosen per tenant and product; an empty result means no file can be
            // signed, reported as 503.
            var signingKey = await LoadSigningKeyAsync(license.TenantId, license.Product, db);
            if (string.IsNullOrEmpty(signingKey))
                return Results.Problem(UiMessages.Get("err.fileUnavailable"), statusCode: 503);

            var document = LicenseSigner.Sign(BuildLicensePayload(license), signingKey);
            return Results.Content(document.ToJson(), "application/json");
        }

        internal async Task<IResult> GetCreditsAsync(HttpContext ctx, ValvoriaDbContext db, CreditService credits, string id)
        {
            var (ok, email) = TryPortalPrincipal(ctx, db);
            if (!ok)
                return Results.Unauthorized();

            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license == null)
                return Results.NotFound(new { error = "not_found" });

            var now = DateTime.UtcNow;
            // Pools are listed oldest first.
            var pools = await db.CreditPools
                .Where(p => p.LicenseId == license.Id)
                .OrderBy(p => p.CreatedAt)
                .ToListAsync();

            var views = new List<object>(pools.Count);
            foreach (var pool in pools)
            {
                // Balances are fetched one pool at a time, all with the same now, so every balance
                // in the reply refers to one instant.
                var balance = await credits.EffectiveBalanceAsync(pool, now);
                views.Add(new
                {
                    id = pool.Id.ToString(),
                    name = pool.Name,
                    unit = pool.Unit,
                    balance,
                    overagePolicy = pool.OveragePolicy,
                    resetCadence = pool.ResetCadence,
                    lowThreshold = pool.LowThreshold,
                    expiryUtc = pool.ExpiryUtc.HasValue ? pool.ExpiryUtc.GetValueOrDefault().ToString("O") : null,
                });
            }
            return Results.Ok(new { licenseId = license.Id, pools = views });
        }

        internal async Task<IResult> FreeSeatAsync(HttpContext ctx, ValvoriaDbContext db, string id, PortalFreeSeatRequest req, ActivationService svc)
        {
            var (ok, email) = TryPortalPrincipal(ctx, db);
            if (!ok)
                return Results.Unauthorized();

            var license = await db.Licenses.FirstOrDefaultAsync(x => x.Id == id && x.ContactEmail == email);
            if (license == null)
                return Results.NotFound(new { error = "not_found" });
            // Ownership is checked first, so an unknown licence gives 404 even when the machine id
            // is also blank.
            if (string.IsNullOrWhiteSpace(req.MachineId))
                return Results.BadRequest(new { error = UiMessages.Get("err.machineIdRequired") });

            // The service's status is returned as is, echoed with the licence and machine ids.
            var status = await svc.FreeSeatAsync(id, req.MachineId, license.Product);
            return Results.Ok(new { status, licenseId = id, machineId = req.MachineId });
        }

        /// <summary>
        /// Needs no token; the page is rendered from the brand and the self-licence state at the
        /// current time.
        /// </summary>
        internal IResult RenderPortal(SelfLicenseHolder self) =>
            Results.Content(PortalPage.Render(brand, self.State, DateTime.UtcNow), "text/html");

        internal async Task<IResult> ListNotificationsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string license, int? limit)
        {
            // Staff authorisation with Read capability, not a portal token; a non-null result is
            // returned unchanged.
            var (denied, _) = await AuthorizeAsync(ctx, Capability.Read, team, db);
            if (denied != null)
                return denied;

            // Null, zero or negative limits give 100; 50 stays 50; 5000 is capped to 1000.
            var take = limit is > 0 ? Math.Min(limit.Value, 1000) : 100;
            var query = db.NotificationLogs.AsQueryable();
            // An empty license value lists logs for every licence.
            if (!string.IsNullOrEmpty(license))
                query = query.Where(x => x.LicenseId == license);

            // Newest entries first, with ids and times turned into strings for the reply.
            var items = await query
                .OrderByDescending(x => x.At)
                .Take(take)
                .Select(x => new { id = x.Id.ToString(), licenseId = x.LicenseId, kind = x.Kind, at = x.At.ToString("O") })
                .ToListAsync();
            return Results.Ok(new { items });
        }
    }
}
