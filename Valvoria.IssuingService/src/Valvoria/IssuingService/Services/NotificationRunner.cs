using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Valvoria.IssuingService.Data;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// One pass of licence notices across all tenants: <see cref="ExpiryScanner.Due"/> over every licence,
/// minus what <see cref="NotificationLog"/> says was already sent; each sent notice is logged at once
/// so a later pass never repeats it. A notice whose e-mail fails is not logged and is tried again next pass.
/// The same pass raises the licence alerts (expiring, seat limit, expired) to each licence's tenant and
/// this instance's own licence alerts to the default tenant.
/// </summary>
public sealed class NotificationRunner(ValvoriaDbContext db, NotificationService notifications, string? vendorEmail,
    AlertService alerts, SelfLicenseHolder self, ILogger<NotificationRunner> log)
{
    /// <summary>Sends what is due and returns how many notices went out. With a vendor address, a digest of
    /// the notices sent is mailed there too (only when at least one was sent).</summary>
    public async Task<int> RunOnceAsync(DateTime nowUtc)
    {
        var phase = self.State.Phase(nowUtc);
        if (phase is "expiring" or "grace" or "gated")
            await alerts.RaiseAsync("default", "selflicense." + phase, $"[Valvoria] Instance license: {phase}", self.State.Message).ConfigureAwait(false);
        // Each licence past its expiry is raised once, for tenants with the rule on.
        var expired = await db.Licenses.IgnoreQueryFilters().AsNoTracking()
            .Where(l => !l.Revoked && l.ExpiryUtc <= nowUtc
                && db.AlertRules.IgnoreQueryFilters().Any(r => r.TenantId == l.TenantId && r.Event == "license.expired" && r.Enabled)
                && !db.AlertLogs.IgnoreQueryFilters().Any(a => a.TenantId == l.TenantId && a.Event == "license.expired" && a.DedupeKey == l.Id))
            .Select(l => new { l.Id, l.TenantId, l.Licensee, l.Product, l.ExpiryUtc }).ToListAsync().ConfigureAwait(false);
        foreach (var l in expired)
            await alerts.RaiseAsync(l.TenantId, "license.expired", $"[Valvoria] License {l.Id} expired",
                $"License {l.Id} ({l.Licensee}, {l.Product}) expired on {l.ExpiryUtc:yyyy-MM-dd}.", l.Id, TimeSpan.FromDays(36500)).ConfigureAwait(false);

        var licenses = await db.Licenses.IgnoreQueryFilters().AsNoTracking()
            .Where(l => !l.Revoked && l.ContactEmail != null && l.ContactEmail != "")
            .Select(l => new { l.Id, l.TenantId, l.Product, l.Licensee, l.ContactEmail, l.ExpiryUtc, l.Seats, l.Trial, Used = l.Activations.Count() })
            .ToListAsync().ConfigureAwait(false);
        if (licenses.Count == 0) return 0;
        var sentPairs = await db.NotificationLogs.IgnoreQueryFilters().AsNoTracking()
            .Where(n => n.Kind == "seat-limit" || n.Kind.StartsWith("expiry-"))
            .Select(n => new { n.LicenseId, n.Kind })
            .ToListAsync().ConfigureAwait(false);
        var alreadySent = sentPairs.Select(n => (n.LicenseId, n.Kind)).ToHashSet();
        var productNames = (await db.Products.IgnoreQueryFilters().AsNoTracking()
            .Select(p => new { p.TenantId, p.Slug, p.Name }).ToListAsync().ConfigureAwait(false))
            .GroupBy(p => (p.TenantId, p.Slug)).ToDictionary(g => g.Key, g => g.First().Name);

        var byId = licenses.ToDictionary(l => l.Id);
        var due = ExpiryScanner.Due(
            licenses.Select(l => new LicenseSnapshot(l.Id, l.ContactEmail!, l.ExpiryUtc, false, l.Seats, l.Used, l.Trial)),
            alreadySent, nowUtc);

        var digest = new List<string>();
        foreach (var n in due)
        {
            var l = byId[n.LicenseId];
            var product = productNames.TryGetValue((l.TenantId, l.Product), out var name) && !string.IsNullOrEmpty(name) ? name : l.Product;
            try
            {
                if (n.Kind == "seat-limit") await notifications.SendSeatLimitAsync(n, l.Licensee, product).ConfigureAwait(false);
                else await notifications.SendExpiryWarningAsync(n, l.Licensee, product).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Notice {Kind} for licence {LicenseId} could not be sent; retrying on the next pass.", n.Kind, n.LicenseId);
                continue;
            }
            db.NotificationLogs.Add(new NotificationLog { TenantId = l.TenantId, LicenseId = l.Id, Kind = n.Kind, At = nowUtc });
            await db.SaveChangesAsync().ConfigureAwait(false);
            if (n.Kind == "seat-limit")
                await alerts.RaiseAsync(l.TenantId, "seat.limit", $"[Valvoria] License {l.Id} reached its seat limit",
                    $"License {l.Id} ({l.Licensee}, {product}) uses all of its {l.Seats} seat(s).", l.Id).ConfigureAwait(false);
            else
                await alerts.RaiseAsync(l.TenantId, "license.expiring", $"[Valvoria] License {l.Id} expires in {n.DaysLeft} day(s)",
                    $"License {l.Id} ({l.Licensee}, {product}) expires on {l.ExpiryUtc:yyyy-MM-dd}.", l.Id).ConfigureAwait(false);
            digest.Add($"{n.Kind}: {l.Id} ({l.Licensee}, {product}) → {n.Email}");
        }

        if (digest.Count > 0 && !string.IsNullOrWhiteSpace(vendorEmail))
        {
            try { await notifications.SendVendorDigestAsync(vendorEmail, digest).ConfigureAwait(false); }
            catch (Exception ex) { log.LogWarning(ex, "Vendor notification digest could not be sent."); }
        }
        return digest.Count;
    }
}
