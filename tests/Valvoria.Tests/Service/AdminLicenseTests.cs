/*
 * Drives the issuing service's admin HTTP API end to end through a ServiceFactory host: issuing,
 * listing, revoking, transferring, renewing, bulk edits, offline leases, signing keys and
 * refusals. Signed outputs such as licence files, revocation lists and leases are parsed and
 * checked with the SDK validators against the platform public key or a product key. Boot starts a
 * host that has the platform private key as VALVORIA_SIGNING_KEY. Dispose clears that variable
 * after each test, so a later host built without it has no key to sign with. Call, Post and Get
 * send one request, assert its status and return the parsed JSON body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Valvoria.Crypto;
using Valvoria.Licensing;
using Valvoria.NodeLock;
using Valvoria.Signing;

namespace Valvoria.Tests.Service;

public class AdminLicenseTests : IDisposable
{
    // The platform key (VALVORIA_SIGNING_KEY) signs for a tenant without its own key.
    static readonly SigningKeyPair Platform = LicenseSigner.GenerateKeyPair();

    static ServiceFactory Boot() => new(new Dictionary<string, string?> { ["VALVORIA_SIGNING_KEY"] = Platform.PrivateKeyPkcs8Base64 });

    /// <summary>
    /// xUnit disposes the class after each test, so this reset runs between tests.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("VALVORIA_SIGNING_KEY", null);

    static async Task<JsonElement> Call(HttpClient c, HttpMethod m, string url, object? body = null, HttpStatusCode want = HttpStatusCode.OK)
    {
        // A null body sends no content at all, which is how Get makes its requests.
        using var req = new HttpRequestMessage(m, url) { Content = body is null ? null : JsonContent.Create(body) };
        var res = await c.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // On a status mismatch the failure message carries the method, URL, code and raw body.
        Assert.True(want == res.StatusCode, $"{m} {url}: {(int)res.StatusCode} {text}");
        // Only a body starting with '{' or '[' is parsed. An empty or plain-text body gives a
        // default JsonElement, whose ValueKind is Undefined. Clone detaches the element from its
        // JsonDocument.
        return text.Length > 0 && text[0] is '{' or '[' ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }
    /// <summary>
    /// A null body becomes an empty JSON object, so endpoints such as revoke still receive a JSON
    /// body.
    /// </summary>
    static Task<JsonElement> Post(HttpClient c, string url, object? body, HttpStatusCode want = HttpStatusCode.OK) => Call(c, HttpMethod.Post, url, body ?? new { }, want);
    static Task<JsonElement> Get(HttpClient c, string url, HttpStatusCode want = HttpStatusCode.OK) => Call(c, HttpMethod.Get, url, null, want);

    // A product "app" and one licence on it.
    static async Task<string> Issue(HttpClient c, int seats = 2, string? expiryUtc = null)
    {
        // Creates product "app" and then one licence on it, with the given seats and optional
        // expiry and an "export" entitlement. Returns the new licence id.
        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        var lic = await Post(c, "/admin/licenses", new { product = "app", licensee = "Acme", seats, expiryUtc, entitlements = new Dictionary<string, string> { ["export"] = "true" } });
        return lic.GetProperty("id").GetString()!;
    }

    static RsaPublicKey Key(string spki) => RsaPublicKey.FromSubjectPublicKeyInfoBase64(spki);
    /// <summary>
    /// With ExpectedProduct set, validation also checks that the licence names the product "app".
    /// </summary>
    static readonly LicenseValidationOptions App = new() { ExpectedProduct = "app" };
    static RsaPublicKey PlatformPub => Key(Platform.PublicKeyBase64);

    [Fact]
    public async Task Issue_Get_List_File_VerifiesWithPlatformKey()
    {
        using var f = Boot();
        var c = f.Admin();
        var id = await Issue(c, expiryUtc: "2040-01-01T00:00:00Z");
        var got = await Get(c, $"/admin/licenses/{id}");
        Assert.Equal("Acme", got.GetProperty("licensee").GetString());
        // The product filter keeps only licences on that product: "app" lists exactly the one
        // issued, and "other" lists none.
        var list = await Get(c, "/admin/licenses?product=app");
        Assert.Equal(id, Assert.Single(list.GetProperty("licenses").EnumerateArray()).GetProperty("licenseId").GetString());
        Assert.Empty((await Get(c, "/admin/licenses?product=other")).GetProperty("licenses").EnumerateArray());

        // The /file response is the signed licence document itself, so its raw JSON goes straight
        // to LicenseDocument.Parse.
        var doc = LicenseDocument.Parse((await Get(c, $"/admin/licenses/{id}/file")).GetRawText());
        var info = LicenseValidator.Validate(doc, PlatformPub, App);
        Assert.True(info.IsValid, info.Message);
        Assert.Equal(id, info.LicenseId);
        // The expiry string given at issue time comes back through the signed file as a UTC
        // DateTime.
        Assert.Equal(new DateTime(2040, 1, 1, 0, 0, 0, DateTimeKind.Utc), info.ExpiryUtc);
        Assert.True(info.Entitlements.IsEnabled("export"));
    }

    [Fact]
    public async Task Revoke_RevocationListNamesIt_ActivateRefuses_BulkRevokeReportsEachId()
    {
        using var f = Boot();
        var c = f.Admin();
        var id = await Issue(c);
        // A second licence, with no seats or expiry given, used later as the "ok" case of the bulk
        // revoke.
        var other = (await Post(c, "/admin/licenses", new { product = "app", licensee = "Beta" })).GetProperty("id").GetString()!;
        Assert.Equal("revoked", (await Post(c, $"/admin/licenses/{id}/revoke", null)).GetProperty("status").GetString());

        // The revocation list is signed by the platform key and names only the revoked id. The
        // second licence is not on it yet.
        var rl = RevocationList.Parse((await Get(c, "/admin/revocation-list")).GetRawText());
        Assert.True(rl.Verify(new[] { PlatformPub }));
        Assert.Equal(new[] { id }, rl.RevokedIds);
        // The public activation endpoint needs no admin token. It answers a revoked key with
        // status "revoked" in its body.
        var act = await f.CreateClient().PostAsJsonAsync("/v1/activate", new { key = id, machineId = "m1", product = "app" });
        Assert.Equal("revoked", (await act.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

        // Results come back in request order, one for each id: the live licence is revoked ("ok"),
        // the unknown id is "not_found" and the blank id is "invalid".
        var bulk = await Post(c, "/admin/licenses/bulk-revoke", new { ids = new[] { other, "LIC-NONE", " " } });
        Assert.Equal(new[] { "ok", "not_found", "invalid" }, bulk.EnumerateArray().Select(r => r.GetProperty("status").GetString()));
        // After the bulk revoke, the product's list holds both revoked licences.
        Assert.Equal(2, RevocationList.Parse((await Get(c, "/admin/revocation-list?product=app")).GetRawText()).RevokedIds.Length);
    }

    [Fact]
    public async Task ProductRevocationList_SignedByTheProductKey_SdkRefusesTheRevokedLicence()
    {
        using var f = new ServiceFactory(); // no platform key: only the product's own key signs
        var c = f.Admin();
        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        // A POST with no private key makes the service generate the product's key pair; only the
        // public half is returned.
        var pub = (await Post(c, "/admin/products/app/signing-key", null)).GetProperty("publicKey").GetString()!;
        var id = (await Post(c, "/admin/licenses", new { product = "app", licensee = "Acme" })).GetProperty("id").GetString()!;
        var file = (await Get(c, $"/admin/licenses/{id}/file")).GetRawText();
        await Post(c, $"/admin/licenses/{id}/revoke", null);
        var list = (await Get(c, "/admin/revocation-list?product=app")).GetRawText();
        // The SDK client is given this product's public key, the licence file and the revocation
        // list, so it refuses a licence whose own signature is valid.
        var sdk = Valvoria.Tests.Sdk.SdkKit.NewClient(o => { o.Product = "app"; o.PublicKeyBase64 = pub; o.LicenseString = file; o.RevocationListJson = list; });
        Assert.Equal(LicenseStatus.Revoked, sdk.Validate().Status);
    }

    [Fact]
    public async Task Transfer_RecordsHistory_Renew_MovesExpiryAndSeats_BulkSeats()
    {
        using var f = Boot();
        var c = f.Admin();
        var id = await Issue(c, expiryUtc: "2030-01-15T00:00:00Z");
        // The new licensee is sent padded with spaces; the reads below show it stored trimmed as
        // "Beta". The response reports the previous holder.
        var t = await Post(c, $"/admin/licenses/{id}/transfer", new { toLicensee = " Beta ", note = "merger" });
        Assert.Equal("Acme", t.GetProperty("fromLicensee").GetString());
        var hist = Assert.Single((await Get(c, $"/admin/licenses/{id}/transfers")).EnumerateArray());
        Assert.Equal("Beta", hist.GetProperty("toLicensee").GetString());
        Assert.Equal("Beta", (await Get(c, $"/admin/licenses/{id}")).GetProperty("licensee").GetString());
        // A blank target licensee is rejected with 400 after trimming.
        await Post(c, $"/admin/licenses/{id}/transfer", new { toLicensee = " " }, HttpStatusCode.BadRequest);

        // addMonths moves the expiry forward by three calendar months on the same day, and seats
        // replaces the seat count.
        var r = await Post(c, $"/admin/licenses/{id}/renew", new { addMonths = 3, seats = 5 });
        Assert.StartsWith("2030-04-15", r.GetProperty("expiryUtc").GetString());
        Assert.Equal(5, r.GetProperty("seats").GetInt32());
        // When both are given, an explicit expiryUtc wins over addMonths.
        r = await Post(c, $"/admin/licenses/{id}/renew", new { expiryUtc = "2031-06-01T00:00:00Z", addMonths = 3 });
        Assert.StartsWith("2031-06-01", r.GetProperty("expiryUtc").GetString());
        // An expiry string that will not parse is rejected with 400.
        await Post(c, $"/admin/licenses/{id}/renew", new { expiryUtc = "soon" }, HttpStatusCode.BadRequest);

        // Items are reported in order: a valid change is "ok", an unknown id is "not_found" and a
        // negative seat count is "invalid".
        var bulk = await Post(c, "/admin/licenses/bulk-seats", new { items = new object[] { new { id, seats = 9 }, new { id = "LIC-NONE", seats = 1 }, new { id, seats = -1 } } });
        Assert.Equal(new[] { "ok", "not_found", "invalid" }, bulk.EnumerateArray().Select(x => x.GetProperty("status").GetString()));
        // The rejected -1 item did not overwrite the seat count of 9 set by the first item.
        Assert.Equal(9, (await Get(c, $"/admin/licenses/{id}")).GetProperty("seats").GetInt32());
        // The audit log, filtered to this licence, records its issue, transfer and renew actions.
        var audit = (await Get(c, $"/admin/audit?target={id}")).GetRawText();
        foreach (var a in new[] { "license.issue", "license.transfer", "license.renew" }) Assert.Contains(a, audit);
    }

    [Fact]
    public async Task OfflineLease_Verifies_Activations_FreeSeat_Deactivate_ExportAndStats()
    {
        using var f = Boot();
        var c = f.Admin();
        var id = await Issue(c, seats: 1);
        // The lease is bound to this machine's real fingerprint, so its machine id matches the one
        // passed later to deactivate.
        var machine = MachineFingerprint.Current().ToBoundString();
        var lease = await Post(c, $"/admin/licenses/{id}/offline-lease", new { machineId = machine, days = 30 });
        var info = LeaseValidator.Validate(LeaseDocument.Parse(lease.GetProperty("document").GetString()!), PlatformPub, App);
        Assert.True(info.IsValid && info.LicenseId == id, info.Message);
        // The licence has one seat and the offline lease already took it, so a lease for a second
        // machine gets 409.
        await Post(c, $"/admin/licenses/{id}/offline-lease", new { machineId = "other" }, HttpStatusCode.Conflict);
        var acts = await Get(c, $"/admin/licenses/{id}/activations");
        Assert.True(Assert.Single(acts.GetProperty("activations").EnumerateArray()).GetProperty("offline").GetBoolean());

        var stats = await Get(c, "/admin/stats");
        // Counts cover the whole host, which holds one licence and the one leased device.
        Assert.Equal((1, 1), (stats.GetProperty("licenses").GetInt32(), stats.GetProperty("devices").GetInt32()));
        var export = await Get(c, "/admin/export?product=app");
        Assert.Equal(1, export.GetProperty("activationCount").GetInt32());
        Assert.Equal(id, Assert.Single(export.GetProperty("licenses").EnumerateArray()).GetProperty("id").GetString());

        // Deactivating the leased machine frees the seat, so the lease for "other" below is
        // accepted.
        Assert.Equal("ok", (await Post(c, $"/admin/licenses/{id}/deactivate", new { machineId = machine })).GetProperty("status").GetString());
        Assert.Equal(0, (await Get(c, $"/admin/licenses/{id}/activations")).GetProperty("activationCount").GetInt32());
        await Post(c, $"/admin/licenses/{id}/offline-lease", new { machineId = "other" });
        // free-seat releases the activation held by "other" and reports "ok".
        Assert.Equal("ok", (await Post(c, $"/admin/licenses/{id}/free-seat", new { machineId = "other" })).GetProperty("status").GetString());
    }

    [Fact]
    public async Task SigningKeys_PlatformRoutesRefused_ProductKeyRotationChangesTheKeyThatVerifies()
    {
        using var f = Boot();
        var c = f.Admin();
        var id = await Issue(c);
        // Both platform-level key routes answer 503 on this host.
        await Post(c, "/platform/tenants/default/signing-key", new { privateKeyPkcs8Base64 = Platform.PrivateKeyPkcs8Base64 }, HttpStatusCode.ServiceUnavailable);
        await Post(c, "/platform/tenants/default/rotate-signing-key", null, HttpStatusCode.ServiceUnavailable);
        // The admin public-key field is JSON null here, although the platform key does sign this
        // tenant's licences.
        Assert.Equal(JsonValueKind.Null, (await Get(c, "/admin/public-key")).GetProperty("publicKey").ValueKind);

        var own = LicenseSigner.GenerateKeyPair();
        // Importing a product key returns the public key that matches the supplied private key.
        var k1 = await Post(c, "/admin/products/app/signing-key", new { privateKeyPkcs8Base64 = own.PrivateKeyPkcs8Base64 });
        Assert.Equal(own.PublicKeyBase64, k1.GetProperty("publicKey").GetString());
        using (var db = new Npgsql.NpgsqlConnection(f.ConnectionString))
        {
            db.Open(); // stored sealed under the KEK, never as the plain PKCS#8
            // Reads the stored column directly: it carries an "enc:" prefix and does not contain
            // the first 40 characters of the supplied PKCS#8 text.
            var enc = (string)new Npgsql.NpgsqlCommand("select \"SigningKeyEnc\" from \"Products\"", db).ExecuteScalar()!;
            Assert.StartsWith("enc:", enc);
            Assert.DoesNotContain(own.PrivateKeyPkcs8Base64[..40], enc);
        }
        // A second set without rotate is refused with 409 once the product has a key.
        await Post(c, "/admin/products/app/signing-key", new { }, HttpStatusCode.Conflict);
        // rotate = true replaces the key and lists the replaced public key under
        // previousPublicKeys.
        var k2 = await Post(c, "/admin/products/app/signing-key", new { rotate = true });
        var pub2 = k2.GetProperty("publicKey").GetString()!;
        Assert.Equal(own.PublicKeyBase64, Assert.Single(k2.GetProperty("previousPublicKeys").EnumerateArray()).GetString());

        // The licence was issued before the product had any key, yet its file verifies only under
        // the rotated key. So the file endpoint signs with the product's current key each time it
        // is fetched.
        var doc = LicenseDocument.Parse((await Get(c, $"/admin/licenses/{id}/file")).GetRawText());
        Assert.True(LicenseValidator.Validate(doc, Key(pub2)).IsValid);
        Assert.Equal(LicenseStatus.SignatureInvalid, LicenseValidator.Validate(doc, Key(own.PublicKeyBase64)).Status);
    }

    [Fact]
    public async Task Refusals_NoToken_UnknownLicence_MalformedBody_NoSigningKey_TeamRole()
    {
        using var f = new ServiceFactory(); // no platform key: nothing to sign with
        var anon = f.CreateClient();
        // Without an admin token, admin routes answer 401 for both reads and writes.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/admin/revocation-list")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/admin/licenses", new { product = "app", licensee = "A" })).StatusCode);

        var c = f.Admin();
        // Issuing on an unknown product slug gives 404.
        await Post(c, "/admin/licenses", new { product = "nope", licensee = "A" }, HttpStatusCode.NotFound);
        // Each operation carries a toLicensee, so transfer has a usable body and the only thing
        // missing is the licence.
        foreach (var op in new[] { "revoke", "renew", "transfer" })
            await Post(c, $"/admin/licenses/LIC-NONE/{op}", new { toLicensee = "B" }, HttpStatusCode.NotFound);
        foreach (var op in new[] { "", "/transfers", "/file", "/activations" })
            await Get(c, "/admin/licenses/LIC-NONE" + op, HttpStatusCode.NotFound);
        await Post(c, "/admin/licenses/LIC-NONE/offline-lease", new { machineId = "m" }, HttpStatusCode.NotFound);

        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        // An expiry that does not parse as a date is rejected with 400.
        await Post(c, "/admin/licenses", new { product = "app", licensee = "A", expiryUtc = "never" }, HttpStatusCode.BadRequest);
        var s = f.CreateClient(); // a support member may issue (Write) but not revoke (Manage)
        // Creating a team member returns 201 and its token. The member's client sends that token
        // in the X-Admin-Token header.
        s.DefaultRequestHeaders.Add("X-Admin-Token", (await Post(c, "/admin/team", new { name = "S", role = "support" }, HttpStatusCode.Created)).GetProperty("token").GetString());
        var sid = (await Post(s, "/admin/licenses", new { product = "app", licensee = "S" })).GetProperty("id").GetString();
        await Post(s, $"/admin/licenses/{sid}/revoke", null, HttpStatusCode.Forbidden);
        // This host has no platform key and the product has no key of its own, so the licence file
        // and the revocation list cannot be signed and both answer 503.
        await Get(c, $"/admin/licenses/{sid}/file", HttpStatusCode.ServiceUnavailable);
        await Get(c, "/admin/revocation-list", HttpStatusCode.ServiceUnavailable);
        // A body that is not valid JSON gives 400 rather than a server error.
        var bad = await c.PostAsync("/admin/licenses", new StringContent("{not json", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // A blank machine id is refused with 400 even for an unknown licence, so the body is
        // checked before the licence is looked up.
        await Post(c, "/admin/licenses/LIC-NONE/deactivate", new { machineId = " " }, HttpStatusCode.BadRequest);
    }
}
