/*
 * Drives the service's inbound payment webhooks, its outbound event webhook and its billing
 * checkout end to end, each test booting its own ServiceFactory with the settings it needs. Send
 * builds a raw request with optional headers and asserts the expected status. Hmac computes the
 * lowercase hex HMAC-SHA256 that the service checks, and Sql writes rows directly for state that
 * no ordinary route sets. Hook is a local listener that records the event webhooks a
 * cron-triggered delivery pass sends, and BillingStub takes the checkout API calls. Dispose clears
 * the extra settings, because the factory leaves them in the environment.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using Valvoria.Stubs.Billing;
using static System.Net.HttpStatusCode;

namespace Valvoria.Tests.Service;

public class WebhookBillingTests : IDisposable
{
    const string Secret = "whsec_test", Cron = "cron-test";

    // ServiceFactory leaves its settings in the process environment; clear the ones set here.
    public void Dispose()
    {
        foreach (var k in new[] { "WEBHOOK_SECRET", "CRON_SECRET", "LS_API_KEY", "LS_STORE_ID", "LS_API_URL" }) Environment.SetEnvironmentVariable("VALVORIA_" + k, null);
    }

    static ServiceFactory Boot(params (string, string)[] env) => new(env.ToDictionary(e => e.Item1, e => (string?)e.Item2));

    static async Task<JsonElement> Send(HttpClient c, string url, string? body = null, HttpStatusCode want = OK, params (string, string)[] headers)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, url);
        if (body is not null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        foreach (var (k, v) in headers) req.Headers.Add(k, v);
        var res = await c.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(want == res.StatusCode, $"{url}: {(int)res.StatusCode} {text}");
        // A body that is not a JSON object yields a default JsonElement; Clone detaches the
        // element from the parsed document.
        return text.StartsWith('{') ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }
    static Task<JsonElement> Post(HttpClient c, string url, object body, HttpStatusCode want = OK) => Send(c, url, JsonSerializer.Serialize(body), want);
    /// <summary>
    /// Lowercase hex, 64 characters for the 32-byte HMAC-SHA256 digest.
    /// </summary>
    static string Hmac(string secret, string data) => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    static (string, string) Sig(string key, string body) => ("X-Valvoria-Signature", Hmac(key, body));
    static string Str(JsonElement e, string p) => e.GetProperty(p).GetString()!;

    // No non-platform route sets a tenant's plan or a plan's billing variant: the test writes its own database (Npgsql).
    static async Task Sql(ServiceFactory f, string sql, string value)
    {
        await using var conn = new NpgsqlConnection(f.ConnectionString);
        await conn.OpenAsync();
        // The caller's SQL is fixed text and the single value is bound as @v.
        await new NpgsqlCommand(sql, conn) { Parameters = { new("v", value) } }.ExecuteNonQueryAsync();
    }
    static async Task<int> Deliver(HttpClient c, string secret = Cron, HttpStatusCode want = OK)
    {
        var r = await Send(c, "/internal/webhooks/deliver", "", want, ("X-Cron-Secret", secret));
        // A non-OK call returns -1 and reads no processed count.
        return want == OK ? r.GetProperty("processed").GetInt32() : -1;
    }

    [Fact]
    public async Task Fulfill_SignedOrderIssuesOneLicence_TenantRouteUsesRotatedSecret_RefusalsAnswered()
    {
        using var f = Boot(("VALVORIA_WEBHOOK_SECRET", Secret));
        var c = f.CreateClient();
        var body = """{"type":"paid","licensee":"Acme","product":"app","seats":2,"orderRef":"ord-1","email":"buyer@acme.io"}""";
        // The identical order sent twice answers exists with the same licence id, so only one
        // licence is issued.
        var first = await Send(c, "/webhooks/fulfill", body, headers: Sig(Secret, body));
        var again = await Send(c, "/webhooks/fulfill", body, headers: Sig(Secret, body));
        Assert.Equal(("issued", "exists", Str(first, "licenseId")), (Str(first, "status"), Str(again, "status"), Str(again, "licenseId")));
        await Send(c, "/webhooks/fulfill", body, Unauthorized, Sig("other", body));

        // Per tenant: its own secret, none until rotated; a rotation retires the previous one.
        body = body.Replace("ord-1", "ord-2");
        // The tenant route answers 503 until a secret has been rotated for that tenant, even when
        // the body is signed with the global secret.
        await Send(c, "/webhooks/fulfill/default", body, ServiceUnavailable, Sig(Secret, body));
        var old = Str(await Post(f.Admin(), "/admin/webhook-secret/rotate", new { }), "webhookSecret");
        // The second rotation replaces old, so a signature made with old is then refused with 401.
        var rot = await Post(f.Admin(), "/admin/webhook-secret/rotate", new { });
        Assert.Equal("/webhooks/fulfill/default", Str(rot, "fulfillPath"));
        await Send(c, "/webhooks/fulfill/default", body, Unauthorized, Sig(old, body));
        Assert.Equal("issued", Str(await Send(c, "/webhooks/fulfill/default", body, headers: Sig(Str(rot, "webhookSecret"), body)), "status"));
        // An unknown tenant answers 404 whatever the signature.
        await Send(c, "/webhooks/fulfill/nobody", body, NotFound, Sig(old, body));
    }

    [Fact]
    public async Task Commerce_EachProviderVerifiedAndMapped_RefundRevokes_RefusalsAnswered()
    {
        using var f = Boot();
        var c = f.CreateClient();
        var s = Str(await Post(f.Admin(), "/admin/webhook-secret/rotate", new { }), "webhookSecret");
        var meta = """{"valvoria_product":"app","valvoria_seats":"3"}""";
        // valvoria_seats is the string "3" in every case; the first licence later reads seats 3,
        // so the string is parsed as a number.
        var stripe = """{"id":"evt_1","type":"checkout.session.completed","data":{"object":{"id":"cs_1","customer_email":"a@x.io","metadata":""" + meta + "}}}";
        var cases = new (string Provider, string Header, string Body)[]
        {
            ("stripe", "Stripe-Signature", stripe),
            ("lemonsqueezy", "X-Signature", """{"meta":{"event_name":"order_created","custom_data":""" + meta + """},"data":{"id":"ls_1","attributes":{"user_email":"b@x.io"}}}"""),
            ("paddle", "Paddle-Signature", """{"event_type":"transaction.completed","data":{"id":"txn_1","customer_email":"c@x.io","custom_data":""" + meta + "}}"),
            ("fastspring", "X-FS-Signature", """{"events":[{"type":"order.completed","data":{"order":"fs_1","customer":{"email":"d@x.io"},"tags":""" + meta + "}}]}"),
        };
        // Each provider's own signature scheme over the raw body.
        static string Sign(string provider, string key, string body) => provider switch
        {
            "stripe" => "t=17,v1=" + Hmac(key, "17." + body),
            "paddle" => "ts=5;h1=" + Hmac(key, "5:" + body),
            "fastspring" => Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(body))),
            _ => Hmac(key, body),
        };
        (string, string) St(string b) => ("Stripe-Signature", Sign("stripe", s, b));
        // Keeps the licence from the first case, the checkout cs_1, which the refund later
        // revokes.
        string? first = null;
        foreach (var (p, header, body) in cases)
        {
            // Each provider first gets the body signed with the wrong key and must answer 401,
            // then the same body signed with s.
            await Send(c, $"/webhooks/commerce/{p}/default", body, Unauthorized, (header, Sign(p, "wrong", body)));
            var r = await Send(c, $"/webhooks/commerce/{p}/default", body, headers: (header, Sign(p, s, body)));
            Assert.True("issued" == Str(r, "status"), p);
            first ??= Str(r, "licenseId");
        }
        var lic = await Send(f.Admin(), "/admin/licenses/" + first);
        // The licensee is taken from the customer email, since the event carries no other name.
        Assert.Equal(("a@x.io", 3), (Str(lic, "licensee"), lic.GetProperty("seats").GetInt32()));

        // The refund names only the id cs_1, which is enough for the service to find and revoke
        // the licence issued from that checkout.
        var refund = """{"type":"charge.refunded","data":{"object":{"id":"cs_1"}}}""";
        var rv = await Send(c, "/webhooks/commerce/stripe/default", refund, headers: St(refund));
        Assert.Equal(("revoked", first), (Str(rv, "status"), Str(rv, "licenseId")));

        var ping = """{"type":"customer.created"}"""; // an event no provider mapping fulfils
        Assert.Equal("ignored", Str(await Send(c, "/webhooks/commerce/stripe/default", ping, headers: St(ping)), "status"));
        // An unknown provider answers 404 even when no signature header is sent.
        await Send(c, "/webhooks/commerce/gumroad/default", stripe, NotFound);
        await Send(c, "/webhooks/commerce/stripe/nobody", stripe, NotFound, St(stripe));
    }

    [Fact]
    public async Task EventWebhook_SetGetClear_GatedByPlan_DeliverNeedsCronSecret()
    {
        using var f = Boot();
        var a = f.Admin();
        // The plan is written by SQL on the default tenant; free gets 402, growth lets the webhook
        // be set.
        Task Plan(string key) => Sql(f, "update \"Tenants\" set \"Plan\" = @v where \"Id\" = 'default'", key);
        await Plan("free");
        await Post(a, "/admin/event-webhook", new { url = "http://127.0.0.1:9/hook" }, PaymentRequired);
        await Plan("growth");
        await Post(a, "/admin/event-webhook", new { url = "ftp://127.0.0.1/hook" }, BadRequest);
        Assert.StartsWith("whsec_", Str(await Post(a, "/admin/event-webhook", new { url = "http://127.0.0.1:9/hook" }), "secret"));
        // The GET reports hasSecret instead of returning the secret.
        Assert.Equal("""{"url":"http://127.0.0.1:9/hook","hasSecret":true,"enabled":true}""", (await Send(a, "/admin/event-webhook")).GetRawText());
        Assert.Equal(OK, (await a.DeleteAsync("/admin/event-webhook")).StatusCode);
        // Deleting clears the URL and disables the webhook, but the secret stays, so hasSecret
        // remains true.
        Assert.Equal("""{"url":null,"hasSecret":true,"enabled":false}""", (await Send(a, "/admin/event-webhook")).GetRawText());
        await Deliver(f.CreateClient(), Cron, ServiceUnavailable); // no VALVORIA_CRON_SECRET
    }

    [Fact]
    public async Task EventWebhook_CreditThresholdEvent_DeliveredSigned_FailureRetriedLater_Listed()
    {
        // Hook is declared before the factory, so the factory is disposed first and the listener
        // stays up while the service shuts down.
        using var hook = new Hook();
        using var f = Boot(("VALVORIA_CRON_SECRET", Cron));
        var a = f.Admin();
        var secret = Str(await Post(a, "/admin/event-webhook", new { url = hook.Url + "/hook" }), "secret");
        await Post(a, "/admin/products", new { name = "Meter", slug = "meter" });
        var lic = Str(await Post(a, "/admin/licenses", new { product = "meter", licensee = "Acme" }), "id");
        // The pool has lowThreshold 50; granting 100 and deducting 60 leaves 40, below the
        // threshold, which queues one credit.pool.low event.
        var pool = Str(await Post(a, "/admin/credit-pools", new { licenseId = lic, product = "meter", name = "main", lowThreshold = 50 }, Created), "id");
        await Post(a, $"/admin/credit-pools/{pool}/grant", new { amount = 100 });
        await Post(a, $"/admin/credit-pools/{pool}/deduct", new { amount = 60 });

        var cron = f.CreateClient();
        await Deliver(cron, "wrong", Unauthorized);
        Assert.Equal(1, await Deliver(cron));
        var (headers, body) = Assert.Single(hook.Received);
        // The signature is HMAC-SHA256 of the raw body, keyed with the secret returned when the
        // webhook was set.
        Assert.Equal(Hmac(secret, body), headers["X-Valvoria-Signature"]);
        Assert.Equal("credit.pool.low", headers["X-Valvoria-Event"]);
        var ev = JsonDocument.Parse(body).RootElement;
        Assert.Equal((lic, 40L), (Str(ev, "licenseId"), ev.GetProperty("balance").GetInt64()));

        hook.Status = 500;
        // Deducting the last 40 empties the pool and queues credit.pool.exhausted. With Status 500
        // the first pass fails it, and the second pass finds nothing due yet, so both passes
        // report 0.
        await Post(a, $"/admin/credit-pools/{pool}/deduct", new { amount = 40 });
        Assert.Equal((0, 0), (await Deliver(cron), await Deliver(cron)));
        Assert.Equal(2, hook.Received.Count); // the failed one waits for its retry time

        var rows = (await Send(a, "/admin/event-webhook/deliveries")).GetProperty("deliveries").EnumerateArray();
        // The list shows the pending exhausted event first, with one attempt and its HTTP 500
        // error, then the delivered low event with an empty lastError.
        Assert.Equal(["pending credit.pool.exhausted 1 HTTP 500", "delivered credit.pool.low 1 "],
            rows.Select(r => $"{Str(r, "state")} {Str(r, "type")} {r.GetProperty("attempts")} {r.GetProperty("lastError")}"));

        // Once its retry time has come (moved back in the database rather than waited for), the next pass delivers it.
        hook.Status = 200;
        // The stored Type is matched as exhausted, while the delivery list shows it as
        // credit.pool.exhausted.
        await Sql(f, "update \"CreditEvents\" set \"NextAttemptUtc\" = now() - interval '1 minute' where \"Type\" = @v", "exhausted");
        Assert.Equal(1, await Deliver(cron));
        Assert.Equal(3, hook.Received.Count);
        var retried = (await Send(a, "/admin/event-webhook/deliveries?state=delivered")).GetProperty("deliveries")[0];
        // Two attempts: the failed one and this successful retry.
        Assert.Equal(("credit.pool.exhausted", 2), (Str(retried, "type"), retried.GetProperty("attempts").GetInt32()));
    }

    [Fact]
    public async Task Checkout_BillingOffAnswersNotConfigured_ElsePostsToProviderAndReturnsItsUnpaidCheckout()
    {
        using (var off = Boot())
            Assert.Equal("Billing is not configured.", Str(await Post(off.Admin(), "/admin/billing/checkout", new { plan = "growth" }, ServiceUnavailable), "error"));
        using var ls = new BillingStub();
        using var f = Boot(("VALVORIA_LS_API_KEY", "ls-key"), ("VALVORIA_LS_STORE_ID", "77"), ("VALVORIA_LS_API_URL", ls.Url));
        var a = f.Admin();
        // With the keys set but no monthly variant on the growth plan, checkout still answers 503.
        await Post(a, "/admin/billing/checkout", new { plan = "growth" }, ServiceUnavailable); // no variant yet
        await Sql(f, "update \"Plans\" set \"LsVariantMonthly\" = @v where \"Key\" = 'growth'", "4242");
        await Post(a, "/admin/billing/checkout", new { plan = "nope" }, BadRequest);
        // " Growth " resolves to the growth plan, so the plan key is trimmed and matched without
        // regard to case.
        var url = Str(await Post(a, "/admin/billing/checkout", new { plan = " Growth " }), "url");
        Assert.StartsWith(ls.Url + "/checkout/", url);
        // The URL carries the store id 77 from the settings and the variant 4242 written by the
        // SQL update.
        Assert.EndsWith("?store=77&variant=4242", url);
        var call = Assert.Single(ls.Requests);
        Assert.Equal(("POST", "/v1/checkouts", "Bearer ls-key"), (call.Method, call.Path, call.Authorization));
        Assert.Contains("\"tenant_slug\":\"default\"", call.Body);
        // A plain client fetches the returned URL directly, and the checkout there reports unpaid.
        Assert.Equal("unpaid", Str(await Send(new HttpClient(), url), "status"));
    }

    // Receives the outbound event webhook on 127.0.0.1 and answers with Status.
    sealed class Hook : IDisposable
    {
        readonly HttpListener _l = new();
        public readonly string Url;
        public int Status = 200;
        public readonly ConcurrentQueue<(WebHeaderCollection Headers, string Body)> Received = new();
        public Hook()
        {
            // Binding port 0 lets the OS pick a free port; the probe then stops so HttpListener
            // can use that port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            // The loop records each request, then answers with the current Status, so changing
            // Status affects later deliveries; GetContextAsync throws once the listener is closed,
            // which ends the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _l.GetContextAsync(); } catch { return; }
                    Received.Enqueue(((WebHeaderCollection)ctx.Request.Headers, await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()));
                    ctx.Response.StatusCode = Status;
                    ctx.Response.Close();
                }
            });
        }
        public void Dispose() => _l.Close();
    }
}
