/*
 * Serves two JSON listings: a portal caller's own licenses with their activations, and the credit
 * events with their webhook delivery state. Each handler first runs an access check and returns
 * that check's result early when it fails. It then builds an Entity Framework query and projects
 * the rows into anonymous objects, with timestamps as round-trip ISO 8601 strings. Credit event
 * status is derived the same way in the filter and in each returned event, so the two always
 * agree.
 */
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Threading.Tasks;

public partial class Program
{
    private static async Task<IResult> ListPortalLicensesAsync(HttpContext ctx, ValvoriaDbContext db)
    {
        var (ok, email) = AuthenticatePortal(ctx, db);
        if (!ok)
        {
            return Results.Unauthorized();
        }

        // Captured once so every license is judged expired against the same instant. Revocation
        // outranks expiry, and a license with no expiry stays active unless revoked.
        var now = DateTime.UtcNow;
        // Only licenses whose contact email equals the authenticated portal email are listed, and
        // used is the activation count shown beside Seats.
        var q = await db.Licenses
            .Where(l => l.ContactEmail == email)
            .Select(l => new
            {
                l.Id,
                l.Product,
                l.Tier,
                l.Seats,
                used = l.Activations.Count,
                expiryUtc = l.ExpiryUtc.HasValue ? l.ExpiryUtc.Value.ToString("O") : null,
                l.Revoked,
                status = l.Revoked
                    ? "revoked"
                    : (l.ExpiryUtc.HasValue && l.ExpiryUtc.Value <= now) ? "expired" : "active",
                activations = l.Activations.Select(a => new
                {
                    a.MachineId,
                    activatedAt = a.FirstSeen.ToString("O"),
                    a.Hostname,
                    a.Os,
                    lastSeen = a.LastSeen.ToString("O"),
                    a.Offline
                }).ToList()
            })
            .ToListAsync();

        return Results.Ok(q);
    }

    private static async Task<IResult> ListCreditEventsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, int? limit, string? status)
    {
        var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied != null)
        {
            return denied;
        }

        // A missing or non-positive limit falls back to 50 and positive values are capped at 500,
        // so limit=900 takes 500 and limit=0 takes 50.
        var take = limit is > 0 ? Math.Min(limit.Value, 500) : 50;
        var q = db.CreditEvents.AsQueryable();
        // Null and blank status both mean no filter, and matching ignores case and surrounding
        // spaces, so " Failed " selects failed events.
        switch ((status ?? "").Trim().ToLowerInvariant())
        {
            case "":
                break;
            case "delivered":
                q = q.Where(e => e.DeliveredUtc != null);
                break;
            case "failed":
                // The delivery runner's attempt cap is the cutoff between failed and pending, here,
                // in the pending filter and in the per-event status below.
                q = q.Where(e => e.DeliveredUtc == null && e.Attempts >= WebhookDeliveryRunner.MaxAttempts);
                break;
            case "pending":
                q = q.Where(e => e.DeliveredUtc == null && e.Attempts < WebhookDeliveryRunner.MaxAttempts);
                break;
            default:
                return Results.BadRequest(new
                {
                    error = "status must be pending, delivered, or failed."
                });
        }

        // Sorting newest first before Take means the cap keeps the most recent events.
        var source = await q.OrderByDescending(e => e.At).Take(take).ToListAsync();
        return Results.Ok(new
        {
            events = source.Select(e => new
            {
                id = e.Id.ToString(),
                type = WebhookDeliveryRunner.EventName(e.Type),
                licenseId = e.LicenseId,
                poolId = e.PoolId.ToString(),
                at = e.At.ToString("O"),
                deliveredAt = e.DeliveredUtc.HasValue ? e.DeliveredUtc.Value.ToString("O") : null,
                attempts = e.Attempts,
                nextAttemptAt = e.NextAttemptUtc.HasValue ? e.NextAttemptUtc.Value.ToString("O") : null,
                lastError = e.LastError,
                status = e.DeliveredUtc.HasValue ? "delivered" : (e.Attempts >= WebhookDeliveryRunner.MaxAttempts ? "failed" : "pending")
            })
        });
    }
}
