/*
 * Serves the dashboard and platform pages, license activation and validation, self-hosted trial
 * issuance, the inbound fulfillment webhook, tenant event-webhook settings and operator key
 * management, all as static handlers reading the partial class's shared configuration fields such
 * as brand, signingKey, leaseTtlDays, webhookSecret, kek and operatorMode. Activation and
 * validation share one path: a service call, choice of the tenant's signing key, a signed lease
 * from SignedBundle and a coverage block, then ActivateOk. Tenant-scoped handlers authorize first
 * through RequireCapabilityAsync or RequireOperator and only then load and change the tenant row.
 * Changes are saved before audit records are written and before emails are sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Valvoria.Signing;
using Valvoria.Licensing;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    // Route handlers sharing the issuer's startup configuration (brand, signing material, trial settings).
        // Dashboard shell: offers the instant trial only while no self-license exists and it is unused here.
        internal static async Task<IResult> GetDashboardAsync(SelfLicenseHolder self, InstantTrialService instantTrial, ValvoriaDbContext db)
        {
            // All three must hold, so the trial offer is hidden once any self-license state
            // exists, when the service is off, or after one use on this machine.
            bool offerTrial = self.State.Status == SelfLicenseStatus.Missing && instantTrial.Enabled && !instantTrial.UsedOnThisMachine();
            // IgnoreQueryFilters bypasses the context's global query filters, so setup is needed
            // only when no team member row exists at all; in operator mode it is never needed.
            bool needsSetup = !operatorMode && !await db.TeamMembers.IgnoreQueryFilters().AnyAsync();
            // The with-expression copies BuildUiAuthMethods' result and changes only NeedsSetup.
            var html = DashboardPage.Render(brand, supabaseAuth, oauth.Has("google"), oauth.Has("github"), self.State, DateTime.UtcNow,
                BuildUiAuthMethods() with { NeedsSetup = needsSetup }, appVersion);
            return Results.Content(html, "text/html");
        }

        internal static IResult GetPlatformPage()
        {
            return Results.Content(PlatformPage.Render(brand, operatorMode, appVersion), "text/html");
        }

        internal static IResult GetBranding()
        {
            return Results.Ok(new { brand.Name, brand.Company, brand.LogoUrl, brand.Color, brand.SupportUrl });
        }

        internal static async Task<IResult> ActivateAsync(HttpContext ctx, ActivateRequest? req, ActivationService svc, AuditService audit, ValvoriaDbContext db, SelfLicenseHolder self)
        {
            // A missing or unparsable body is rejected before any service call or database work.
            if (req is null)
                return Results.BadRequest(new { error = "Request body is not valid JSON." });
            if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.MachineId))
                return Results.BadRequest(new { error = "key and machineId are required." });

            // The lease expiry handed to the service is the request time plus leaseTtlDays, so
            // with 7 days a request at noon on day 1 gives noon on day 8.
            var meta = new ActivationMeta(req.Os, req.Hostname, req.AppVersion, ClientIp(ctx), DateTime.UtcNow.AddDays(leaseTtlDays));
            var outcome = await svc.ActivateAsync(req.Key, req.MachineId, req.Product, DateTime.UtcNow, meta);
            // Only a newly created activation is audited, so repeated activations from the same
            // machine add no audit rows; the actor is recorded as a self-service viewer identified
            // by the machine id.
            if (outcome.NewActivation && outcome.License != null)
            {
                await audit.RecordAsync(new Principal(outcome.License.TenantId, "self-service", req.MachineId, TeamRole.Viewer),
                    "license.activate", outcome.License.Id, DeviceSummary(req.Os, req.Hostname, req.AppVersion), true);
            }

            // Sign with the owning tenant's key; fall back to the issuer key when no license was resolved.
            var key = outcome.License != null
                ? await ResolveSigningKeyAsync(outcome.License.TenantId, outcome.License.Product, db)
                : signingKey;
            // The coverage block is computed even when no lease was signed, and it is returned
            // alongside it.
            var (coverageToken, coverage) = await IssueCoverageBlockAsync(req, outcome, db, self);
            // SignedBundle yields null unless the outcome is "ok", a key was found and a license
            // is attached.
            return ActivateOk(outcome, SignedBundle(outcome, req.MachineId, key), coverageToken, coverage);
        }

        // Self-hosted trial: one signed trial license per work email; a repeat request re-sends the existing one.
        internal static async Task<IResult> StartSelfTrialAsync(HttpContext ctx, SelfTrialRequest req, ValvoriaDbContext db, NotificationService notify)
        {
            // CORS headers are added first so that every error response below also carries them.
            AddPublicCors(ctx);
            // Both settings must be present; a missing one gives the same 503 as a missing tier
            // row or signing key.
            if (string.IsNullOrWhiteSpace(selfLicenseTenant) || string.IsNullOrWhiteSpace(selfTrialTier))
                return Results.Json(new { error = "self-hosted trials are not enabled" }, statusCode: 503);
            if (string.IsNullOrWhiteSpace(req.Email))
                return Results.BadRequest(new { error = "email is required" });

            var email = req.Email.Trim().ToLowerInvariant();
            // The check is loose: "a@b" fails for lack of a dot, while "a.b@c" passes because the
            // dot may come before the @.
            if (email.Length < 3 || !email.Contains('@') || !email.Contains('.'))
                return Results.BadRequest(new { error = "a valid email is required" });
            var domain = email.Substring(email.LastIndexOf('@') + 1);
            if (freeEmailDomains.Contains(domain))
                return Results.BadRequest(new { error = "please use your work email — personal email providers aren't accepted for trials" });

            // The tier row comes from the configured self-license tenant and product, with global
            // query filters bypassed.
            var tierRow = await db.ProductTiers.IgnoreQueryFilters()
                .FirstOrDefaultAsync(t => t.TenantId == selfLicenseTenant && t.Product == selfLicenseProduct && t.Name == selfTrialTier);
            if (tierRow == null)
                return Results.Json(new { error = "self-hosted trials are not enabled" }, statusCode: 503);

            // Both a null or empty column and a JSON value of null end up as an empty dictionary.
            var ents = string.IsNullOrEmpty(tierRow.EntitlementsJson)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(tierRow.EntitlementsJson) ?? new Dictionary<string, string>();
            // Every new trial drops one entitlement key and sets another to "true", whatever the
            // tier row holds.
            ents.Remove("UNREADABLE_KEY_1");
            ents["UNREADABLE_KEY_2"] = "true";

            // The key is checked before the earlier-trial lookup, so even a re-send needs a usable
            // tenant signing key.
            var signingKeyPkcs8 = await ResolveSigningKeyAsync(selfLicenseTenant, selfLicenseProduct, db);
            if (string.IsNullOrEmpty(signingKeyPkcs8))
                return Results.Json(new { error = "self-hosted trials are not enabled" }, statusCode: 503);

            // An address may have several trial records; only the newest by IssuedUtc is used.
            var existing = await db.SelfLicenseRecords
                .Where(r => r.Trial && r.ContactEmail == email)
                .OrderByDescending(r => r.IssuedUtc)
                .FirstOrDefaultAsync();
            // A repeat request re-signs the stored license with its original id, licensee,
            // edition, expiry and stored entitlements, not the tier's current ones, and creates no
            // new record.
            if (existing != null)
            {
                bool reEmailed = false;
                // Any failure while parsing, signing or sending is swallowed, and the response
                // then reports emailed as false.
                try
                {
                    var reEnts = string.IsNullOrEmpty(existing.EntitlementsJson)
                        ? new Dictionary<string, string>()
                        : JsonSerializer.Deserialize<Dictionary<string, string>>(existing.EntitlementsJson) ?? new Dictionary<string, string>();
                    var reKey = await ResolveSigningKeyAsync(selfLicenseTenant, selfLicenseProduct, db);
                    if (!string.IsNullOrEmpty(reKey))
                    {
                        var reissued = new LicenseDocument
                        {
                            Product = selfLicenseProduct,
                            Licensee = existing.Licensee,
                            Tier = existing.Edition,
                            LicenseId = existing.LicenseId,
                            ExpiryUtc = existing.ExpiryUtc?.ToString("O"),
                            Entitlements = reEnts
                        };
                        var current = LicenseSigner.Sign(reissued, reKey);
                        // The final true marks this as a re-send; the first send at the end of
                        // this handler passes false.
                        await notify.SendSelfHostedTrialAsync(email, current.ToJson(), existing.Edition, selfTrialDays, existing.ExpiryUtc, true);
                        reEmailed = true;
                    }
                }
                catch
                {
                    // A failed re-send still reports the existing trial.
                }
                // trialDays is the current setting, which can differ from the one in force when
                // the stored trial was issued.
                return Results.Ok(new
                {
                    ok = true,
                    product = selfLicenseProduct,
                    trial = true,
                    emailed = reEmailed,
                    created = false,
                    expiresUtc = existing.ExpiryUtc?.ToString("O"),
                    trialDays = selfTrialDays
                });
            }

            var issuedUtc = DateTime.UtcNow;
            // Expiry is issuance time plus selfTrialDays, so with 14 days a trial issued at 10:00
            // on the 1st expires at 10:00 on the 15th.
            var expiryUtc = issuedUtc.AddDays(selfTrialDays);
            var edition = tierRow.Name;
            var doc = new LicenseDocument
            {
                Product = selfLicenseProduct,
                Licensee = string.IsNullOrWhiteSpace(req.Company) ? email : req.Company.Trim(),
                Tier = edition,
                LicenseId = "KR-SELF-TRIAL-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                ExpiryUtc = expiryUtc.ToString("O"),
                Entitlements = ents
            };
            LicenseDocument signed;
            try
            {
                // Signing happens before the record is added, so an unusable key returns 500 and
                // leaves nothing stored.
                signed = LicenseSigner.Sign(doc, signingKeyPkcs8);
            }
            catch
            {
                return Results.Problem("The issuing tenant's signing key is not a valid PKCS#8 RSA private key.", statusCode: 500);
            }

            // Edition takes the tier row's stored name, while Tier keeps the configured tier
            // setting.
            db.SelfLicenseRecords.Add(new SelfLicenseRecord
            {
                LicenseId = doc.LicenseId,
                Licensee = doc.Licensee,
                Edition = edition,
                Tier = selfTrialTier,
                ExpiryUtc = expiryUtc,
                EntitlementsJson = JsonSerializer.Serialize(ents),
                IssuedUtc = issuedUtc,
                ContactEmail = email,
                Trial = true
            });
            // The record is saved before the email goes out, so a failed send does not lose the
            // trial, and the next request for this address takes the re-send path.
            await db.SaveChangesAsync();

            bool emailed = false;
            try
            {
                await notify.SendSelfHostedTrialAsync(email, signed.ToJson(), edition, selfTrialDays, expiryUtc, false);
                emailed = true;
            }
            catch
            {
                // The trial is recorded even when the email could not be sent.
            }
            return Results.Ok(new
            {
                ok = true,
                product = selfLicenseProduct,
                trial = true,
                emailed,
                created = true,
                expiresUtc = expiryUtc.ToString("O"),
                trialDays = selfTrialDays
            });
        }

        /// <summary>
        /// Like ActivateAsync, but it parses the body itself, so malformed JSON gives a 400 instead
        /// of a binding failure; it calls ValidateAsync and writes no audit record.
        /// </summary>
        internal static async Task<IResult> ValidateLicenseAsync(HttpContext ctx, ActivationService svc, ValvoriaDbContext db, SelfLicenseHolder self)
        {
            var req = await ReadActivateRequestAsync(ctx);
            if (req is null)
                return Results.BadRequest(new { error = "Request body is not valid JSON." });
            if (string.IsNullOrWhiteSpace(req.Key) || string.IsNullOrWhiteSpace(req.MachineId))
                return Results.BadRequest(new { error = "key and machineId are required." });

            var meta = new ActivationMeta(req.Os, req.Hostname, req.AppVersion, ClientIp(ctx), DateTime.UtcNow.AddDays(leaseTtlDays));
            var outcome = await svc.ValidateAsync(req.Key, req.MachineId, req.Product, DateTime.UtcNow, meta);
            var key = outcome.License != null
                ? await ResolveSigningKeyAsync(outcome.License.TenantId, outcome.License.Product, db)
                : signingKey;
            var (coverageToken, coverage) = await IssueCoverageBlockAsync(req, outcome, db, self);
            return ActivateOk(outcome, SignedBundle(outcome, req.MachineId, key), coverageToken, coverage);
        }

        // Fulfillment webhook: body must carry a valid X-Valvoria-Signature for the shared secret.
        internal static async Task<IResult> FulfillWebhookAsync(HttpContext ctx, FulfillmentService svc)
        {
            // Without a configured secret no signature can be checked, so the endpoint reports
            // itself unavailable.
            if (string.IsNullOrEmpty(webhookSecret))
                return Results.Problem(UiMessages.Get("err.webhookDisabled"), statusCode: 503);

            string body;
            // The raw body is read as UTF-8 text so the signature is checked against exactly the
            // text received, before any JSON parsing.
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            var signature = ctx.Request.Headers["X-Valvoria-Signature"].ToString();
            // A missing header reaches Verify as an empty string; any mismatch ends the request
            // with 401.
            if (!WebhookSignature.Verify(webhookSecret, body, signature))
                return Results.Unauthorized();

            FulfillEvent evt;
            try
            {
                // Web defaults make property names camelCase and case-insensitive.
                evt = JsonSerializer.Deserialize<FulfillEvent>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            catch
            {
                return Results.BadRequest(new { error = UiMessages.Get("err.invalidJsonBody") });
            }
            // A body of literal null deserializes to a null event and is rejected here.
            if (evt is null || string.IsNullOrWhiteSpace(evt.Type))
                return Results.BadRequest(new { error = UiMessages.Get("err.eventTypeRequired") });

            var result = await svc.HandleAsync(evt);
            // When the result has no license, licenseId and product are returned as null.
            return Results.Ok(new { status = result.Status, licenseId = result.License?.Id, product = result.License?.Product });
        }

        internal static async Task<IResult> RotateOwnWebhookSecretAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db)
        {
            // The Own capability is required; a denial result is returned unchanged.
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null)
                return denied;

            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
            if (t == null)
                return Results.NotFound(new { error = UiMessages.Get("err.tenantNotFoundGeneric") });

            // The old secret is overwritten and saved before the audit entry is written; the new
            // secret is returned once in the response together with the fulfill path built from
            // the tenant slug.
            t.WebhookSecret = NewWebhookSecret();
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "webhook-secret.rotate", null, null, true);
            return Results.Ok(new { webhookSecret = t.WebhookSecret, fulfillPath = "/webhooks/fulfill/" + t.Slug });
        }

        internal static async Task<IResult> SetEventWebhookAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, SetEventWebhookRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null)
                return denied;

            if (string.IsNullOrWhiteSpace(req.Url)
                || !Uri.TryCreate(req.Url.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != "https" && uri.Scheme != "http"))
                return Results.BadRequest(new { error = "url must be an absolute http(s) URL." });

            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
            if (t == null)
                return Results.NotFound(new { error = UiMessages.Get("err.tenantNotFoundGeneric") });

            // A tenant with no plan is allowed; only a plan that explicitly lacks event webhooks
            // gets 402.
            var plan = await TenantPlanAsync(who.TenantId, db);
            if (plan != null && !plan.EventWebhooksEnabled)
                return Results.Json(new { error = "Outbound event webhooks are not available on your plan. Upgrade to enable delivery." }, statusCode: 402);

            // The URL is stored in Uri's normalized string form, not as typed.
            t.EventWebhookUrl = uri.ToString();
            // The secret survives URL changes unless a rotation is requested; the first time a URL
            // is set, a secret is always created.
            if (req.RotateSecret || string.IsNullOrEmpty(t.EventWebhookSecret))
                t.EventWebhookSecret = NewWebhookSecret();
            await db.SaveChangesAsync();
            // The audit entry records only the host, not the full URL.
            await audit.RecordAsync(who, "event-webhook.set", null, uri.Host, true);
            return Results.Ok(new { url = t.EventWebhookUrl, secret = t.EventWebhookSecret });
        }

        internal static async Task<IResult> GetEventWebhookAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (denied != null)
                return denied;

            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
            if (t == null)
                return Results.NotFound(new { error = UiMessages.Get("err.tenantNotFoundGeneric") });

            // The secret itself is never returned here; enabled depends only on whether a URL is
            // stored.
            return Results.Ok(new
            {
                url = t.EventWebhookUrl,
                hasSecret = !string.IsNullOrEmpty(t.EventWebhookSecret),
                enabled = !string.IsNullOrEmpty(t.EventWebhookUrl)
            });
        }

        internal static async Task<IResult> ClearEventWebhookAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null)
                return denied;

            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
            if (t == null)
                return Results.NotFound(new { error = UiMessages.Get("err.tenantNotFoundGeneric") });

            // Only the URL is cleared, and the secret stays: reads then show enabled false with
            // hasSecret true, and setting a URL again reuses the secret unless a rotation is
            // requested.
            t.EventWebhookUrl = null;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "event-webhook.disable", null, null, true);
            return Results.Ok(new { ok = true });
        }

        // Operator-only: rotate a given tenant's fulfillment webhook secret.
        internal static async Task<IResult> RotateTenantWebhookSecretAsync(HttpContext ctx, ValvoriaDbContext db, string id)
        {
            // RequireOperator returns the response to send when the caller is not an operator, or
            // null when they may proceed.
            var denied = RequireOperator(ctx);
            if (denied != null)
                return denied;

            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
            if (t == null)
                return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", new object[] { id }) });

            // Same rotation as the tenant's own endpoint, except that this handler writes no audit
            // record.
            t.WebhookSecret = NewWebhookSecret();
            await db.SaveChangesAsync();
            return Results.Ok(new { tenantId = t.Id, webhookSecret = t.WebhookSecret, fulfillPath = "/webhooks/fulfill/" + t.Slug });
        }

        // Operator-only: import a tenant's PKCS#8 signing key, or generate a new one when none is supplied.
        internal static async Task<IResult> ImportSigningKeyAsync(HttpContext ctx, ValvoriaDbContext db, string id, ImportSigningKeyRequest req)
        {
            var denied = RequireOperator(ctx);
            if (denied != null)
                return denied;

            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id);
            if (t == null)
                return Results.NotFound(new { error = UiMessages.Format("err.tenantNotFound", new object[] { id }) });

            string pub;
            string protectedKey;
            // A supplied key is validated by deriving its public key; a failure returns 400 before
            // anything is stored.
            if (!string.IsNullOrWhiteSpace(req.PrivateKeyPkcs8Base64))
            {
                try
                {
                    pub = TenantSigning.PublicFromPrivate(req.PrivateKeyPkcs8Base64);
                }
                catch
                {
                    return Results.BadRequest(new { error = "privateKeyPkcs8Base64 is not a valid RSA PKCS#8 key." });
                }
                // The private key is stored only in protected form under kek; without a supplied
                // key, Generate creates a pair already protected.
                protectedKey = TenantSigning.Protect(req.PrivateKeyPkcs8Base64, kek);
            }
            else
            {
                (pub, protectedKey) = TenantSigning.Generate(kek);
            }

            // The protected private key and the public key are replaced together; only the public
            // key is returned.
            t.SigningKeyEnc = protectedKey;
            t.SigningPublicKey = pub;
            await db.SaveChangesAsync();
            return Results.Ok(new { tenantId = t.Id, publicKey = pub });
        }

        static async Task<ActivateRequest?> ReadActivateRequestAsync(HttpContext ctx)
        {
            // Any read or parse failure, such as malformed JSON or a non-JSON content type,
            // becomes null, which the caller turns into a 400.
            try { return await ctx.Request.ReadFromJsonAsync<ActivateRequest>(); }
            catch { return null; }
        }

        // Signed lease for a successful activation; null when the activation failed or no signing key is available.
        static string? SignedBundle(ActivationOutcome o, string machineId, string? tenantSigningKey)
        {
            // All three conditions must hold, so a failed outcome or a missing key yields no lease
            // rather than an unsigned one.
            if (o.Status != "ok" || string.IsNullOrEmpty(tenantSigningKey) || o.License is null) return null;
            var lic = o.License;
            Dictionary<string, string>? entitlements = null;
            if (!string.IsNullOrEmpty(lic.EntitlementsJson))
            {
                // Malformed entitlements leave the lease without entitlements instead of failing
                // the activation.
                try { entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(lic.EntitlementsJson); }
                catch { /* malformed entitlements are left out of the lease */ }
            }
            // A set expiry is converted to UTC round-trip format, and a null expiry passes through
            // as null; the lease lifetime comes from leaseTtlDays.
            var lease = LeaseSigner.Issue(lic.Id, machineId, lic.Product, lic.Licensee, lic.Tier,
                lic.ExpiryUtc?.ToUniversalTime().ToString("O"), leaseTtlDays, tenantSigningKey, DateTime.UtcNow, entitlements, lic.Trial);
            return lease.ToJson();
        }

        // Sign-in methods the dashboard shell offers: only configured providers get a button.
        static UiAuthMethods BuildUiAuthMethods()
        {
            // Supabase counts only when it is enabled and has an anon key, and it also gates
            // self-signup below.
            var supabase = supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey);
            var google = oauth.Has("google");
            var github = oauth.Has("github");
            // In operator mode the password form is shown only when no external provider is configured.
            return new(Password: !operatorMode || (!supabase && !google && !github),
                Supabase: supabase,
                Google: google,
                GitHub: github,
                Sso: sso.Enabled,
                SelfSignup: !string.IsNullOrEmpty(selfSignupPlan) && supabase);
        }
}
