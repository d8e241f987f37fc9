/*
 * Operator HTTP handlers for product tiers, tier templates, license activations, resellers and
 * team members. Each handler first calls RequireCapabilityAsync with Read, Manage or Own and
 * returns its denial result unchanged when it is non-null. Otherwise the returned caller supplies
 * the tenant id for scoping and the actor for audit entries. Mutating handlers save through the
 * shared db context before writing the audit record, so a save that throws leaves no audit entry.
 * Single-row lookups for change use IgnoreQueryFilters with an explicit TenantId match, while list
 * queries use the sets as configured on the context.
 */
using System.Text.Json;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using Valvoria.IssuingService;

public partial class Program
{
    // ---------------------------------------------------------------
    // Operator API — coverage export, tiers, activations, resellers, team.
    // ---------------------------------------------------------------
        internal static async Task<IResult> DeleteProductTierAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, string name)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null) return denied;

            // Slugs are trimmed and lower-cased but tier names are only trimmed, so " Pro-App "
            // matches "pro-app" while "gold" does not match "Gold".
            slug = slug.Trim().ToLowerInvariant();
            name = name.Trim();
            // IgnoreQueryFilters drops any global filters on the context, so the explicit TenantId
            // clause is what restricts the row to the caller's tenant.
            var tier = await db.ProductTiers
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.TenantId == who.TenantId && x.Product == slug && x.Name == name);
            if (tier == null)
                return Results.NotFound(new { error = $"Tier '{name}' not found on product '{slug}'." });

            db.ProductTiers.Remove(tier);
            await db.SaveChangesAsync();
            // The audit target is "slug/name", for example "pro-app/Gold", which separates it from
            // the template deletes that DeleteTierAsync logs under the same "tier.delete" action.
            await audit.RecordAsync(who, "tier.delete", slug + "/" + name, null, true);
            return Results.Ok(new { deleted = true, product = slug, name });
        }

        internal static async Task<IResult> ListActivationsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, GeoIpService geo, string id)
        {
            var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (denied != null) return denied;

            // The license is matched by exact id with no tenant clause here, using the Licenses
            // set as the context defines it.
            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
            if (lic == null)
                return Results.NotFound(new { error = UiMessages.Format("err.licenseNotFound", id) });

            // Newest LastSeen comes first, and the count in the response is this list's length.
            var acts = await db.Activations
                .Where(a => a.LicenseId == id)
                .OrderByDescending(a => a.LastSeen)
                .ToListAsync();

            // When geolocation is enabled, country and city are filled in for activations that
            // lack them and written back, so later calls skip those rows.
            if (geo.Enabled)
            {
                bool dirty = false;
                foreach (var a in acts)
                {
                    // Rows without an IP are skipped, as are rows that already have a Country; a
                    // row that has only a City is looked up again.
                    if (string.IsNullOrEmpty(a.Ip) || !string.IsNullOrEmpty(a.Country)) continue;
                    var (country, city) = await geo.LookupAsync(a.Ip);
                    // When both lookup results are null nothing is written, so that activation is
                    // looked up again on the next call.
                    if (country != null || city != null)
                    {
                        a.Country = country;
                        a.City = city;
                        dirty = true;
                    }
                }
                // All enriched rows are saved in one SaveChangesAsync, and only when at least one
                // row changed.
                if (dirty)
                    await db.SaveChangesAsync();
            }

            // Timestamps use the round-trip "O" format; leaseExpiresUtc is null when the
            // activation has no lease.
            return Results.Ok(new
            {
                licenseId = id,
                lic.Licensee,
                lic.Product,
                lic.Seats,
                activationCount = acts.Count,
                activations = acts.Select(a => new
                {
                    a.MachineId,
                    a.Os,
                    a.Hostname,
                    a.AppVersion,
                    a.Ip,
                    a.Country,
                    a.City,
                    a.Offline,
                    firstSeen = a.FirstSeen.ToString("O"),
                    lastSeen = a.LastSeen.ToString("O"),
                    leaseExpiresUtc = a.LeaseExpiresUtc?.ToString("O"),
                }),
            });
        }

        internal static async Task<IResult> UpsertTierAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, UpsertTierRequest req)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null) return denied;

            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") });

            var name = req.Name.Trim();
            // A null or empty entitlement map is stored as null rather than "{}"; ListTiersAsync
            // turns null back into an empty dictionary.
            var json = req.Entitlements != null && req.Entitlements.Count > 0
                ? JsonSerializer.Serialize(req.Entitlements)
                : null;

            // Templates are keyed by tenant and trimmed name; on a match the stored entitlements
            // are replaced whole, not merged.
            var template = await db.TierTemplates
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Name == name);
            if (template == null)
            {
                template = new TierTemplate { TenantId = who.TenantId, Name = name, EntitlementsJson = json };
                db.TierTemplates.Add(template);
            }
            else
            {
                template.EntitlementsJson = json;
            }

            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "tier.upsert", name, null, true);
            // The response echoes the request's entitlements, with null shown as an empty map,
            // rather than reading back the stored JSON.
            return Results.Ok(new { name, entitlements = req.Entitlements ?? new Dictionary<string, string>() });
        }

        internal static async Task<IResult> ListTiersAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (denied != null) return denied;

            // Templates are ordered by name, and this query has no explicit tenant clause.
            var templates = await db.TierTemplates.OrderBy(t => t.Name).ToListAsync();
            // Null or empty stored JSON yields an empty dictionary, which mirrors how
            // UpsertTierAsync writes empty maps.
            return Results.Ok(templates.Select(t => new
            {
                t.Name,
                Entitlements = string.IsNullOrEmpty(t.EntitlementsJson)
                    ? new Dictionary<string, string>()
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(t.EntitlementsJson),
            }));
        }

        internal static async Task<IResult> DeleteTierAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string name)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null) return denied;

            // Only trimming is applied, so the match on the template name is exact apart from
            // surrounding whitespace.
            name = name.Trim();
            var template = await db.TierTemplates
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(t => t.TenantId == who.TenantId && t.Name == name);
            if (template == null)
                return Results.NotFound(new { error = "Tier '" + name + "' not found." });

            db.TierTemplates.Remove(template);
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "tier.delete", name, null, true);
            return Results.Ok(new { deleted = true, name });
        }

        internal static async Task<IResult> CreateResellerAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, CreateResellerRequest req, ResellerService svc)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null) return denied;

            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") });

            // The name is passed to the service untrimmed, and the token the service returns is
            // handed back to the caller in the 201 body.
            var (reseller, token) = await svc.CreateAsync(who.TenantId, req.Name, req.SeatAllocation, req.Product);
            await audit.RecordAsync(who, "reseller.create", reseller.Id, reseller.Name, true);
            return Results.Created("/admin/resellers/" + reseller.Id,
                new CreateResellerResponse(reseller.Id, reseller.Name, reseller.SeatAllocation, reseller.Product, token));
        }

        internal static async Task<IResult> ListResellersAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, ResellerService svc)
        {
            var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (denied != null) return denied;

            return Results.Ok(await svc.ListAsync());
        }

        internal static async Task<IResult> UpdateResellerAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, UpdateResellerRequest req, ResellerService svc)
        {
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null) return denied;

            // A null result means the service found no reseller with this id; an audit entry is
            // written only when an update took place.
            var updated = await svc.UpdateAsync(id, req.SeatAllocation, req.Enabled);
            if (updated != null)
                await audit.RecordAsync(who, "reseller.update", updated.Id, null, true);

            return updated == null
                ? Results.NotFound(new { error = UiMessages.Format("err.resellerNotFound", id) })
                : Results.Ok(new { updated.Id, updated.Name, updated.SeatAllocation, updated.Enabled, updated.Product });
        }

        internal static async Task<IResult> AddTeamMemberAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, NotificationService notify, CreateMemberRequest req)
        {
            // Adding members needs the Own capability, not the Manage capability that tier and
            // reseller changes check.
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null) return denied;

            // A null name becomes "" and a null role becomes "viewer"; a null result from
            // CreateAsync is reported as missing required fields.
            var created = await team.CreateAsync(who.TenantId, req.Name ?? "", req.Role ?? "viewer", req.Email);
            if (created == null)
                return Results.BadRequest(new { error = UiMessages.Get("err.memberFieldsRequired") });

            await audit.RecordAsync(who, "team.create", created.Member.Id, created.Member.Role, true);

            // emailed tells the caller whether the invite send finished without throwing; it stays
            // false when no e-mail was given.
            bool emailed = false;
            if (!string.IsNullOrWhiteSpace(req.Email))
            {
                // The invite e-mail is best-effort; the member is created either way.
                try
                {
                    // The workspace name falls back to "your workspace" when the tenant row is
                    // missing or its name is null.
                    var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == who.TenantId);
                    await notify.SendTeamInviteAsync(req.Email.Trim(), tenant?.Name ?? "your workspace", created.Member.Role, created.Token);
                    emailed = true;
                }
                catch
                {
                }
            }

            // The member's token is in the response whether or not the invite e-mail went out.
            return Results.Created("/admin/team/" + created.Member.Id,
                new { created.Member.Id, created.Member.Name, created.Member.Role, created.Token, emailed });
        }

        internal static async Task<IResult> ListTeamAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            // Listing the team also requires Own, the same as adding a member.
            var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
            if (denied != null) return denied;

            return Results.Ok(await team.ListAsync());
        }
}
