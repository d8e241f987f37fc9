/*
 * Admin API handlers for tenant event webhooks and their delivery log, system-admin rotation of a
 * tenant's fulfilment secret and import of its signing key, license issuance and listing, and the
 * billing profile. Most handlers start with RequireCap, which yields either a ready deny result to
 * return at once or the caller's identity, whose TenantId scopes the rest of the work; the two
 * system-admin handlers use RequireSysAdmin and take the tenant id from the route instead. Changes
 * go through the shared EF context and are written by one SaveChangesAsync, with audit entries
 * recorded after that save. IssueLicense runs a fixed order: authorise, check the request,
 * allocate a serial, check credits, build and sign the license, save it, then attach the
 * fulfilment payload.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvoria.Licensing;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria.Signing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService;

public partial class Program
{
    private sealed partial class AdminEndpoints
    {
        internal async Task<IResult> SetEventWebhook(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, SetEventWebhookRequest req)
        {
            var (deny, who) = await RequireCap(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            if (string.IsNullOrWhiteSpace(req.Url) ||
                !Uri.TryCreate(req.Url.Trim(), UriKind.Absolute, out var uri) ||
                (uri.Scheme != "https" && uri.Scheme != "http"))
                return Results.BadRequest(new { error = "url must be an absolute http(s) URL." });
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who!.TenantId);
            if (t is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.tenantNotFoundGeneric") });
            // Delivery requires a plan with event webhooks enabled.
            var plan = await Program.GetTenantPlanAsync(who!.TenantId, db);
            if (plan is not null && !plan.EventWebhooksEnabled)
                return Results.Json(new { error = "Outbound event webhooks are not available on your plan. Upgrade to enable delivery." }, statusCode: 402);
            t.EventWebhookUrl = uri.ToString();
            // An existing secret is kept across URL changes; a new one is made only on the first
            // set or when RotateSecret is true.
            if (req.RotateSecret || string.IsNullOrEmpty(t.EventWebhookSecret))
                t.EventWebhookSecret = Program.NewWebhookSecret();
            await db.SaveChangesAsync();
            // Only the host goes into the audit detail, not the full URL or the secret.
            await audit.RecordAsync(who!, "event-webhook.set", detail: uri.Host);
            return Results.Ok(new { url = t.EventWebhookUrl, secret = t.EventWebhookSecret });
        }

        internal async Task<IResult> GetEventWebhook(HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            var (deny, who) = await RequireCap(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who!.TenantId);
            if (t is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.tenantNotFoundGeneric") });
            // enabled follows from the URL alone, so after DisableEventWebhook this reports
            // enabled false but hasSecret still true.
            return Results.Ok(new { url = t.EventWebhookUrl, hasSecret = !string.IsNullOrEmpty(t.EventWebhookSecret), enabled = !string.IsNullOrEmpty(t.EventWebhookUrl) });
        }

        internal async Task<IResult> ListEventDeliveries(HttpContext ctx, TeamService team, ValvoriaDbContext db, int? limit, string? status)
        {
            var (deny, who) = await RequireCap(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            // A missing limit means 100, and the value is held to 1..500, e.g. 0 becomes 1 and
            // 9999 becomes 500.
            var take = Math.Clamp(limit ?? 100, 1, 500);
            // EF cannot translate the typed-enum ToString() in a query (it compares
            // the stored value). Fetch the most-recent window bounded to the row
            // budget — status counts (pending/failed) live in recent history in
            // practice — then project + apply the optional status filter in memory.
            var fetchCap = Math.Min(5000, take * 20);
            var window = await db.EventDeliveries.AsNoTracking()
                .Where(x => x.TenantId == who!.TenantId)
                .OrderByDescending(x => x.CreatedAt)
                .Take(fetchCap)
                .ToListAsync();
            // Status is compared against the enum name, ignoring case; a value matching no name
            // gives an empty list.
            var items = window.Select(x => new EventDeliveryView(
                x.Id, x.TenantId, x.WebhookKind.ToString(), x.Event, x.TargetUrl, x.Status.ToString(),
                x.Attempts, x.MaxAttempts, x.NextAttemptAt, x.LastAttemptAt, x.LastResponseStatus,
                x.LastError, x.DeliveredAt, x.CreatedAt))
                .Where(x => status is null || string.Equals(x.Status, status, StringComparison.OrdinalIgnoreCase))
                .Take(take)
                .ToList();
            return Results.Ok(new { items });
        }

        internal async Task<IResult> DisableEventWebhook(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db)
        {
            var (deny, who) = await RequireCap(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who!.TenantId);
            if (t is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.tenantNotFoundGeneric") });
            // Only the URL is cleared; the secret stays, so a later SetEventWebhook without
            // RotateSecret reuses it.
            t.EventWebhookUrl = null;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who!, "event-webhook.disable");
            return Results.Ok(new { disabled = true });
        }

        /// <summary>
        /// Replaces the fulfilment WebhookSecret, a separate field from EventWebhookSecret, and
        /// returns it with the slug-based endpoint path it applies to.
        /// </summary>
        internal async Task<IResult> RotateFulfilmentSecret(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            var authFail = RequireSysAdmin(ctx);
            if (authFail is not null) return authFail;
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
            if (t is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.tenantNotFound", id) });
            t.WebhookSecret = Program.NewWebhookSecret();
            await db.SaveChangesAsync();
            return Results.Ok(new { id = t.Id, secret = t.WebhookSecret, endpoint = "/webhooks/fulfill/" + t.Slug });
        }

        /// <summary>
        /// Either derives the public key from a supplied PKCS#8 key or generates a new pair; both
        /// paths store the private key protected with kek and overwrite any earlier key.
        /// </summary>
        internal async Task<IResult> ImportSigningKey(HttpContext ctx, ValvoriaDbContext db, string id, ImportSigningKeyRequest req)
        {
            var authFail = RequireSysAdmin(ctx);
            if (authFail is not null) return authFail;
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
            if (t is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.tenantNotFound", id) });
            string pub;
            string enc;
            if (!string.IsNullOrWhiteSpace(req.PrivateKeyPkcs8Base64))
            {
                // The public key is derived first, so a key that fails to parse returns 400 before
                // anything is protected or stored.
                try { pub = TenantSigning.PublicFromPrivate(req.PrivateKeyPkcs8Base64); }
                catch { return Results.BadRequest(new { error = "privateKeyPkcs8Base64 is not a valid RSA PKCS#8 key." }); }
                enc = TenantSigning.Protect(req.PrivateKeyPkcs8Base64, kek);
            }
            else
            {
                (pub, enc) = TenantSigning.Generate(kek);
            }
            t.SigningKeyEnc = enc;
            t.SigningPublicKey = pub;
            await db.SaveChangesAsync();
            return Results.Ok(new { id = t.Id, publicKey = pub });
        }

        internal async Task<IResult> IssueLicense(HttpContext ctx, TeamService team, AuditService audit, CreateLicenseRequest req, ValvoriaDbContext db, SelfLicenseHolder self, CreditService credits)
        {
            // Returns null when the license has no revocation endpoint. Otherwise an "inline:"
            // endpoint gets no check interval and any other gets "7d", and an ephemeral license
            // falls back to "block" while others fall back to "allow".
            PublicView? RevocationLinks(License issued, string productName) => string.IsNullOrEmpty(issued.RevocationEndpoint) ? null :
                new PublicView(issued.Id, new RevocationList(productName, [], DateTime.MinValue, DateTime.MinValue, null)
                {
                    Version = 2,
                    Endpoint = issued.RevocationEndpoint,
                    Ephemeral = issued.EphemeralValidation,
                    CheckInterval = issued.RevocationEndpoint.StartsWith("inline:") ? null : "7d",
                    Fallback = issued.EphemeralValidation ? "block" : "allow"
                }, new ManifestView(issued.Id, productName, [], EntitlementManifest.IssuingVault));
            var (deny, who) = await RequireCap(ctx, Capability.Issue, team, db);
            if (deny is not null) return deny;
            if (req.FileId is not null)
            {
                // The pairing must belong to the caller's tenant; one from another tenant gets the
                // same 404 as an unknown id.
                var pairingRecord = await db.VaultPairings.AsNoTracking().AnyAsync(p => p.FileId == req.FileId && p.TenantId == who!.TenantId);
                if (!pairingRecord) return Results.NotFound(new { error = Resources.UiMessages.Format("err.pairing.unknown", req.FileId) });
            }
            var apiKey = GetApiKey(ctx);
            // When the request carries an API key, it must equal the product name, ignoring case,
            // or the call gets 403.
            if (apiKey is not null && !string.Equals(apiKey, req.Product, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = Resources.UiMessages.Get("err.digitalLicenseForbidden") }, statusCode: 403);
            if (req.Product.Equals(DigitalLicenseVocabulary.Product, StringComparison.OrdinalIgnoreCase))
            {
                var digitalErrors = DigitalLicenseValidator.Validate(req.Licensee, req.Features, req.Limits);
                if (digitalErrors.Count > 0) return Results.BadRequest(new { error = string.Join(" ", digitalErrors) });
            }
            // The next serial is one past the highest existing serial for this product name; with
            // no rows the maximum is null, giving 0 and then serial 1.
            var last = await db.Licenses.AsNoTracking().Where(l => l.Product == req.Product).MaxAsync(l => (int?)l.Serial) ?? 0;
            var id = LicenseIds.FormatWithCheck(req.Product, last + 1);
            // The id is already formatted before the product is confirmed to exist in the caller's
            // tenant.
            var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Name == req.Product && x.TenantId == who!.TenantId);
            if (product is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.productNotFound", req.Product) });
            var tenant = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who!.TenantId);
            if (tenant is null) return Results.NotFound(new { error = Valvoria.IssuingService.Resources.UiMessages.Get("err.tenantNotFoundGeneric") });
            // Beta issuance is covered by the beta trial's free invite quota; a
            // non-beta issuance draws from the shared credit pool and is blocked
            // (402) when none remain. Beta keys are capped in lifetime.
            var isBetaIssue = tenant.HasActiveBetaTrial(who!.UserId);
            // A beta issue may not expire more than BetaMaxDays ahead; a beta license with no
            // expiry is not rejected here.
            if (isBetaIssue && req.ExpiresAt is not null && (req.ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalDays > Program.BetaMaxDays)
                return Results.BadRequest(new { error = Valvoria.IssuingService.Resources.UiMessages.Format("err.betaMaxDays", Program.BetaMaxDays) });
            // Credits are only checked here, before anything is written; they are consumed just
            // before the save.
            if (!isBetaIssue && !await credits.CanIssueAsync(who!.TenantId))
                return Results.Json(new { error = Resources.UiMessages.Get("err.noCreditsSelf"), code = "no_credits" }, statusCode: 402);
            // Ephemeral validation only where the project has it enabled.
            var proj = (req.Project ?? "default").Trim();
            if (proj.Length == 0) proj = "default";
            // This overwrites the request's own flag, and the license below reads the overwritten
            // value.
            if (!await LicenseDefaults.IsEphemeralOnAsync(db, who!.TenantId, product.Id, proj))
                req.EphemeralValidation = false;
            var endpoint = await EncryptionKeys.BuildRevocationEndpointAsync(db, tenant, id, req.ExpiresAt);
            var license = new License
            {
                Id = id, Product = req.Product, Tier = req.Tier, Seats = req.Seats, ExpiresAt = req.ExpiresAt,
                IssuedAt = DateTime.UtcNow, Licensee = req.Licensee, Serial = last + 1,
                Features = req.Features is null ? null : JsonSerializer.Serialize(req.Features),
                Limits = req.Limits is null ? null : JsonSerializer.Serialize(req.Limits),
                TimeAnchor = req.TimeAnchor,
                Audience = string.IsNullOrWhiteSpace(req.Audience) ? null : req.Audience.Trim(),
                CustomFields = RequestNormalizer.NormalizeCustomFields(req.CustomFields),
                IssuedByEmail = who!.Email,
                ExpiryPolicy = req.ExpiryPolicy is ExpiryPolicy.None ? null : req.ExpiryPolicy,
                BetaInviteId = isBetaIssue && req.Licensee is { Length: > 0 } bil ? who.UserId + ":" + bil : null,
                PairingFileId = req.FileId,
                RevocationEndpoint = endpoint.Url,
                EphemeralValidation = req.EphemeralValidation,
                EncryptionPublicKey = endpoint.PublicKey,
                Project = proj
            };
            // The digest is looked up by the newly formatted license id.
            var digest = await db.LicenseDigests.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            // Edited entitlements require a digest that covers them.
            if ((req.Features is not null || req.Limits is not null) &&
                !DigestEntitlements.CoversEditedEntitlements(digest, req.Features, req.Limits))
                return Results.Conflict(new { error = Resources.UiMessages.Get("err.entitlementsRequireDigest") });
            license.DigestSignature = digest?.Signature;
            license.DigestDom = digest?.DOM;
            license.DigestHolder = who?.Email;
            // Both stamping calls run before SignForTenant, so whatever they set on the license is
            // present when it is signed.
            LicenseLinker.StampRevocation(license);
            self.Stamp(license);
            string token;
            try
            {
                // Any signing failure becomes 503; nothing has been saved by this point, and no
                // credit has been consumed.
                token = TenantSigning.SignForTenant(license, tenant, kek);
            }
            catch (Exception)
            {
                return Results.Problem(detail: Valvoria.IssuingService.Resources.UiMessages.Get("err.signerKeyConfigured"), statusCode: 503);
            }
            // Tenant webhooks configuration (optional)
            var tenant2 = await db.Tenants.FirstOrDefaultAsync(t => t.Id == who!.TenantId);
            // Webhook URL and secret sent with the request overwrite the tenant's fulfilment
            // webhook settings and are written by the same save as the license.
            if (req.WebhookUrl is not null && tenant2 is not null) tenant2.WebhookUrl = req.WebhookUrl;
            if (req.WebhookSecret is not null && tenant2 is not null) tenant2.WebhookSecret = req.WebhookSecret;
            db.Licenses.Add(license);
            // Consume the credit for a non-beta issuance (beta is covered by the
            // invite's free quota).
            if (!isBetaIssue) await credits.ConsumeAsync(who!.TenantId);
            // The license row, tenant changes and whatever ConsumeAsync left in the context are
            // written together here.
            await db.SaveChangesAsync();
            // Attaching the fulfilment payload never undoes the issuance above;
            // an oversized response is answered with 413.
            var tenantForFulfilment = tenant2 ?? await db.Tenants.FirstOrDefaultAsync(t => t.Id == who!.TenantId);
            // The header keys come from localized resources, and the issue date is formatted as
            // yyyy-MM-dd. The first callback builds the success answer; the second wraps an
            // oversized response in a 413 using web (camelCase) JSON settings.
            return await TryAttachFulfilmentAsync(db, tenantForFulfilment, who!, id, req.Fulfilment,
                new Dictionary<string, string>
                {
                    [Valvoria.IssuingService.Resources.UiMessages.Get("err.headerLicenseId")] = license.Id,
                    [Valvoria.IssuingService.Resources.UiMessages.Get("err.headerProduct")] = license.Product,
                    [Valvoria.IssuingService.Resources.UiMessages.Get("err.headerLicensee")] = license.Licensee ?? "",
                    [Valvoria.IssuingService.Resources.UiMessages.Get("err.headerIssuedAt")] = license.IssuedAt.ToString("yyyy-MM-dd")
                },
                async artifact =>
                {
                    // The audit entry and the response token are produced only on this path; the
                    // 413 callback returns just the response it is given.
                    await audit.RecordAsync(who!, "license.issue", license.Id, detail: license.Product + " / " + license.Tier);
                    var revocation = RevocationLinks(license, product.Name);
                    return Results.Ok(new IssueResponse(license.Id, token, revocation, artifact));
                },
                response => Results.Json(response, new JsonSerializerOptions(JsonSerializerDefaults.Web), statusCode: 413));
        }

        /// <summary>
        /// Filters are composed on one query and run together; each optional filter is skipped when
        /// its argument is blank or missing.
        /// </summary>
        internal async Task<IResult> ListLicenses(HttpContext ctx, TeamService team, string? product, ValvoriaDbContext db, string? q, string? status, string? tier,
            string? reseller, int? expiringWithinDays, string? sort, int? page, int? pageSize)
        {
            var (deny, _) = await RequireCap(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            var now = DateTime.UtcNow;
            var baseSet = !string.IsNullOrEmpty(product) ? db.Licenses.Where(l => l.Product == product) : db.Licenses;
            var q1 = baseSet.AsQueryable();
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Search is a lowercase substring match over licensee, id, issuer email and
                // project, with nulls treated as empty.
                var s = q.Trim().ToLower();
                q1 = q1.Where(l =>
                    (l.Licensee ?? "").ToLower().Contains(s) ||
                    l.Id.ToLower().Contains(s) ||
                    (l.IssuedByEmail ?? "").ToLower().Contains(s) ||
                    (l.Project ?? "").ToLower().Contains(s));
            }
            if (!string.IsNullOrWhiteSpace(status))
            {
                // An unrecognised status adds no filter. "valid" includes licenses with no expiry;
                // "expired" and "valid" both leave out revoked licenses.
                switch (status)
                {
                    case "valid": q1 = q1.Where(l => !l.Revoked && (l.ExpiresAt == null || l.ExpiresAt > now)); break;
                    case "expired": q1 = q1.Where(l => !l.Revoked && l.ExpiresAt != null && l.ExpiresAt <= now); break;
                    case "revoked": q1 = q1.Where(l => l.Revoked); break;
                }
            }
            if (!string.IsNullOrWhiteSpace(tier)) q1 = q1.Where(l => l.Tier == tier);
            if (!string.IsNullOrWhiteSpace(reseller))
            {
                // A reseller matches by exact id or by a case-insensitive name substring; the
                // matching ids then filter the licenses.
                var resellers = await db.Resellers.AsNoTracking()
                    .Where(r => r.Id == reseller || r.Name.ToLower().Contains(reseller.ToLower()))
                    .Select(r => r.Id).ToListAsync();
                q1 = q1.Where(l => l.ResellerId != null && resellers.Contains(l.ResellerId));
            }
            // For 30 the window is (now, now + 30 days]: revoked, non-expiring and already expired
            // licenses are left out. Zero or a negative value adds no filter.
            if (expiringWithinDays.HasValue && expiringWithinDays.Value > 0)
            {
                var horizon = now.AddDays(expiringWithinDays.Value);
                q1 = q1.Where(l => !l.Revoked && l.ExpiresAt != null && l.ExpiresAt > now && l.ExpiresAt <= horizon);
            }

            // Ties break by serial so the order is deterministic.
            IOrderedQueryable<License> ordered = sort switch
            {
                "createdAt.asc" => q1.OrderBy(l => l.IssuedAt).ThenBy(l => l.Serial),
                "expiresAt.desc" => q1.OrderByDescending(l => l.ExpiresAt).ThenByDescending(l => l.Serial),
                "expiresAt.asc" => q1.OrderBy(l => l.ExpiresAt).ThenByDescending(l => l.Serial),
                _ =>
                    // createdAt.desc (default).
                    q1.OrderByDescending(l => l.IssuedAt).ThenByDescending(l => l.Serial)
            };

            // The overall match count is reported in X-Total-Count.
            var totalCount = await q1.CountAsync();
            // Page is at least 1 and page size is held to 1..1000 with 50 as default; page 3 of
            // size 50 skips 100 rows.
            var p = Math.Max(1, page ?? 1);
            var ps = Math.Clamp(pageSize ?? 50, 1, 1000);
            var licenses = await ordered.Skip((p - 1) * ps).Take(ps).ToListAsync();

            ctx.Response.Headers["X-Total-Count"] = totalCount.ToString();
            return Results.Ok(licenses.Select(l => new AdminLicenseView(
                l.Id, l.Product, l.Tier, l.Licensee, l.ExpiresAt, l.Revoked, l.Seats, l.IssuedAt,
                l.Features is null ? null : JsonSerializer.Deserialize<Dictionary<string, int>>(l.Features),
                l.Limits is null ? null : JsonSerializer.Deserialize<Dictionary<string, int>>(l.Limits),
                l.TimeAnchor, l.Serial)).ToArray());
        }

        internal async Task<IResult> GetBillingProfile(HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            var (deny, who) = await RequireCap(ctx, Capability.Read, team, db);
            if (deny is not null) return deny;
            var tenant = await db.Tenants.AsNoTracking().FirstOrDefaultAsync(t => t.Id == who!.TenantId);
            // A missing tenant gives a bare 404 with no error body, unlike the other handlers
            // here.
            if (tenant is null) return Results.NotFound();
            var cancellation = Program.GetCancellation(tenant);
            return Results.Ok(new BillingProfile(
                tenant.Name,
                tenant.Plan.ToString(),
                cancellation));
        }
    }
}
