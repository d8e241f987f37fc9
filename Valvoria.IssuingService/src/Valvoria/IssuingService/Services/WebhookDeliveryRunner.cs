/*
 * Delivers pending credit events as HTTP POSTs to each tenant's event webhook URL and records the
 * outcome on each event. RunOnceAsync loads every tenant that has a URL and picks the oldest due,
 * undelivered events of those tenants. It builds each body with Payload and EventName and signs it
 * when the tenant has a secret. It then updates the attempt count, delivery time, error and next
 * retry time, and saves every change together after the loop.
 */
using System.Globalization;
using System.Text;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;
namespace Valvoria.IssuingService.Services;
public sealed class WebhookDeliveryRunner
{
    public const int MaxAttempts = 6;
    private readonly ValvoriaDbContext _db;
    private readonly HttpClient _http;
    public WebhookDeliveryRunner(ValvoriaDbContext db, HttpClient http)
    { _db = db; _http = http; }
    public async Task<int> RunOnceAsync(DateTime nowUtc, int batchSize = 100)
    {
        // Query filters are bypassed so tenants of every workspace are read; an empty URL counts
        // the same as no URL.
        var tenants = (await _db.Tenants.IgnoreQueryFilters()
            .Where(t => t.EventWebhookUrl != null && t.EventWebhookUrl != "")
            .Select(t => new { t.Id, t.EventWebhookUrl, t.EventWebhookSecret })
            .ToListAsync().ConfigureAwait(false)).ToDictionary(t => t.Id, t => (t.EventWebhookUrl, t.EventWebhookSecret));
        if (tenants.Count == 0) return 0;

        var tenantIds = tenants.Keys.ToList();
        // Events of tenants without a URL are never selected and keep their attempt count. Events
        // that have used all attempts, or whose retry time lies after nowUtc, wait; the rest are
        // taken oldest At first, up to batchSize.
        var due = await _db.CreditEvents.IgnoreQueryFilters()
            .Where(e => e.DeliveredUtc == null && e.Attempts < MaxAttempts
                && (e.NextAttemptUtc == null || e.NextAttemptUtc <= nowUtc)
                && tenantIds.Contains(e.TenantId))
            .OrderBy(e => e.At).Take(batchSize).ToListAsync().ConfigureAwait(false);

        int done = 0;
        foreach (var e in due)
        {
            var (url, secret) = tenants[e.TenantId];
            var payload = Payload(e);
            bool ok; string? err = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                req.Headers.TryAddWithoutValidation("X-Valvoria-Event", EventName(e.Type));
                req.Headers.TryAddWithoutValidation("X-Valvoria-Delivery", e.Id.ToString());
                if (!string.IsNullOrEmpty(secret)) req.Headers.TryAddWithoutValidation("X-Valvoria-Signature", WebhookSignature.Compute(secret, payload));
                using var resp = await _http.SendAsync(req).ConfigureAwait(false);
                // Only a 2xx status counts as delivered; an exception from the send is recorded by
                // its type name and message instead.
                ok = (int)resp.StatusCode is >= 200 and < 300;
                if (!ok) err = "HTTP " + (int)resp.StatusCode;
            }
            catch (Exception ex) { ok = false; err = ex.GetType().Name + ": " + ex.Message; }

            e.Attempts += 1;
            if (ok) { e.DeliveredUtc = nowUtc; e.NextAttemptUtc = null; e.LastError = null; done++; }
            else
            {
                e.LastError = err is { Length: > 512 } ? err[..512] : err;
                // Backoff doubles from 30 seconds with a one-hour cap. After failed attempts 1 to
                // 5, the next try comes 30, 60, 120, 240 and 480 seconds later. At the sixth
                // failure NextAttemptUtc is cleared and the event is no longer picked.
                e.NextAttemptUtc = e.Attempts >= MaxAttempts ? null : nowUtc.AddSeconds(Math.Min(3600, 30 * Math.Pow(2, e.Attempts - 1)));
            }
        }
        // Nothing from this pass is persisted until this single save after the loop.
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return done;
    }

    // Wire event name; every type is published under `credit.pool.`.
    internal static string EventName(string type) => type switch
    {
        "low" => "credit.pool.low", "exhausted" => "credit.pool.exhausted", _ => "credit.pool." + type,
    };

    // The CreditEvent wire body; At as ISO-8601.
    internal static string Payload(CreditEvent e)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        sb.Append("\"id\":\"").Append(e.Id).Append("\",");
        sb.Append("\"type\":\"").Append(EventName(e.Type)).Append("\",");
        sb.Append("\"tenant\":\"").Append(JsonEscape(e.TenantId)).Append("\",");
        sb.Append("\"poolId\":\"").Append(e.PoolId).Append("\",");
        sb.Append("\"licenseId\":\"").Append(JsonEscape(e.LicenseId)).Append("\",");
        sb.Append("\"balance\":").Append(e.Balance).Append(',');
        sb.Append("\"suggestedTopUp\":").Append(e.SuggestedTopUp?.ToString(CultureInfo.InvariantCulture) ?? "null").Append(',');
        sb.Append("\"at\":\"").Append(e.At.ToString("O")).Append('"');
        sb.Append('}');
        return sb.ToString();
    }

    private static string JsonEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
