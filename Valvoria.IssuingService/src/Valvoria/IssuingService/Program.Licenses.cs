/*
 * Serves the HTTP handlers for tenant signing keys and licences: key rotation, public-key lookup,
 * issuing, reading, exporting, revoking, bulk edits, transfers and the signed revocation list.
 * Each handler first calls an authorization helper (RequireOperator, or RequireCapabilityAsync
 * with Read, Write or Manage) and returns any denial result unchanged. On success the helper
 * yields the caller, whose TenantId scopes the later queries. Handlers share the request's
 * ValvoriaDbContext. In the single-licence handlers, changes are saved before audit entries and
 * alerts are written. Bulk and transfer work is delegated to services whose status results are
 * mapped to HTTP responses.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvoria.Licensing;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria.Signing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
        internal static async Task<IResult> RotateSigningKeyAsync(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            // Key rotation is gated by operator access rather than a capability, and the tenant
            // comes from the route id, not from the caller.
            var authFail = RequireOperator(ctx);
            if (authFail is not null) return authFail;
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
            if (t is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.tenantNotFound", id) });
            // Both halves of the new pair are written before the single SaveChangesAsync, so the
            // stored public key and encrypted private key stay matched; only the public key is
            // returned.
            var (pub, enc) = TenantSigning.Generate(kek);
            t.SigningKeyEnc = enc;
            t.SigningPublicKey = pub;
            await db.SaveChangesAsync();
            return Results.Ok(new { id = t.Id, publicKey = pub });
        }

        internal static async Task<IResult> GetPublicKeyAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            // A missing tenant row or an unset key still yields 200, with a null publicKey.
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who!.TenantId);
            return Results.Ok(new { publicKey = t?.SigningPublicKey });
        }

        internal static async Task<IResult> CreateLicenseAsync(HttpContext ctx, TeamService team, AuditService audit, CreateLicenseRequest req, ValvoriaDbContext db, SelfLicenseHolder self, CreditService credits)
        {
            // The checks run in order: capability, product, instance state, cap, expiry. Only
            // after all of them pass is anything written.
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Write, team, db);
            if (deny is not null) return deny;
            var id = LicenseKey.Generate("LIC-", 10);
            // The product must match both the slug and the caller's tenant, so a slug owned by
            // another tenant gives 404.
            var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Slug == req.Product && x.TenantId == who!.TenantId);
            if (product is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.productNotFound", req.Product) });
            // A self-licensed instance is read-only in its grace period and issues up to its
            // edition's active-licence cap.
            var now = DateTime.UtcNow;
            if (self.State.WritesBlocked(now))
                return Results.Json(new { error = "This Valvoria instance is read-only while its license is in the grace period. " + self.State.Message }, statusCode: 402);
            // Active means not revoked and either without expiry or expiring after now.
            // IgnoreQueryFilters drops any global query filters from this count. With a cap of 100
            // and 100 active licences, 100 >= 100 refuses the request.
            if (self.State.EffectiveMaxActiveLicenses(now) is long maxActive &&
                await db.Licenses.IgnoreQueryFilters().CountAsync(l => !l.Revoked && (l.ExpiryUtc == null || l.ExpiryUtc > now)) >= maxActive)
                return Results.Json(new { error = $"This Valvoria instance's license allows up to {maxActive} active licenses. Upgrade your Valvoria edition to issue more." }, statusCode: 402);
            // A failed parse returns 400 before any tier lookup or write.
            if (!TryParseOptionalUtc(req.ExpiryUtc, out var expiry))
                return Results.BadRequest(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.expiryInvalid") });
            // Without a tier name the product's first tier is used; entitlements come from the tier
            // unless the request sends its own.
            var tiers = db.ProductTiers.AsNoTracking().Where(t => t.TenantId == who!.TenantId && t.Product == product.Slug);
            // A blank or whitespace tier picks the oldest tier by CreatedAt; otherwise the trimmed
            // name must match exactly. No match leaves tier null rather than failing.
            var tier = string.IsNullOrWhiteSpace(req.Tier)
                ? await tiers.OrderBy(t => t.CreatedAt).FirstOrDefaultAsync()
                : await tiers.FirstOrDefaultAsync(t => t.Name == req.Tier.Trim());
            // Seats come from the request, else the tier, else 1; a tier without entitlements falls
            // back to the tier template of the same name.
            var tierName = tier?.Name ?? req.Tier?.Trim() ?? "pro";
            // Seats example: request 0 and tier 5 gives 5; request null and no tier gives 1. For
            // entitlements, the ?? chain is inside the false branch, so the template query runs
            // only when the request has none and the tier's JSON is null. A blank contact email is
            // stored as null.
            var license = new License
            {
                Id = id, TenantId = who!.TenantId, Product = product.Slug, Tier = tierName, Seats = req.Seats is > 0 ? req.Seats.Value : tier?.Seats is > 0 ? tier.Seats : 1, ExpiryUtc = expiry,
                CreatedAt = now, Licensee = req.Licensee, Trial = req.Trial,
                EntitlementsJson = req.Entitlements is { Count: > 0 } ? JsonSerializer.Serialize(req.Entitlements) : tier?.EntitlementsJson
                    ?? (await db.TierTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Name == tierName))?.EntitlementsJson,
                ContactEmail = string.IsNullOrWhiteSpace(req.ContactEmail) ? null : req.ContactEmail.Trim().ToLowerInvariant(),
                Notes = req.Notes,
                OrderRef = req.OrderRef
            };
            db.Licenses.Add(license);
            // The licence is saved before the allowance and coverage steps, which refer to it by
            // id.
            await db.SaveChangesAsync();
            await ApplyTierAllowanceAsync(license, credits, db, now, false);
            // The tier's coverage policy expands into grants. Best effort: the licence is already
            // issued, and an invalid policy leaves it without grants.
            if (!string.IsNullOrEmpty(tier?.CoveragePolicyJson) && JsonSerializer.Deserialize<CoveragePolicyInput>(tier.CoveragePolicyJson) is { } policy
                && Enum.TryParse<CoveragePreset>(policy.Preset, true, out var preset))
            {
                // Only ArgumentException from expansion or appending is swallowed; the licence and
                // audit entry are still produced.
                try
                {
                    // Each expanded grant is appended in order for the caller's tenant and the new
                    // licence id.
                    foreach (var grant in CoveragePresets.Expand(new(preset, policy.Major, policy.PeriodMonths, policy.Channel), now))
                        await new CoverageService(db).AppendGrantAsync(who.TenantId, license.Id, grant);
                }
                catch (ArgumentException) { }
            }
            // Detail reads product and tier, e.g. "app / pro".
            await audit.RecordAsync(who!, "license.issue", license.Id, detail: license.Product + " / " + license.Tier);
            // A newly issued licence has no activations, so 0 is passed instead of querying.
            return Results.Ok(LicenseAdminView(license, 0));
        }

        internal static async Task<IResult> GetLicenseAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string id)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            // The licence is looked up by id alone; activations are then counted for that id and
            // included in the view.
            var license = await db.Licenses.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id);
            if (license is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.licenseNotFound", id) });
            var activations = await db.Activations.CountAsync(a => a.LicenseId == id);
            return Results.Ok(LicenseAdminView(license, activations));
        }

        internal static async Task<IResult> GetRevocationListAsync(HttpContext ctx, TeamService team, string? product, ValvoriaDbContext db)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            // The signing key depends on tenant and product; an empty result yields 503 instead of
            // an unsigned list.
            var revKey = await ResolveSigningKeyAsync(who!.TenantId, product, db);
            if (string.IsNullOrEmpty(revKey)) return Results.Problem(Valvoria.IssuingService.Resources.UiMessages.Get("err.revListUnavailable"), statusCode: 503);
            var q = db.Licenses.Where(l => l.Revoked);
            // Without a product, every revoked licence id is included and the signer receives an
            // empty product string.
            if (!string.IsNullOrEmpty(product)) q = q.Where(l => l.Product == product);
            var ids = await q.Select(l => l.Id).ToListAsync();
            // The list is stamped with the current UTC time and returned as raw JSON content.
            var rl = RevocationListSigner.Issue(product ?? "", ids, revKey, DateTime.UtcNow);
            return Results.Content(rl.ToJson(), "application/json");
        }

        internal static async Task<IResult> ExportLicensesAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, string? product, ExportService export)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            // Product is passed through as given, including null.
            var bundle = await export.ExportAsync(product);
            return Results.Ok(bundle);
        }

        internal static async Task<IResult> BulkRevokeLicensesAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, BulkRevokeRequest req, BulkAdminService svc, AlertService alerts)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            // Null Ids become an empty array, so the service always receives a sequence.
            var results = await svc.BulkRevokeAsync(req.Ids ?? []);
            // The audit records how many ids were requested, not how many succeeded. Example: 3
            // ids with 2 "ok" results logs "3 id(s)" and raises 2 alerts.
            await audit.RecordAsync(who!, "license.bulk-revoke", detail: $"{req.Ids?.Length ?? 0} id(s)");
            foreach (var r in results.Where(r => r.Status == "ok")) await RaiseRevokedAsync(alerts, who!.TenantId, r.Id);
            return Results.Ok(results);
        }

        internal static async Task<IResult> BulkSetLicenseSeatsAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, BulkSeatsRequest req, BulkAdminService svc)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            // Each item becomes an (Id, Seats) pair; a null Items array becomes an empty sequence.
            var items = (req.Items ?? []).Select(i => (i.Id, i.Seats));
            var results = await svc.BulkSetSeatsAsync(items);
            await audit.RecordAsync(who!, "license.bulk-seats", detail: $"{req.Items?.Length ?? 0} item(s)");
            return Results.Ok(results);
        }

        internal static async Task<IResult> RevokeLicenseAsync(HttpContext ctx, TeamService team, AuditService audit, string id, ValvoriaDbContext db, AlertService alerts)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
            if (license is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.licenseNotFound", id) });
            // Revoking an already revoked licence still saves, audits and raises an alert.
            license.Revoked = true;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who!, "license.revoke", id);
            // The alert uses the licence's own TenantId.
            await RaiseRevokedAsync(alerts, license.TenantId, id);
            return Results.Ok(new { status = "revoked", id = id });
        }

        internal static async Task<IResult> TransferLicenseAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db,
            string id, TransferRequest req, TransferService svc)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            // Actor comes from the request body, else from the X-Admin-Actor header.
            var actor = !string.IsNullOrWhiteSpace(req.Actor) ? req.Actor
                      : ctx.Request.Headers["X-Admin-Actor"].ToString();
            var result = await svc.TransferAsync(id, req.ToLicensee, actor, req.Note);
            // Only a successful transfer is audited; failures return without an audit entry.
            if (result.Status == "ok")
                await audit.RecordAsync(who!, "license.transfer", id, detail: "-> " + req.ToLicensee);
            // Any status other than "ok" or "not_found" maps to 400 with the to-licensee-required
            // message.
            return result.Status switch
            {
                "ok" => Results.Ok(new TransferView(
                    result.Transfer!.Id.ToString(), result.Transfer.LicenseId, result.Transfer.FromLicensee, result.Transfer.ToLicensee,
                    result.Transfer.Actor, result.Transfer.Note, result.Transfer.At.ToString("O"))),
                "not_found" => Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.licenseNotFound", id) }),
                _ => Results.BadRequest(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.toLicenseeRequired") })
            };
        }
}
