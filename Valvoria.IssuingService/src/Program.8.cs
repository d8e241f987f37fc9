/*
 * Two admin handlers inside Endpoints. The first deletes a named tier from a product after a
 * Manage check and then records an audit entry. The second, after a Read check, loads a license
 * with its activations, fills in missing location data for activations that have an IP, and
 * returns a detail view. Both start with the same access call and return its error result
 * unchanged when it is non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private sealed partial class Endpoints
    {
        internal async Task<IResult> DeleteTierAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, string name)
        {
            // A non-null err ends the request with that result as-is; who is used below for tenant
            // scoping and for the audit entry.
            var (err, who) = await Br(ctx, Capability.Manage, team, db);
            if (err != null) return err;

            // The slug is lowercased but the tier name is only trimmed, so the name match is
            // case-sensitive. For example, " Pro-App " and " Gold " become "pro-app" and "Gold",
            // and the lookup misses a tier stored as "gold".
            slug = slug.Trim().ToLowerInvariant();
            name = name.Trim();
            // Global query filters are bypassed here, so the explicit TenantId condition is what
            // keeps the lookup inside the caller's tenant.
            var t = await db.ProductTiers.IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.TenantId == who!.TenantId && x.Product == slug && x.Name == name);
            if (t == null) return Results.NotFound(new { error = $"Tier '{name}' not found on product '{slug}'." });
            // The audit entry is written only after the delete has been saved, so a failing
            // SaveChangesAsync throws before any audit record exists.
            db.ProductTiers.Remove(t);
            await db.SaveChangesAsync();
            await audit.RecordAsync(who!, "tier.delete", $"{slug}/{name}", null, true);
            return Results.Ok(new { deleted = true, slug, name });
        }

        internal async Task<IResult> LicenseDetailAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, GeoIpService geo, string id)
        {
            var (err, who) = await Br(ctx, Capability.Read, team, db);
            if (err != null) return err;

            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
            if (lic == null) return Results.NotFound(new { error = UiMessages.Format("err.licenseNotFound", id) });

            // Activations come back most recent LastSeen first, and the response list keeps this
            // order.
            var acts = await db.Activations
                .Where(a => a.LicenseId == id)
                .OrderByDescending(a => a.LastSeen)
                .ToListAsync();

            // Lazy-fill geo on first detail view; only rows that have an IP
            // but no country are looked up, and changes are saved once.
            if (geo.Enabled)
            {
                var dirty = false;
                foreach (var a in acts)
                {
                    if (string.IsNullOrEmpty(a.Ip) || !string.IsNullOrEmpty(a.Country)) continue;
                    var (country, city) = await geo.LookupAsync(a.Ip);
                    // A lookup that returns neither country nor city leaves the row untouched and
                    // does not set dirty. Such a row is tried again on the next detail view.
                    if (country != null || city != null)
                    {
                        a.Country = country; a.City = city;
                        dirty = true;
                    }
                }
                if (dirty) await db.SaveChangesAsync();
            }

            // drift is simply the number of activation rows found and is reported next to seats
            // without being compared to it. Timestamps use the round-trip "O" format, and
            // leaseExpiresUtc is null when an activation has no lease.
            return Results.Ok(new
            {
                id, licensee = lic.Licensee, product = lic.Product,
                seats = lic.Seats, drift = acts.Count,
                activations = acts.Select(a => new
                {
                    fingerprint = a.MachineId, os = a.Os, hostname = a.Hostname,
                    appVersion = a.AppVersion, ip = a.Ip,
                    country = a.Country, city = a.City,
                    offline = a.Offline,
                    firstSeen = a.FirstSeen.ToString("O"), lastSeen = a.LastSeen.ToString("O"),
                    leaseExpiresUtc = a.LeaseExpiresUtc?.ToString("O"),
                }),
            });
        }
    }
}
