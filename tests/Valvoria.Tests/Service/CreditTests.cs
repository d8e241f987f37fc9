/*
 * Integration tests for the credit pools behind the admin API: granting, topping up, deducting,
 * transferring, per-action costs, and signed offline credit blocks with reconciliation. Each test
 * boots its own service and uses only the admin client. Setup creates a product, a licence on it
 * and a pool named main, optionally seeded by a grant, and the tests then check balances after
 * each call. Call fails the test on any status other than the expected one and parses a JSON
 * object or array body, returning default for anything else.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Valvoria.IssuingService.Services;
using Valvoria.Signing;

namespace Valvoria.Tests.Service;

public class CreditTests
{
    static async Task<JsonElement> Call(HttpClient c, HttpMethod m, string url, object? body = null, HttpStatusCode want = HttpStatusCode.OK)
    {
        using var req = new HttpRequestMessage(m, url) { Content = body is null ? null : JsonContent.Create(body) };
        var res = await c.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(want == res.StatusCode, $"{m} {url}: {(int)res.StatusCode} {text}");
        return text.Length > 0 && text[0] is '{' or '[' ? JsonDocument.Parse(text).RootElement : default;
    }
    static Task<JsonElement> Post(HttpClient c, string url, object body, HttpStatusCode want = HttpStatusCode.OK) => Call(c, HttpMethod.Post, url, body, want);
    static Task<JsonElement> Get(HttpClient c, string url) => Call(c, HttpMethod.Get, url);

    // A product, a licence on it and a pool on that licence holding `grant` credits.
    static async Task<(string License, string Pool)> Setup(HttpClient c, long grant, long? lowThreshold = null, string product = "meter")
    {
        await Post(c, "/admin/products", new { name = product, slug = product, description = "" });
        var lic = (await Post(c, "/admin/licenses", new { product, licensee = "Acme" })).GetProperty("id").GetString()!;
        // Pool creation answers 201. lowThreshold is passed through as given, null included.
        var p = await Post(c, "/admin/credit-pools", new { licenseId = lic, product, name = "main", lowThreshold }, HttpStatusCode.Created);
        var id = p.GetProperty("id").GetString()!;
        // A grant of zero or less makes no call, so the pool starts empty.
        if (grant > 0) await Post(c, $"/admin/credit-pools/{id}/grant", new { amount = grant });
        return (lic, id);
    }

    [Fact]
    public async Task Pool_GrantAndTopUp_RaiseBalance_LedgerAndUsageListThem()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        var (lic, pool) = await Setup(c, 0);
        // The first grant with key g1 is recorded, and repeating the key reports created false.
        // The balance counts that grant once: 100 + 50 top-up = 150.
        var g = await Post(c, $"/admin/credit-pools/{pool}/grant", new { amount = 100, idempotencyKey = "g1" });
        Assert.True(g.GetProperty("created").GetBoolean());
        Assert.False((await Post(c, $"/admin/credit-pools/{pool}/grant", new { amount = 100, idempotencyKey = "g1" })).GetProperty("created").GetBoolean());
        var t = await Post(c, $"/admin/credit-pools/{pool}/topup", new { amount = 50, source = "promotional" });
        Assert.Equal(150, t.GetProperty("balance").GetInt64());

        // The same 150 appears through the balance route, the pool view and the licence's pool
        // list.
        Assert.Equal(150, (await Get(c, $"/admin/credit-pools/{pool}/balance")).GetProperty("balance").GetInt64());
        Assert.Equal(150, (await Get(c, $"/admin/credit-pools/{pool}")).GetProperty("balance").GetInt64());
        var list = (await Get(c, $"/admin/credit-pools?license={lic}")).GetProperty("pools");
        Assert.Equal(pool, Assert.Single(list.EnumerateArray()).GetProperty("id").GetString());

        // Split on CRLF, the CSV has a header and one row per ledger entry: the grant, then the
        // top-up with its source.
        var csv = await (await c.GetAsync($"/admin/credit-pools/{pool}/usage.csv")).Content.ReadAsStringAsync();
        var lines = csv.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Contains(",grant,100,", lines[1]);
        Assert.Contains(",topup,50,promotional,", lines[2]);

        // Nothing has been spent, so entitled and balance are both 150. The product-wide view
        // totals 150 across its one pool.
        var usage = await Get(c, $"/admin/credit-pools/{pool}/usage");
        Assert.Equal(150, usage.GetProperty("entitled").GetInt64());
        Assert.Equal(150, usage.GetProperty("balance").GetInt64());
        var all = await Get(c, "/admin/credit-usage?product=meter");
        Assert.Equal(150, all.GetProperty("totalBalance").GetInt64());
    }

    [Fact]
    public async Task Deduct_LowersBalance_RefusesOverdraw_ChargesARepeatedKeyOnce_RecordsLowEvent()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        // The pool starts at 100 with a low threshold of 50.
        var (_, pool) = await Setup(c, 100, lowThreshold: 50);
        // Deducting 60 leaves 40, below the threshold. The repeat with key d1 is flagged
        // idempotent and the balance stays 40.
        var d = await Post(c, $"/admin/credit-pools/{pool}/deduct", new { amount = 60, idempotencyKey = "d1" });
        Assert.Equal("ok", d.GetProperty("status").GetString());
        Assert.Equal(40, d.GetProperty("balance").GetInt64());
        var again = await Post(c, $"/admin/credit-pools/{pool}/deduct", new { amount = 60, idempotencyKey = "d1" });
        Assert.True(again.GetProperty("idempotent").GetBoolean());
        Assert.Equal(40, again.GetProperty("balance").GetInt64());
        // 41 exceeds the 40 left, so the deduction is refused as insufficient and the balance is
        // unchanged.
        var over = await Post(c, $"/admin/credit-pools/{pool}/deduct", new { amount = 41 });
        Assert.Equal("insufficient", over.GetProperty("status").GetString());
        Assert.Equal(40, (await Get(c, $"/admin/credit-pools/{pool}/balance")).GetProperty("balance").GetInt64());

        // Exactly one credit.pool.low event exists after the crossing below 50, the replay and the
        // refused overdraw.
        var ev = Assert.Single((await Get(c, "/admin/credit-events")).GetProperty("events").EnumerateArray());
        Assert.Equal("credit.pool.low", ev.GetProperty("type").GetString());
    }

    [Fact]
    public async Task Transfer_MovesCreditBetweenPools_RefusesOvertransfer()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        var (lic, src) = await Setup(c, 100);
        var dst = (await Post(c, "/admin/credit-pools", new { licenseId = lic, product = "meter", name = "spare" }, HttpStatusCode.Created)).GetProperty("id").GetString();
        // 70 of the 100 moves to spare, leaving 30 at the source. A request for 31 is refused, and
        // both balances come back unchanged.
        var t = await Post(c, $"/admin/credit-pools/{src}/transfer", new { toPoolId = dst, amount = 70 });
        Assert.Equal((70L, 30L), (t.GetProperty("destBalance").GetInt64(), t.GetProperty("sourceBalance").GetInt64()));
        var over = await Post(c, $"/admin/credit-pools/{src}/transfer", new { toPoolId = dst, amount = 31 });
        Assert.Equal("insufficient", over.GetProperty("status").GetString());
        Assert.Equal((70L, 30L), (over.GetProperty("destBalance").GetInt64(), over.GetProperty("sourceBalance").GetInt64()));

        // A soft pool's overage debt counts against its next lot: 100 granted, 150 spent, 100 topped up leaves 50.
        var soft = (await Post(c, "/admin/credit-pools", new { licenseId = lic, product = "meter", name = "soft", overagePolicy = "soft" }, HttpStatusCode.Created)).GetProperty("id").GetString();
        await Post(c, $"/admin/credit-pools/{soft}/grant", new { amount = 100 });
        await Post(c, $"/admin/credit-pools/{soft}/deduct", new { amount = 150 });
        await Post(c, $"/admin/credit-pools/{soft}/topup", new { amount = 100 });
        // 80 exceeds those 50, so the transfer is refused and the reply reports the source's 50.
        over = await Post(c, $"/admin/credit-pools/{soft}/transfer", new { toPoolId = dst, amount = 80 });
        Assert.Equal(("insufficient", 50L), (over.GetProperty("status").GetString(), over.GetProperty("sourceBalance").GetInt64()));
    }

    [Fact]
    public async Task ActionCosts_SetListDelete_ConsumeChargesCostOnce_UnknownActionRefused()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        var (lic, pool) = await Setup(c, 100);
        // export costs 5 credits each. No pool is named, and the charge lands on the licence's
        // only pool.
        await Post(c, "/admin/products/meter/action-costs", new { action = "export", credits = 5 });
        var costs = (await Get(c, "/admin/products/meter/action-costs")).GetProperty("actionCosts");
        Assert.Equal(5, Assert.Single(costs.EnumerateArray()).GetProperty("credits").GetInt64());

        // Quantity 3 costs 3 × 5 = 15, leaving 100 − 15 = 85. Repeating key c1 is idempotent and
        // leaves the pool at 85.
        var r = await Post(c, $"/admin/licenses/{lic}/consume", new { action = "export", quantity = 3, idempotencyKey = "c1" });
        Assert.Equal(("ok", 15L, 85L), (r.GetProperty("status").GetString(), r.GetProperty("totalCost").GetInt64(), r.GetProperty("balance").GetInt64()));
        r = await Post(c, $"/admin/licenses/{lic}/consume", new { action = "export", quantity = 3, idempotencyKey = "c1" });
        Assert.True(r.GetProperty("idempotent").GetBoolean());
        Assert.Equal(85, (await Get(c, $"/admin/credit-pools/{pool}/balance")).GetProperty("balance").GetInt64());

        // An action with no cost entry is unknown_action. Once export's cost is deleted (a second
        // delete gives 404), export is unknown too and nothing more is charged.
        r = await Post(c, $"/admin/licenses/{lic}/consume", new { action = "import" });
        Assert.Equal("unknown_action", r.GetProperty("status").GetString());
        await Call(c, HttpMethod.Delete, "/admin/products/meter/action-costs/export");
        await Call(c, HttpMethod.Delete, "/admin/products/meter/action-costs/export", want: HttpStatusCode.NotFound);
        r = await Post(c, $"/admin/licenses/{lic}/consume", new { action = "export" });
        Assert.Equal("unknown_action", r.GetProperty("status").GetString());
        Assert.Equal(85, (await Get(c, $"/admin/credit-pools/{pool}/balance")).GetProperty("balance").GetInt64());
    }

    [Fact]
    public async Task CreditBlock_IsSigned_TamperedRefused_ReconcileReturnsUnused()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        var (lic, pool) = await Setup(c, 100);
        var keys = LicenseSigner.GenerateKeyPair();
        // Blocks are signed with a per-product key uploaded here, and its public half checks them
        // below.
        await Post(c, "/admin/products/meter/signing-key", new { privateKeyPkcs8Base64 = keys.PrivateKeyPkcs8Base64 });

        // Offline blocks are an edition feature: refused while unlicensed, open on the instant trial.
        await Post(c, $"/admin/credit-pools/{pool}/blocks", new { amount = 40 }, HttpStatusCode.PaymentRequired);
        await Post(c, "/admin/self-license/instant-trial", new { });
        var r = await Post(c, $"/admin/credit-pools/{pool}/blocks", new { amount = 40 }); // no machine: an open block
        // Issuing a block of 40 takes the credits from the pool at once: 100 − 40 = 60.
        Assert.Equal(60, r.GetProperty("poolBalance").GetInt64());
        var block = r.GetProperty("block");
        var canonical = block.GetProperty("canonical").GetString()!;
        var sig = block.GetProperty("signature").GetString()!;
        // The signature covers the pipe-delimited canonical string, so changing the amount field
        // from 40 to 400 fails verification.
        Assert.True(CreditBlockSigner.Verify(canonical, sig, keys.PublicKeyBase64));
        Assert.False(CreditBlockSigner.Verify(canonical.Replace("|40|", "|400|"), sig, keys.PublicKeyBase64));

        var id = block.GetProperty("id").GetString();
        var listed = Assert.Single((await Get(c, "/admin/credit-blocks")).GetProperty("blocks").EnumerateArray());
        Assert.Equal(id, listed.GetProperty("blockId").GetString());
        // Reconciling more than the block's 40 gives 400. Consuming 15 returns 40 − 15 = 25 to the
        // pool, which makes 60 + 25 = 85.
        await Post(c, $"/admin/credit-blocks/{id}/reconcile", new { consumed = 41 }, HttpStatusCode.BadRequest);
        var rec = await Post(c, $"/admin/credit-blocks/{id}/reconcile", new { consumed = 15 });
        Assert.Equal((25L, 85L), (rec.GetProperty("returned").GetInt64(), rec.GetProperty("poolBalance").GetInt64()));
        // A second reconcile changes nothing: the recorded consumption stays 15 and the pool stays
        // 85.
        rec = await Post(c, $"/admin/credit-blocks/{id}/reconcile", new { consumed = 0 });
        Assert.Equal((15L, 85L), (rec.GetProperty("consumed").GetInt64(), rec.GetProperty("poolBalance").GetInt64()));

        // A revoked licence voids its pool: no block is issued from it.
        await Post(c, $"/admin/licenses/{lic}/revoke", new { });
        // The pool still holds 85, yet the revoked licence's pool issues nothing, and the refusal
        // comes as status insufficient in a 200 reply.
        Assert.Equal("insufficient", (await Post(c, $"/admin/credit-pools/{pool}/blocks", new { amount = 10 })).GetProperty("status").GetString());
    }
}
