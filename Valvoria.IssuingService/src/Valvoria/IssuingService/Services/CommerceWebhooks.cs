/*
 * Authenticates inbound commerce webhooks and turns them into normalised fulfilment events. A
 * caller resolves a provider name with TryParseProvider, reads the header named by
 * SignatureHeader, and passes the exact raw body to Verify. Verify recomputes an HMAC-SHA256 with
 * the shared secret and compares it with the header's value using fixed-time byte comparison.
 * Parse does no signature check of its own, so callers pair it with Verify. Parse picks a
 * per-provider reader that classifies the event as "issue" or "revoke", pulls the buyer email,
 * order id and a metadata object, and hands them to Build for the valvoria_* keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Verifies webhook signatures from commerce providers (Stripe, Lemon Squeezy,
/// Paddle, FastSpring) and maps a payment/refund/cancel event to a normalised
/// <see cref="FulfillEvent"/>. Constant-time compares.
/// </summary>
public static class CommerceWebhooks
{
    public static bool TryParseProvider(string? s, out CommerceProvider provider)
    {
        // An out parameter must be assigned on every path, so Stripe is the placeholder; callers
        // must ignore it when the method returns false.
        provider = CommerceProvider.Stripe;
        // Null becomes empty, then the input is trimmed and lower-cased invariantly, so "
        // Lemon-Squeezy " becomes "lemon-squeezy" and maps to LemonSqueezy.
        switch ((s ?? "").Trim().ToLowerInvariant())
        {
            case "stripe": provider = CommerceProvider.Stripe; return true;
            case "lemonsqueezy": case "lemon-squeezy": case "lemon": provider = CommerceProvider.LemonSqueezy; return true;
            case "paddle": provider = CommerceProvider.Paddle; return true;
            case "fastspring": provider = CommerceProvider.FastSpring; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Any enum value without a case gets an empty header name.
    /// </summary>
    public static string SignatureHeader(CommerceProvider p) => p switch
    {
        CommerceProvider.Stripe => "Stripe-Signature",
        CommerceProvider.LemonSqueezy => "X-Signature",
        CommerceProvider.Paddle => "Paddle-Signature",
        CommerceProvider.FastSpring => "X-FS-Signature",
        _ => "",
    };

    /// <summary>Verify provider signature over exact raw body bytes. Constant-time.</summary>
    public static bool Verify(CommerceProvider provider, string? secret, string rawBody, string? signatureHeader)
    {
        // A missing secret or header rejects the request before any hashing.
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(signatureHeader)) return false;
        switch (provider)
        {
            case CommerceProvider.Stripe:
            {
                // For a header such as "t=123,v1=aa,v1=bb", t is the timestamp and every v1 entry
                // is a candidate; other keys are ignored, and a match against any candidate
                // passes.
                var (t, sigs) = ParsePairs(signatureHeader, ',', "t", "v1");
                if (t is null || sigs.Count == 0) return false;
                // The signed text is the timestamp, a dot, then the raw body, so the body must be
                // the unmodified request text.
                string want = HexHmac(secret, t + "." + rawBody);
                foreach (var s in sigs) if (ConstEqHex(want, s)) return true;
                return false;
            }
            case CommerceProvider.Paddle:
            {
                // Paddle uses the same scheme with ';' between pairs, ts and h1 keys, and a colon
                // joining the timestamp to the body.
                var (ts, h1s) = ParsePairs(signatureHeader, ';', "ts", "h1");
                if (ts is null || h1s.Count == 0) return false;
                string want = HexHmac(secret, ts + ":" + rawBody);
                foreach (var s in h1s) if (ConstEqHex(want, s)) return true;
                return false;
            }
            case CommerceProvider.LemonSqueezy:
                // The whole header is taken as the hex digest of the body alone, with no
                // timestamp.
                return ConstEqHex(HexHmac(secret, rawBody), signatureHeader);
            case CommerceProvider.FastSpring:
                // The digest here is base64, which is case-sensitive, so the comparison only trims
                // and does not lower-case.
                return ConstEqExact(Base64Hmac(secret, rawBody), signatureHeader);
            default:
                return false;
        }
    }

    /// <summary>Map a parsed commerce webhook to a <see cref="FulfillEvent"/>.</summary>
    public static FulfillEvent? Parse(CommerceProvider provider, string rawBody, string? tenant)
    {
        JsonDocument doc;
        // Malformed JSON yields null, the same result as an unhandled event type, so callers
        // cannot tell the two apart.
        try { doc = JsonDocument.Parse(rawBody); } catch { return null; }
        // The document is disposed after mapping; every value is read out as a string before that,
        // so the returned event does not depend on it.
        using (doc)
        {
            var root = doc.RootElement;
            return provider switch
            {
                CommerceProvider.Stripe => ParseStripe(root, tenant),
                CommerceProvider.LemonSqueezy => ParseLemon(root, tenant),
                CommerceProvider.Paddle => ParsePaddle(root, tenant),
                CommerceProvider.FastSpring => ParseFastSpring(root, tenant),
                _ => null,
            };
        }
    }

    private static FulfillEvent? ParseStripe(JsonElement root, string? tenant)
    {
        string t = Str(root, "type") ?? "";
        var kind = ClassifyStripe(t);
        if (kind is null) return null;
        // A missing data.object leaves a default element, and Str returns null for anything that
        // is not an object.
        var obj = (root.TryGetProperty("data", out var d) && d.TryGetProperty("object", out var o)) ? o : default;
        var meta = (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty("metadata", out var m)) ? m : default;
        // The email is taken from customer_email first, then customer_details.email, then
        // receipt_email.
        string? email = Str(obj, "customer_email");
        if (email is null)
        {
            email = obj.TryGetProperty("customer_details", out var cd) ? Str(cd, "email") : null;
            if (email is null) email = Str(obj, "receipt_email");
        }
        // The order id prefers the data object's id and falls back to the event's own id.
        string? order = Str(obj, "id") ?? Str(root, "id");
        return Build(kind!, tenant, meta, email, order);
    }

    /// <summary>
    /// A failed invoice payment is treated like a refund or cancellation and revokes.
    /// </summary>
    private static string? ClassifyStripe(string t) => t switch
    {
        "checkout.session.completed" or "invoice.paid" or "invoice.payment_succeeded" => "issue",
        "charge.refunded" or "refund.created" or "customer.subscription.deleted" => "revoke",
        "invoice.payment_failed" => "revoke",
        _ => null,
    };

    private static FulfillEvent? ParseLemon(JsonElement root, string? tenant)
    {
        // The event name and custom_data both live under the top-level meta object, and
        // custom_data supplies the valvoria_* keys.
        var meta = root.TryGetProperty("meta", out var m) ? m : default;
        string name = Str(meta, "event_name") ?? "";
        string? kind = name switch
        {
            "order_created" or "subscription_created" or "subscription_payment_success" or "license_key_created" => "issue",
            "subscription_expired" or "order_refunded" or "subscription_cancelled" => "revoke",
            "subscription_payment_failed" => "revoke",
            _ => null,
        };
        if (kind is null) return null;
        var custom = (meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("custom_data", out var cd)) ? cd : default;
        var attrs = (root.TryGetProperty("data", out var data) && data.TryGetProperty("attributes", out var a)) ? a : default;
        string? email = Str(attrs, "user_email");
        // The order id is data.id, which Str may render from a JSON number.
        string? order = root.TryGetProperty("data", out var dt) ? Str(dt, "id") : null;
        return Build(kind, tenant, custom, email, order);
    }

    private static FulfillEvent? ParsePaddle(JsonElement root, string? tenant)
    {
        string t = Str(root, "event_type") ?? "";
        string? kind = t switch
        {
            "transaction.completed" or "transaction.paid" or "subscription.activated" => "issue",
            "subscription.canceled" or "transaction.refunded" or "adjustment.created" => "revoke",
            "transaction.payment_failed" => "revoke",
            _ => null,
        };
        if (kind is null) return null;
        var data = root.TryGetProperty("data", out var d) ? d : default;
        var custom = (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("custom_data", out var c)) ? c : default;
        // If data.customer exists, only its email is used, even when that is null; customer_email
        // is read only when there is no customer object.
        string? email = data.TryGetProperty("customer", out var cust) ? Str(cust, "email") : Str(data, "customer_email");
        string? order = Str(data, "id");
        return Build(kind, tenant, custom, email, order);
    }

    private static FulfillEvent? ParseFastSpring(JsonElement root, string? tenant)
    {
        JsonElement ev = default;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("events", out var evs) && evs.ValueKind == JsonValueKind.Array)
        {
            // Only the first event is used, whether it comes from an "events" array or a top-level
            // array; later events are ignored.
            foreach (var e in evs.EnumerateArray()) { ev = e; break; }
        }
        else if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in root.EnumerateArray()) { ev = e; break; }
        }
        // An empty array, a missing events property or a non-object entry all give null.
        if (ev.ValueKind != JsonValueKind.Object) return null;
        string t = Str(ev, "type") ?? "";
        string? kind = t switch
        {
            "order.completed" => "issue",
            "order.refund" or "subscription.canceled" or "subscription.deactivated" => "revoke",
            _ => null,
        };
        if (kind is null) return null;
        var data = ev.TryGetProperty("data", out var d) ? d : default;
        // FastSpring tags act as the metadata object for Build.
        var custom = (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("tags", out var c)) ? c : default;
        string? email = data.TryGetProperty("customer", out var cust) ? Str(cust, "email") : null;
        if (email is null) email = Str(data, "customer_email");
        // The order id is tried as order, then id, then reference.
        string? order = Str(data, "order") ?? Str(data, "id") ?? Str(data, "reference");
        return Build(kind, tenant, custom, email, order);
    }

    private static FulfillEvent Build(string kind, string? tenant, JsonElement meta, string? email, string? order)
    {
        // Meta may be a default element or a non-object; Str then returns null for every key,
        // leaving product, tier and seats unset.
        string? product = Str(meta, "valvoria_product");
        string? tier = Str(meta, "valvoria_tier");
        // Licensee falls back to the buyer email when valvoria_licensee is absent or blank.
        string? licensee = Str(meta, "valvoria_licensee") ?? email;
        // Seats stay null when absent or not an integer: "5" and the number 5 both give 5, but
        // "5.0" or "abc" give null.
        int? seats = null;
        string? s = Str(meta, "valvoria_seats");
        if (s is not null && int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int v)) seats = v;
        return new FulfillEvent(kind, string.IsNullOrWhiteSpace(licensee) ? email : licensee,
            product, tier, seats, null, order, email, tenant);
    }

    private static string? Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        // Strings, numbers and booleans are returned as text, with numbers in their raw JSON form;
        // objects, arrays and JSON null give null.
        return v.ValueKind == JsonValueKind.String ? v.GetString() :
            (v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? v.ToString() : null);
    }

    /// <summary>
    /// Each pair is split at its first '=' only, so '=' characters inside a value are kept; pairs
    /// without '=' are skipped, and a repeated timestamp key keeps the last value.
    /// </summary>
    private static (string? ts, List<string> sigs) ParsePairs(string header, char sep, string tsKey, string sigKey)
    {
        string? ts = null;
        var sigs = new List<string>();
        foreach (var part in header.Split(sep))
        {
            var kv = part.Split('=', 2);
            if (kv.Length != 2) continue;
            string k = kv[0].Trim();
            string v = kv[1].Trim();
            if (k == tsKey) ts = v;
            else if (k == sigKey) sigs.Add(v);
        }
        return (ts, sigs);
    }

    private static string HexHmac(string secret, string data)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes(data));
        var sb = new StringBuilder(d.Length * 2);
        // "x2" produces lowercase hex, two characters per byte, 64 characters for SHA-256, which
        // is what ConstEqHex expects.
        foreach (var b in d) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static string Base64Hmac(string secret, string data)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    private static bool ConstEqHex(string expectedLowerHex, string provided)
    {
        var a = Encoding.UTF8.GetBytes(expectedLowerHex);
        // The provided value is trimmed and lower-cased, so an uppercase hex signature still
        // matches the lowercase expected digest.
        var b = Encoding.UTF8.GetBytes(provided.Trim().ToLowerInvariant());
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    private static bool ConstEqExact(string expected, string provided)
    {
        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(provided.Trim());
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
