/*
 * Sends tenant alert emails for a fixed set of event keys, using per-event rules, recipient lists
 * and a dedupe log kept in the database. RaiseAsync validates the key against AlertEvents and
 * loads the tenant's rule. It skips events already logged within the window, picks a sender
 * through ResolveSender and writes an AlertLog row after trying every recipient. ResolveSender
 * prefers the tenant's own SMTP settings, decrypting the stored password with the key held by
 * KekHolder, and otherwise falls back to the global settings. SendTestAsync uses the same sender
 * resolution but returns the failure to its caller.
 */
namespace Valvoria.IssuingService.Services;

using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>The canonical alert events the service can raise (key → human name + category), so a tenant can only
/// configure events the service actually emits.</summary>
public static class AlertEvents
{
    /// <summary>
    /// Ten events in three categories; IsValid looks only at Key.
    /// </summary>
    public static readonly IReadOnlyList<AlertEventDef> All = new[]
    {
        new AlertEventDef("license.expiring", "License expiring", "A customer license is approaching its expiry date.", "Licensing"),
        new AlertEventDef("license.expired", "License expired", "A customer license has expired.", "Licensing"),
        new AlertEventDef("seat.limit", "Seat limit reached", "A license hit its seat limit on an activation attempt.", "Licensing"),
        new AlertEventDef("license.revoked", "License revoked", "A license was revoked.", "Licensing"),
        new AlertEventDef("selflicense.expiring", "Instance license expiring", "This Valvoria instance's OWN license is nearing expiry.", "This instance"),
        new AlertEventDef("selflicense.grace", "Instance license in grace", "This instance's license expired and is in the read-only grace window.", "This instance"),
        new AlertEventDef("selflicense.gated", "Instance gated", "This instance has no valid license — provisioning/runtime has stopped.", "This instance"),
        new AlertEventDef("system.error", "Server error", "An unhandled server error (HTTP 500) occurred.", "System"),
        new AlertEventDef("system.db_error", "Database error", "The service could not reach its database.", "System"),
        new AlertEventDef("system.cron_failed", "Scheduled job failed", "A scheduled job (expiry scan or webhook delivery) failed.", "System"),
    };
    /// <summary>
    /// Exact, case-sensitive key match; null returns false instead of throwing.
    /// </summary>
    public static bool IsValid(string key) => key is not null && All.Any(e => e.Key == key);
}

/// <summary>Holds this instance's KEK so alerting can unprotect a tenant's stored SMTP password.</summary>
public sealed class KekHolder
{
    /// <summary>
    /// Raw key bytes passed to TenantSigning.Unprotect when a tenant's SMTP password is decrypted.
    /// </summary>
    public byte[] Kek { get; }
    public KekHolder(byte[] kek) { Kek = kek; }
}

/// <summary>Sends alerts through the tenant's configured SMTP, deduped per (tenant, event, dedupeKey) over a configurable window so a
/// condition doesn't re-fire every cron tick. Alerting is fire-and-forget: a mail failure is logged, never thrown into the caller's path.</summary>
public sealed class AlertService
{
    private readonly ValvoriaDbContext _db;
    private readonly KekHolder _kek;
    /// <summary>
    /// Fallback used only when the tenant has no enabled SMTP host of its own.
    /// </summary>
    private readonly SmtpOptions? _globalSmtp;
    private readonly ILogger<AlertService> _log;

    public AlertService(ValvoriaDbContext db, KekHolder kek, ILogger<AlertService> log, SmtpOptions? globalSmtp = null)
    {
        _db = db;
        _kek = kek;
        _log = log;
        _globalSmtp = globalSmtp;
    }

    /// <summary>Raise an alert for a tenant event if the rule is enabled and not already sent within the dedupe window.</summary>
    public async Task RaiseAsync(string tenantId, string eventKey, string subject, string body, string? dedupeKey = null, TimeSpan? dedupeWindow = null)
    {
        // Every failure, database errors included, is caught and logged by the outer handler, so
        // callers never see an exception.
        try
        {
            if (!AlertEvents.IsValid(eventKey)) return;
            // IgnoreQueryFilters bypasses any global query filters, so tenant scoping here rests
            // on the explicit TenantId comparison.
            var rule = await _db.AlertRules.IgnoreQueryFilters().FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Event == eventKey);
            if (rule is null || !rule.Enabled) return;
            var recipients = SplitRecipients(rule.Recipients);
            if (recipients.Count == 0) return;
            var window = dedupeWindow ?? TimeSpan.FromHours(24);
            // A null dedupeKey becomes empty, so all unkeyed raises of one event share a single
            // slot; with the default 24 h window a second unkeyed raise 3 h later is dropped.
            var key = dedupeKey ?? "";
            var since = DateTime.UtcNow - window;
            var already = await _db.AlertLogs.IgnoreQueryFilters().AnyAsync(l => l.TenantId == tenantId && l.Event == eventKey && l.DedupeKey == key && l.SentUtc >= since);
            if (already) return;

            var sender = ResolveSender(tenantId);
            if (sender is null) { _log.LogWarning("Alert '{Event}' for tenant {Tenant} not sent: no SMTP configured (set it in the dashboard or VALVORIA_SMTP_*).", eventKey, tenantId); return; }

            foreach (var to in recipients)
            {
                try
                {
                    // Each recipient is sent separately, so one failing address does not stop the
                    // rest.
                    await sender.SendAsync(new EmailMessage(to, subject, body));
                }
                catch (Exception mex) { _log.LogWarning(mex, "Alert '{Event}' failed to send to {To}.", eventKey, to); }
            }
            // Logged once after the loop even when every send failed, so the window suppresses
            // repeats either way; SentUtc is taken after sending.
            _db.AlertLogs.Add(new AlertLog { TenantId = tenantId, Event = eventKey, DedupeKey = key, SentUtc = DateTime.UtcNow });
            await _db.SaveChangesAsync();
        }
        catch (Exception ex) { _log.LogWarning(ex, "Alert dispatch for '{Event}' (tenant {Tenant}) failed.", eventKey, tenantId); }
    }

    /// <summary>Send a test email to verify the resolved SMTP settings. Returns (ok, error).</summary>
    public async Task<(bool ok, string? error)> SendTestAsync(string tenantId, string toEmail)
    {
        var sender = ResolveSender(tenantId);
        if (sender is null) return (false, "No SMTP is configured — enable it (or set VALVORIA_SMTP_*) before sending a test.");
        // A send failure comes back as the exception message, not as a thrown exception.
        try
        {
            await sender.SendAsync(new EmailMessage(toEmail, "Valvoria alert test", "This is a test email from your Valvoria instance. If you received it, your alert SMTP settings work."));
            return (true, null);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Alert test email to {To} failed.", toEmail); return (false, ex.Message); }
    }

    private IEmailSender? ResolveSender(string tenantId)
    {
        // Tenant settings win only when enabled and with a non-blank Host; this read is
        // synchronous, unlike the others here.
        var cfg = _db.AlertSmtpConfigs.IgnoreQueryFilters().FirstOrDefault(c => c.TenantId == tenantId);
        if (cfg is not null && cfg.Enabled && !string.IsNullOrWhiteSpace(cfg.Host))
        {
            string? pass = null;
            // A password that fails to decrypt is discarded and the sender is built with no
            // password.
            if (!string.IsNullOrEmpty(cfg.PasswordEnc)) { try { pass = TenantSigning.Unprotect(cfg.PasswordEnc, _kek.Kek); } catch { pass = null; } }
            // Blank From fields fall back to fixed defaults; Port, User and UseSsl are copied as
            // stored.
            return new SmtpEmailSender(new SmtpOptions
            {
                Host = cfg.Host, Port = cfg.Port, User = cfg.User, Password = pass,
                FromAddress = string.IsNullOrWhiteSpace(cfg.FromAddress) ? "no-reply@localhost" : cfg.FromAddress,
                FromName = string.IsNullOrWhiteSpace(cfg.FromName) ? "Valvoria" : cfg.FromName,
                UseSsl = cfg.UseSsl,
            });
        }
        // Global settings need only a non-blank Host; with neither source usable the result is
        // null and callers skip sending.
        if (_globalSmtp is not null && !string.IsNullOrWhiteSpace(_globalSmtp.Host)) return new SmtpEmailSender(_globalSmtp);
        return null;
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, trims, drops empties and removes duplicates
    /// ignoring case: "ops, OPS;dev" yields two entries, and null yields an empty list.
    /// </summary>
    private static List<string> SplitRecipients(string s) =>
        (s ?? "").Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                 .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
