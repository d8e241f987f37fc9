/*
 * Handles workspace administration for the caller's own tenant: renaming and branding the
 * workspace, reading and saving per-tenant SMTP alert settings and per-event alert rules, sending
 * a test alert, issuing a signed offline lease for a machine, freeing a machine's seat, and
 * starting a hosted upgrade checkout. Every handler first calls RequireCapabilityAsync and returns
 * its denial result unchanged, so the caller identity is used only after that check passes.
 * Handlers that change rows call SaveChangesAsync before recording the audit entry. Static members
 * of the partial Program class (kek, billingEnabled, oauthBase, lsStoreId, lsApiKey, lsHttp)
 * supply the key and billing settings.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria.Licensing;
using Valvoria.Signing;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Minimal-API server of the issuing service: workspace settings, alert
/// configuration, offline lease signing, seat release and plan upgrade checkout.
/// </summary>
public partial class Program
{
        /// <summary>
        /// Applies a partial update to the caller's own tenant, taken from who.TenantId rather than
        /// from the request. Name, LogoUrl and Onboarded each change only when the request supplies
        /// them, so a null field leaves the stored value untouched.
        /// </summary>
        internal static async Task<IResult> RenameWorkspaceAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, RenameWorkspaceRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null)
            {
                return denied;
            }
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
            if (t == null)
            {
                return Results.NotFound(new { error = UiMessages.Get("err.tenantNotFoundGeneric") });
            }
            if (req.Name != null)
            {
                var name = req.Name.Trim();
                // A whitespace-only name such as "   " trims to length 0 and is rejected with 400
                // before anything is saved.
                if (name.Length == 0)
                {
                    return Results.BadRequest(new { error = UiMessages.Get("err.nameSlugRequired") });
                }
                t.Name = name;
            }
            if (req.LogoUrl != null)
            {
                // An empty or whitespace logo URL clears the logo to null instead of storing an
                // empty string; otherwise the trimmed value is kept.
                t.LogoUrl = req.LogoUrl.Trim().Length == 0 ? null : req.LogoUrl.Trim();
            }
            if (req.Onboarded.HasValue)
            {
                t.Onboarded = req.Onboarded.Value;
            }
            await db.SaveChangesAsync();
            // The audit entry is written only after the save succeeds and carries the updated
            // name.
            await audit.RecordAsync(who, "workspace.update", t.Id, t.Name, true);
            return Results.Ok(new { t.Id, t.Name, t.LogoUrl, t.Onboarded });
        }

        /// <summary>
        /// Returns the tenant's SMTP settings, the stored rules ordered by event, and the full
        /// catalog from AlertEvents.All, so the client can offer events that have no rule yet.
        /// </summary>
        internal static async Task<IResult> ListAlertsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null)
            {
                return denied;
            }
            var cfg = await db.AlertSmtpConfigs.FirstOrDefaultAsync(c => c.TenantId == who.TenantId);
            var rules = await db.AlertRules.OrderBy(r => r.Event).ToListAsync();
            // When no config row exists, defaults are filled in: disabled, port 587, SSL on, empty
            // host and sender. The stored password itself is never returned; passwordSet only
            // reports whether PasswordEnc holds a value.
            return Results.Ok(new
            {
                smtp = new
                {
                    enabled = cfg?.Enabled ?? false,
                    host = cfg?.Host ?? "",
                    port = cfg?.Port ?? 587,
                    user = cfg?.User,
                    fromAddress = cfg?.FromAddress ?? "",
                    fromName = cfg?.FromName ?? "",
                    useSsl = cfg?.UseSsl ?? true,
                    passwordSet = !string.IsNullOrEmpty(cfg?.PasswordEnc)
                },
                rules = rules.Select(r => new { r.Event, r.Enabled, r.Recipients }),
                events = AlertEvents.All.Select(e => new { e.Key, e.Label, e.Description, e.Category })
            });
        }

        /// <summary>
        /// Upserts the tenant's single SMTP config row. The first save creates the row, and later
        /// saves overwrite the same row.
        /// </summary>
        internal static async Task<IResult> SaveAlertSmtpAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, AlertSmtpRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null)
            {
                return denied;
            }
            var cfg = await db.AlertSmtpConfigs.FirstOrDefaultAsync(c => c.TenantId == who.TenantId);
            if (cfg == null)
            {
                cfg = new AlertSmtpConfig { TenantId = who.TenantId };
                db.AlertSmtpConfigs.Add(cfg);
            }
            cfg.Enabled = req.Enabled;
            // A null host or sender address is stored as an empty string rather than null.
            cfg.Host = (req.Host ?? "").Trim();
            // A port of zero or below falls back to 587. A blank sender name falls back to
            // "Valvoria", and a blank user is stored as null.
            cfg.Port = req.Port > 0 ? req.Port : 587;
            cfg.User = string.IsNullOrWhiteSpace(req.User) ? null : req.User.Trim();
            cfg.FromAddress = (req.FromAddress ?? "").Trim();
            cfg.FromName = string.IsNullOrWhiteSpace(req.FromName) ? "Valvoria" : req.FromName.Trim();
            cfg.UseSsl = req.UseSsl;
            // An empty password leaves PasswordEnc as it was, so the client can change other
            // fields without re-entering the password. A non-empty password goes through
            // TenantSigning.Protect with kek before it is stored.
            if (!string.IsNullOrEmpty(req.Password))
            {
                cfg.PasswordEnc = TenantSigning.Protect(req.Password, kek);
            }
            cfg.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "alerts.smtp.update", who.TenantId, cfg.Host, true);
            // passwordSet reflects the stored state after saving, so it stays true when an earlier
            // password was kept.
            return Results.Ok(new { ok = true, passwordSet = !string.IsNullOrEmpty(cfg.PasswordEnc) });
        }

        /// <summary>
        /// Upserts a rule keyed by tenant and event. Posting the same event twice updates the
        /// existing rule instead of adding a duplicate.
        /// </summary>
        internal static async Task<IResult> CreateAlertRuleAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, AlertRuleRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null)
            {
                return denied;
            }
            // The event is checked against AlertEvents before any database work, and an unknown
            // event is echoed back in the 400 message.
            if (!AlertEvents.IsValid(req.Event))
            {
                return Results.BadRequest(new { error = "Unknown alert event '" + req.Event + "'." });
            }
            var rule = await db.AlertRules.FirstOrDefaultAsync(r => r.TenantId == who.TenantId && r.Event == req.Event);
            if (rule == null)
            {
                rule = new AlertRule { TenantId = who.TenantId, Event = req.Event };
                db.AlertRules.Add(rule);
            }
            rule.Enabled = req.Enabled;
            // Recipients are stored as one trimmed string, with null becoming empty; the list is
            // not split or validated here.
            rule.Recipients = (req.Recipients ?? "").Trim();
            rule.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "alerts.rule.update", who.TenantId, req.Event, true);
            return Results.Ok(new { ok = true, rule.Event, rule.Enabled, rule.Recipients });
        }

        /// <summary>
        /// Hands the trimmed address to AlertService.SendTestAsync for the caller's tenant. A
        /// failure becomes a 400 problem result that carries the service's error, or a fixed
        /// fallback message when the error is null.
        /// </summary>
        internal static async Task<IResult> SendTestAlertAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, AlertService alerts, AlertTestRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null)
            {
                return denied;
            }
            if (string.IsNullOrWhiteSpace(req.To))
            {
                return Results.BadRequest(new { error = "A recipient address is required." });
            }
            var (sent, error) = await alerts.SendTestAsync(who.TenantId, req.To.Trim());
            return sent
                ? Results.Ok(new { ok = true, sent = true })
                : Results.Problem(error ?? "Failed to send the test email.", statusCode: 400);
        }

        /// <summary>
        /// Needs only the Manage capability. It activates the machine through ActivationService
        /// with an expiry ttlDays from now, marks that activation as offline, resolves the signing
        /// key, and returns a lease document signed with that key.
        /// </summary>
        internal static async Task<IResult> RefreshOfflineLeaseAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, ActivationService svc, string id, OfflineLeaseRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null)
            {
                return denied;
            }
            if (string.IsNullOrWhiteSpace(req.MachineId))
            {
                return Results.BadRequest(new { error = UiMessages.Get("err.machineIdRequired") });
            }
            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
            if (lic == null)
            {
                return Results.NotFound(new { error = UiMessages.Format("err.licenseNotFound", id) });
            }
            // A missing, zero or negative Days falls back to 365. For example, Days = 30 gives a
            // 30-day lease and passes now + 30 days to ActivateAsync.
            var ttlDays = req.Days is > 0 ? req.Days.Value : 365;
            var outcome = await svc.ActivateAsync(id, req.MachineId, lic.Product, DateTime.UtcNow,
                new ActivationMeta(null, null, null, null, DateTime.UtcNow.AddDays(ttlDays)));
            // seat_limit maps to 409. Any other status that is not "ok" is returned verbatim with
            // 400.
            if (outcome.Status == "seat_limit")
            {
                return Results.Json(new { error = UiMessages.Get("err.seatLimit"), status = outcome.Status }, statusCode: 409);
            }
            if (outcome.Status != "ok")
            {
                return Results.Json(new { error = outcome.Status, status = outcome.Status }, statusCode: 400);
            }
            // IgnoreQueryFilters bypasses any global query filters on the context when looking up
            // the activation. If no row is found, the lease is still issued, just without setting
            // Offline.
            var activation = await db.Activations.IgnoreQueryFilters()
                .FirstOrDefaultAsync(a => a.LicenseId == id && a.MachineId == req.MachineId);
            if (activation != null)
            {
                activation.Offline = true;
                await db.SaveChangesAsync();
            }
            // The key is resolved by tenant and product after activation has already succeeded; an
            // empty key stops with 503 before signing.
            var signingKey = await ResolveSigningKeyAsync(lic.TenantId, lic.Product, db);
            if (string.IsNullOrEmpty(signingKey))
            {
                return Results.Json(new { error = UiMessages.Get("err.tenantNotFoundGeneric") }, statusCode: 503);
            }
            Dictionary<string, string> entitlements = null;
            if (!string.IsNullOrEmpty(lic.EntitlementsJson))
            {
                // Entitlements JSON that fails to parse is swallowed, so the lease is issued with
                // null entitlements instead of failing the request.
                try
                {
                    entitlements = JsonSerializer.Deserialize<Dictionary<string, string>>(lic.EntitlementsJson);
                }
                catch
                {
                }
            }
            // The license expiry is converted to UTC and formatted with the round-trip "O"
            // pattern, or passed as null when the license has no expiry.
            var lease = LeaseSigner.Issue(lic.Id, req.MachineId, lic.Product, lic.Licensee, lic.Tier,
                lic.ExpiryUtc?.ToUniversalTime().ToString("O"), ttlDays, signingKey, DateTime.UtcNow, entitlements, false);
            await audit.RecordAsync(who, "license.offline-lease", id, req.MachineId, true);
            return Results.Ok(new { machineId = req.MachineId, days = ttlDays, document = lease.ToJson() });
        }

        /// <summary>
        /// Frees the machine's seat through ActivationService.FreeSeatAsync and returns its status
        /// string with 200. The audit entry is recorded with success true whatever that status is.
        /// </summary>
        internal static async Task<IResult> DeactivateMachineAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, ActivationService svc, string id, DeactivateMachineRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null)
            {
                return denied;
            }
            if (string.IsNullOrWhiteSpace(req.MachineId))
            {
                return Results.BadRequest(new { error = UiMessages.Get("err.machineIdRequired") });
            }
            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
            if (lic == null)
            {
                return Results.NotFound(new { error = UiMessages.Format("err.licenseNotFound", id) });
            }
            var status = await svc.FreeSeatAsync(id, req.MachineId, lic.Product);
            await audit.RecordAsync(who, "license.deactivate", id, req.MachineId, true);
            return Results.Ok(new { status, licenseId = id, machineId = req.MachineId });
        }

        /// <summary>
        /// Builds a checkout request for the billing provider in JSON:API form for a self-serve
        /// plan, and returns the hosted checkout URL it sends back.
        /// </summary>
        internal static async Task<IResult> CreateCheckoutAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, UpgradeCheckoutRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null)
            {
                return denied;
            }
            // Returns 503 when billing is switched off, before any plan lookup.
            if (!billingEnabled)
            {
                return Results.Json(new { error = UiMessages.Get("err.billingNotConfigured") }, statusCode: 503);
            }
            // Plan and cycle are trimmed and lowercased. A null cycle means monthly, and any cycle
            // other than "annual" selects the monthly variant; for example, " Annual " becomes
            // "annual".
            var planKey = (req.Plan ?? "").Trim().ToLowerInvariant();
            var cycle = (req.Cycle ?? "monthly").Trim().ToLowerInvariant();
            var plan = await db.Plans.FirstOrDefaultAsync(p => p.Key == planKey);
            // Unknown plans and plans not marked SelfServe are both rejected with the same 400.
            if (plan == null || !plan.SelfServe)
            {
                return Results.BadRequest(new { error = UiMessages.Get("err.planUnknown") });
            }
            var variant = cycle == "annual" ? plan.LsVariantAnnual : plan.LsVariantMonthly;
            // A plan with no variant configured for the chosen cycle returns 503.
            if (string.IsNullOrEmpty(variant))
            {
                return Results.Json(new { error = UiMessages.Get("err.billingNotConfigured") }, statusCode: 503);
            }
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == who.TenantId);
            if (t == null)
            {
                return Results.NotFound(new { error = UiMessages.Get("err.tenantNotFoundGeneric") });
            }
            // The member's email pre-fills the checkout when the member is found; otherwise email
            // is sent as null.
            var member = await db.TeamMembers.FirstOrDefaultAsync(m => m.Id == who.ActorId);
            var email = member?.Email;
            // Uses oauthBase without its trailing slash when set, and otherwise builds https plus
            // the request host, so the redirect goes back to /dashboard on this server.
            var baseUrl = string.IsNullOrEmpty(oauthBase) ? $"https://{ctx.Request.Host}" : oauthBase.TrimEnd('/');
            // The custom block attaches the kind "upgrade", the tenant slug and the plan key to
            // the checkout, while the store and variant ids go in relationships.
            var payload = new
            {
                data = new
                {
                    type = "checkouts",
                    attributes = new
                    {
                        product_options = new
                        {
                            redirect_url = baseUrl + "/dashboard",
                            enabled_variants = new[] { int.Parse(variant) }
                        },
                        checkout_options = new { embed = false },
                        checkout_data = new
                        {
                            email,
                            custom = new { kind = "upgrade", tenant_slug = t.Slug, plan = plan.Key }
                        }
                    },
                    relationships = new
                    {
                        store = new { data = new { type = "stores", id = lsStoreId } },
                        variant = new { data = new { type = "variants", id = variant } }
                    }
                }
            };
            // The VALVORIA_LS_API_URL environment variable overrides the API base URL, and
            // /v1/checkouts is appended to it.
            using var msg = new HttpRequestMessage(HttpMethod.Post, (Environment.GetEnvironmentVariable("VALVORIA_LS_API_URL") ?? "https://api.lemonsqueezy.com") + "/v1/checkouts")
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/vnd.api+json")
            };
            msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + lsApiKey);
            msg.Headers.TryAddWithoutValidation("Accept", "application/vnd.api+json");
            HttpResponseMessage res;
            // Exceptions thrown while sending are caught and, like non-success responses, returned
            // as 502 with the billing-not-configured message.
            try
            {
                res = await lsHttp.SendAsync(msg);
            }
            catch
            {
                return Results.Json(new { error = UiMessages.Get("err.billingNotConfigured") }, statusCode: 502);
            }
            var body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                return Results.Json(new { error = UiMessages.Get("err.billingNotConfigured") }, statusCode: 502);
            }
            using var doc = JsonDocument.Parse(body);
            // Reads data.attributes.url from the response; if any level is absent, url stays null
            // and the request fails with 502.
            var url = doc.RootElement.TryGetProperty("data", out var data)
                && data.TryGetProperty("attributes", out var attributes)
                && attributes.TryGetProperty("url", out var urlElement)
                    ? urlElement.GetString()
                    : null;
            if (string.IsNullOrEmpty(url))
            {
                return Results.Json(new { error = UiMessages.Get("err.billingNotConfigured") }, statusCode: 502);
            }
            return Results.Ok(new { url });
        }
}
