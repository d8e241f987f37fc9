/*
 * Each test boots its own service with VALVORIA_SIGNING_KEY set to the private half of one static
 * key pair, and gives every SDK client the matching public key. Leases and coverage blocks signed
 * by the service therefore verify in the client. License seeds the product and tier once per
 * service and issues a licence through the admin API. Client wires an SDK instance to the
 * in-memory test server with its own temp directory and a fixed machine identity, and Used reads
 * back how many seats the server counts. The tests then compare what the client reports with the
 * server's seat, revocation, coverage and credit state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Valvoria.Client;
using Valvoria.Coverage;
using Valvoria.Crypto;
using Valvoria.Licensing;
using Valvoria.NodeLock;
using Valvoria.Signing;

namespace Valvoria.Tests.Service;

/// <summary>The SDK's client calls against the booted service: products, licences and pools made through the admin API.</summary>
public class ClientApiTests
{
    const string Product = "my-product";
    /// <summary>
    /// Generated once per test process and shared by every test, since each boot is given the same
    /// private key.
    /// </summary>
    static readonly SigningKeyPair Keys = LicenseSigner.GenerateKeyPair();

    /// <summary>
    /// Machine identity made of a single board component. Clients given different ids fingerprint
    /// as different machines, and clients given the same id as the same machine.
    /// </summary>
    sealed class Machine(string id) : IMachineComponents
    {
        public IReadOnlyList<KeyValuePair<string, string>> Collect() => [new("board", id)];
    }

    static ServiceFactory Boot() => new(new Dictionary<string, string?> { ["VALVORIA_SIGNING_KEY"] = Keys.PrivateKeyPkcs8Base64 });

    /// <summary>
    /// Fails with the URL, status and body on any non-success code and otherwise parses the body as
    /// JSON. Unlike the helpers in the other test files, it can't expect a specific failing status.
    /// </summary>
    static async Task<JsonElement> Post(HttpClient http, string url, object body)
    {
        var r = await http.PostAsJsonAsync(url, body);
        Assert.True(r.IsSuccessStatusCode, $"{url}: {(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    // A product with a one-seat tier and a licence on it; returns the licence key.
    static async Task<string> License(ServiceFactory f, int seats = 1, string? expiryUtc = null)
    {
        var admin = f.Admin();
        // The product and tier are created only when the raw product listing doesn't already
        // contain the slug, so one service can issue several licences through License.
        if (!(await admin.GetStringAsync("/admin/products")).Contains(Product))
        {
            await Post(admin, "/admin/products", new { name = "My Product", slug = Product, description = "d" });
            await Post(admin, $"/admin/products/{Product}/tiers", new { name = "pro", seats = 1, entitlements = new Dictionary<string, string> { ["export"] = "true" } });
        }
        // seats and expiryUtc go on the licence itself. The id the service returns is what clients
        // pass as the licence key.
        var lic = await Post(admin, "/admin/licenses", new { product = Product, licensee = "Acme", tier = "pro", seats, expiryUtc });
        return lic.GetProperty("id").GetString()!;
    }

    static ValvoriaClient Client(ServiceFactory f, string machine)
    {
        // Each client gets a fresh temp directory for its lease cache, state and default licence
        // file, so two clients in one test never share a cached lease.
        var dir = Directory.CreateTempSubdirectory("valvoria-sdk").FullName;
        // Requests go through the in-memory server's handler, so the service URL only supplies the
        // base address.
        return ValvoriaClient.Initialize(new ValvoriaOptions
        {
            Product = Product, PublicKeyBase64 = Keys.PublicKeyBase64, ServiceUrl = "http://localhost",
            HttpMessageHandler = f.Server.CreateHandler(), MachineComponents = new Machine(machine), EnvVarName = "",
            LeaseCachePath = Path.Combine(dir, "lease.json"), LocalStatePath = Path.Combine(dir, "state.json"),
            DefaultLicensePath = Path.Combine(dir, "license.json"),
        });
    }

    /// <summary>
    /// Reads the used field of the admin licence view, which is the server's count of taken seats.
    /// </summary>
    static async Task<int> Used(ServiceFactory f, string key)
        => (await f.Admin().GetFromJsonAsync<JsonElement>($"/admin/licenses/{key}")).GetProperty("used").GetInt32();

    [Fact]
    public async Task Activate_OneSeatPerMachine_LeaseValidates_CoverageBlockStored()
    {
        using var f = Boot();
        var key = await License(f);
        var a = Client(f, "A");

        // Activation takes the seat for machine A and returns the licence details, including the
        // tier's entitlements.
        var info = await a.ActivateAsync(key);
        Assert.True(info.IsValid, info.Message);
        Assert.Equal(key, info.LicenseId);
        Assert.Equal("Acme", info.Licensee);
        Assert.True(info.Entitlements.IsEnabled("export"));
        // The lease was cached only after it verified, and the signed coverage block was ingested.
        a.Validate(out var source);
        Assert.Equal(LicenseSourceKind.Lease, source);
        Assert.True(a.GetCoverage().Available);
        Assert.True((await a.CheckCoverageAsync("1.0.0")).IsCovered);

        // Activating again from the same machine succeeds without taking a second seat, so used
        // stays 1.
        Assert.True((await a.ActivateAsync(key)).IsValid);
        Assert.Equal(1, await Used(f, key));

        // Machine B finds the one seat taken and gets a message naming seats, and the count
        // doesn't change.
        var b = await Client(f, "B").ActivateAsync(key);
        Assert.False(b.IsValid);
        Assert.Contains("seats", b.Message);
        Assert.Equal(1, await Used(f, key));
    }

    [Fact]
    public async Task FreeSeat_LetsAnotherMachineActivate()
    {
        using var f = Boot();
        var key = await License(f);
        var a = Client(f, "A");
        var b = Client(f, "B");
        Assert.True((await a.ActivateAsync(key)).IsValid);
        Assert.False((await b.ActivateAsync(key)).IsValid);

        // Deactivation frees A's seat and deletes A's lease cache, which lets B in. A second
        // deactivation by A is not_found, and the one used seat is now B's.
        Assert.Equal("ok", await a.DeactivateAsync(key));
        Assert.False(File.Exists(a.LeaseCachePath));
        Assert.True((await b.ActivateAsync(key)).IsValid);
        Assert.Equal("not_found", await a.DeactivateAsync(key));
        Assert.Equal(1, await Used(f, key));
    }

    [Fact]
    public async Task Activate_RefusesRevokedExpiredAndUnknownKeys()
    {
        using var f = Boot();
        // The expiry is sent as a round-trip ("O") string one day in the past.
        var expired = await License(f, expiryUtc: DateTime.UtcNow.AddDays(-1).ToString("O"));
        var revoked = await License(f);
        await Post(f.Admin(), $"/admin/licenses/{revoked}/revoke", new { });
        var c = Client(f, "A");

        // Each refusal maps to its own status, and none of them takes a seat.
        Assert.Equal(LicenseStatus.Expired, (await c.ActivateAsync(expired)).Status);
        Assert.Equal(LicenseStatus.Revoked, (await c.ActivateAsync(revoked)).Status);
        Assert.Equal(LicenseStatus.NoLicense, (await c.ActivateAsync("LIC-NOPE")).Status);
        Assert.Equal(0, await Used(f, expired) + await Used(f, revoked));
    }

    [Fact]
    public async Task Validate_AnswersFromTheSeatAndLicenceState()
    {
        using var f = Boot();
        var key = await License(f);
        var http = f.CreateClient();
        // A raw request shaped like the SDK's, with machineId as the bound fingerprint string of
        // machine m1.
        var req = new { key, machineId = MachineFingerprint.Current(new Machine("m1")).ToBoundString(), product = Product, coverageV = 1, coverageVersion = "1.0.0" };

        // Validation never takes a seat: an unknown machine is not_found.
        Assert.Equal("not_found", (await Post(http, "/v1/validate", req)).GetProperty("status").GetString());
        Assert.Equal(0, await Used(f, key));

        // After activation, validation answers ok with a lease. The lease is checked here offline
        // against the public key, the product and the same machine m1.
        await Post(http, "/v1/activate", req);
        var ok = await Post(http, "/v1/validate", req);
        Assert.Equal("ok", ok.GetProperty("status").GetString());
        var lease = LeaseValidator.Validate(LeaseDocument.Parse(ok.GetProperty("lease").GetString()!), [RsaPublicKey.FromSubjectPublicKeyInfoBase64(Keys.PublicKeyBase64)],
            new LicenseValidationOptions { ExpectedProduct = Product, MachineComponents = new Machine("m1") });
        Assert.True(lease.IsValid, lease.Message);
        // With no coverage grants the status is NotConfigured, yet the signed coverageBlock still
        // imports into another client.
        Assert.Equal("NotConfigured", ok.GetProperty("coverage").GetProperty("status").GetString());
        Assert.True(Client(f, "x").ImportCoverageBlock(ok.GetProperty("coverageBlock").GetString()!).Ok);

        // Revocation shows on the next validate. A request without machineId gives 400.
        await Post(f.Admin(), $"/admin/licenses/{key}/revoke", new { });
        Assert.Equal("revoked", (await Post(http, "/v1/validate", req)).GetProperty("status").GetString());
        var bad = await http.PostAsJsonAsync("/v1/validate", new { key, product = Product });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Coverage_AnswersFromTheGrants()
    {
        using var f = Boot();
        var key = await License(f);
        await Post(f.Admin(), "/admin/self-license/instant-trial", new { }); // enforced coverage blocks are an edition feature
        var http = f.CreateClient();
        async Task<JsonElement> Check(string version) => await Post(http, "/v1/coverage", new { key, product = Product, version });

        // Before any grant the status is NotConfigured. A grant from 1.0.0 up to but not including
        // 2.0.0 then covers 1.5.0 and leaves 2.1.0 outside the range.
        Assert.Equal("NotConfigured", (await Check("1.5.0")).GetProperty("status").GetString());
        await Post(f.Admin(), $"/admin/licenses/{key}/coverage/grants", new { minVersion = "1.0.0", maxExclVersion = "2.0.0" });

        var inside = await Check("1.5.0");
        Assert.True(inside.GetProperty("eligible").GetBoolean());
        Assert.Equal("Covered", inside.GetProperty("status").GetString());
        var outside = await Check("2.1.0");
        Assert.False(outside.GetProperty("eligible").GetBoolean());
        Assert.Equal("NotCovered", outside.GetProperty("status").GetString());
        Assert.Equal("OutsideVersionRange", outside.GetProperty("reason").GetString());

        // The SDK's check refreshes through activation and decides from the signed block.
        var c = Client(f, "A");
        Assert.True((await c.ActivateAsync(key)).IsValid);
        Assert.Equal(CoverageCheckStatus.Covered, (await c.CheckCoverageAsync("1.5.0")).Status);
        Assert.Equal(CoverageCheckStatus.NotCovered, (await c.CheckCoverageAsync("2.1.0")).Status);

        // A version that doesn't parse gives 400, and a product the licence isn't for gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/v1/coverage", new { key, product = Product, version = "one" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync("/v1/coverage", new { key, product = "other", version = "1.0.0" })).StatusCode);
    }

    [Fact]
    public async Task Consume_DeductsOnce_RefusesShortBalance_BalanceListsPools()
    {
        using var f = Boot();
        var key = await License(f);
        var admin = f.Admin();
        // Two pools sit on the licence: gpu holds 12 credits and storage holds none. The render
        // action costs 5 credits, drawn from gpu.
        var pool = (await Post(admin, "/admin/credit-pools", new { licenseId = key, product = Product, name = "gpu" })).GetProperty("id").GetString()!;
        await Post(admin, $"/admin/credit-pools/{pool}/grant", new { amount = 12 });
        await Post(admin, "/admin/credit-pools", new { licenseId = key, product = Product, name = "storage" });
        await Post(admin, $"/admin/products/{Product}/action-costs", new { action = "render", credits = 5, poolName = "gpu" });
        var c = Client(f, "A");

        // Quantity 2 costs 2 × 5 = 10, leaving 12 − 10 = 2 in gpu, and the reply names the pool
        // charged.
        var first = await c.ConsumeAsync(key, "render", 2, "job-1");
        Assert.Equal(("ok", 2L, 10L, false, pool), (first.Status, first.Balance, first.TotalCost, first.Idempotent, first.PoolId));
        // The same idempotency key replays the first result without charging again, so the balance
        // stays 2.
        var again = await c.ConsumeAsync(key, "render", 2, "job-1");
        Assert.True(again.Idempotent);
        Assert.Equal(2, again.Balance);
        // A further render costs 5 against a balance of 2, so it is refused.
        var shortOf = await c.ConsumeAsync(key, "render", 1, "job-2");
        Assert.Equal("insufficient", shortOf.Status);

        // BalanceAsync lists every pool on the licence, or only the named one. An unknown licence
        // gives an empty list, while consuming on it gives not_found.
        var pools = await c.BalanceAsync(key);
        Assert.Equal(new[] { ("gpu", 2L), ("storage", 0L) }, pools.Select(p => (p.Name, p.Balance)).OrderBy(p => p.Name));
        Assert.Equal(pool, Assert.Single(await c.BalanceAsync(key, "gpu")).Id);
        Assert.Empty(await c.BalanceAsync("LIC-NOPE"));
        Assert.Equal("not_found", (await c.ConsumeAsync("LIC-NOPE", "render")).Status);
    }
}
