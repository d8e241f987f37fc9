/*
 * Drives the admin API for products, tiers, tier templates and per-licence version coverage
 * against a ServiceFactory host, then checks that signed coverage blocks import into the client
 * SDK. Tests register product "app" through ProductAsync or the products endpoint, issue licences
 * through LicenseAsync, and use Check to ask the coverage endpoint about a licence, version and
 * date, folding the answer into a "Status/Reason" string. Post, Get and Del all go through Json,
 * which asserts the expected status and returns the parsed body. S turns any property into a
 * string, so numbers, booleans and objects compare as text. One test writes to the database
 * through Npgsql to age licences.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;
using Valvoria.Client;
using Valvoria.Coverage;

namespace Valvoria.Tests.Service;

public class ProductCoverageTests
{
    /// <summary>
    /// Reads the body as text first, so a wrong status fails with the request URI, the numeric
    /// status and the raw body in the message; error bodies are parsed too, because several tests
    /// read their error or message field.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage r, HttpStatusCode want = OK)
    {
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(want == r.StatusCode, $"{r.RequestMessage!.RequestUri}: {(int)r.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    private static async Task<JsonElement> Post(HttpClient c, string url, object body, HttpStatusCode want = OK) => await Json(await c.PostAsJsonAsync(url, body), want);
    private static async Task<JsonElement> Get(HttpClient c, string url, HttpStatusCode want = OK) => await Json(await c.GetAsync(url), want);
    private static async Task<JsonElement> Del(HttpClient c, string url, HttpStatusCode want = OK) => await Json(await c.DeleteAsync(url), want);
    /// <summary>
    /// Relies on JsonElement.ToString: a string gives its value, a number its raw text ("14"), true
    /// and false give "True" and "False", and an object its raw JSON ("{}").
    /// </summary>
    private static string S(JsonElement e, string p) => e.GetProperty(p).ToString();
    private const string P = "/admin/products/app";
    /// <summary>
    /// Base path of the coverage routes for one licence; check, grants, revoke, mode, preset and
    /// block hang off it.
    /// </summary>
    private static string L(string id) => $"/admin/licenses/{id}/coverage";

    /// <summary>Product "app" with a generated signing key; returns its public key.</summary>
    private static async Task<string> ProductAsync(HttpClient c)
    {
        await Post(c, "/admin/products", new { name = "App", slug = "app", description = "d" });
        return S(await Post(c, P + "/signing-key", new { }), "publicKey");
    }

    /// <summary>
    /// Issues to product "app" with no tier; a null expiry is sent when none is given.
    /// </summary>
    private static async Task<string> LicenseAsync(HttpClient c, string? expiry = null)
        => S(await Post(c, "/admin/licenses", new { product = "app", licensee = "Ada", expiryUtc = expiry }), "id");

    /// <summary>"Status/Reason" of the licence's coverage for a version on a date.</summary>
    private static async Task<string> Check(HttpClient c, string id, string version, string on)
    {
        // Get asserts 200, so an unexpected status fails here rather than in the string
        // comparison.
        var r = await Get(c, L(id) + $"/check?version={version}&on={on}");
        return S(r, "status") + "/" + S(r, "reason");
    }

    [Fact]
    public async Task Products_RegisterList_SigningKeyRotation_Trial()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        var pub = await ProductAsync(c);
        // A second key request without rotate is refused with 409, and the first key stays in
        // force.
        await Post(c, P + "/signing-key", new { }, Conflict);
        // Rotating issues a new key and lists the replaced one first in previousPublicKeys.
        var rot = await Post(c, P + "/signing-key", new { rotate = true });
        Assert.Equal(pub, rot.GetProperty("previousPublicKeys")[0].GetString());
        // A trial asked for with 0 seats is reported with 1 trial seat.
        Assert.Equal("1", S(await Post(c, P + "/trial", new { days = 14, tier = "pro", seats = 0 }), "trialSeats"));
        await Post(c, "/admin/products/nope/trial", new { days = 1 }, NotFound);
        var p = (await Get(c, "/admin/products"))[0];
        // The product listing shows the trial days and the current, rotated key.
        Assert.Equal(("app", "14", S(rot, "publicKey")), (S(p, "slug"), S(p, "trialDays"), S(p, "signingPublicKey")));
    }

    [Fact]
    public async Task ProductTiers_And_TierTemplates()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        await ProductAsync(c);
        // weekly is rejected, and the error names the three accepted cadences.
        var bad = await Post(c, P + "/tiers", new { name = "pro", entitlements = new { }, creditAllowance = 5, creditCadence = "weekly" }, BadRequest);
        Assert.Equal("creditCadence must be once, monthly, or annual.", S(bad, "error"));
        // Seats and a coverage policy are stored on the product's own tier.
        await Post(c, P + "/tiers", new { name = "pro", seats = 3, entitlements = new { }, coveragePolicy = new { preset = "oneMajor", major = 2 } });
        var tier = (await Get(c, "/admin/products"))[0].GetProperty("tiers")[0];
        Assert.Equal(("3", "oneMajor"), (S(tier, "seats"), S(tier.GetProperty("coveragePolicy"), "preset")));
        // Deleting the same tier a second time gives 404.
        await Del(c, P + "/tiers/pro");
        await Del(c, P + "/tiers/pro", NotFound);

        // Templates under /admin/tiers are separate from product tiers; entitlement values here
        // are strings.
        await Post(c, "/admin/tiers", new { name = "gold", entitlements = new { seats = "5" } });
        await Post(c, "/admin/tiers", new { name = "basic" });
        var list = await Get(c, "/admin/tiers");
        // basic comes back first, with an empty entitlements object, since none was given.
        Assert.Equal(("basic", "{}", "5"), (S(list[0], "name"), S(list[0], "entitlements"), S(list[1].GetProperty("entitlements"), "seats")));
        await Del(c, "/admin/tiers/gold");
        await Del(c, "/admin/tiers/gold", NotFound);
        // After deleting gold, only basic remains.
        Assert.Equal(1, (await Get(c, "/admin/tiers")).GetArrayLength());
    }

    [Fact]
    public async Task Issue_TakesTierSeats_TemplateEntitlements_AndCoveragePolicyGrants()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        await ProductAsync(c);
        // The product tier and the template share the name platinum; the licence below takes its
        // seats from the tier and its entitlements from the template.
        await Post(c, P + "/tiers", new { name = "platinum", seats = 4, entitlements = new { }, coveragePolicy = new { preset = "oneMajor", major = 2 } });
        await Post(c, "/admin/tiers", new { name = "platinum", entitlements = new { collab = "true" } });
        var lic = await Post(c, "/admin/licenses", new { product = "app", licensee = "Ada", tier = "platinum" });
        Assert.Equal(("4", "true"), (S(lic, "seats"), S(lic.GetProperty("entitlements"), "collab")));
        // oneMajor with major 2 covers 2.9.0 but not 3.0.0.
        Assert.Equal("Covered/None", await Check(c, S(lic, "id"), "2.9.0", "2099-01-01"));
        Assert.Equal("NotCovered/OutsideVersionRange", await Check(c, S(lic, "id"), "3.0.0", "2099-01-01"));
        // Seats given on issue override the tier's 4.
        Assert.Equal("1", S(await Post(c, "/admin/licenses", new { product = "app", licensee = "Bo", tier = "platinum", seats = 1 }), "seats"));
        // A policy that can't expand (no major) still issues, without grants.
        await Post(c, P + "/tiers", new { name = "odd", entitlements = new { }, coveragePolicy = new { preset = "oneMajor" } });
        // With no major given, issuing still succeeds, and the licence has no coverage configured.
        var odd = await Post(c, "/admin/licenses", new { product = "app", licensee = "Cy", tier = "odd" });
        Assert.Equal("NotConfigured/None", await Check(c, S(odd, "id"), "2.0.0", "2099-01-01"));
    }

    [Fact]
    public async Task Grant_Check_Mode_Revoke()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        await ProductAsync(c);
        var id = await LicenseAsync(c);
        // A licence with no grants is NotConfigured, whatever the version and date.
        Assert.Equal("NotConfigured/None", await Check(c, id, "2.3.0", "2025-06-01"));
        // The lower version bound is inclusive and the upper exclusive, with a date window from
        // 2024-01-01 to 2025-12-31.
        var state = await Post(c, L(id) + "/grants",
            new { minVersion = "2.0.0", maxExclVersion = "3.0.0", dates = new[] { new { from = "2024-01-01", to = "2025-12-31" } } });
        // supportUntil is reported as midnight UTC on the window's last date.
        Assert.Equal("2025-12-31T00:00:00.0000000Z", S(state, "supportUntil"));
        Assert.Equal("Covered/None", await Check(c, id, "2.3.0", "2025-06-01"));
        // 3.0.0 falls outside because the upper bound is exclusive.
        Assert.Equal("NotCovered/OutsideVersionRange", await Check(c, id, "3.0.0", "2025-06-01"));
        // The day after the window ends, the same version reports WindowLapsed.
        Assert.Equal("NotCovered/WindowLapsed", await Check(c, id, "2.3.0", "2026-01-01"));
        // A two-part version is rejected by check, with the text in its error field.
        var bad = await Get(c, L(id) + "/check?version=2.3", BadRequest);
        Assert.Equal("version must be a semantic version (e.g. 2.1.0)", S(bad, "error"));

        // Revoke reports problems in a message field, not an error field; an id that is not a GUID
        // gives 400 and an unknown GUID gives 404.
        Assert.Equal("grantId must be a GUID", S(await Post(c, L(id) + "/revoke", new { grantId = "x" }, BadRequest), "message"));
        await Post(c, L(id) + "/revoke", new { grantId = Guid.NewGuid() }, NotFound);
        // Revokes the only active grant, taking its id from the state returned by the grant call.
        state = await Post(c, L(id) + "/revoke", new { grantId = S(state.GetProperty("activeGrants")[0], "id") });
        // The ledger keeps the revoked grant, marked inactive.
        Assert.Equal("False", S(state.GetProperty("ledger")[0], "active"));
        // With its grant revoked the licence reports OutsideVersionRange, not NotConfigured.
        Assert.Equal("NotCovered/OutsideVersionRange", await Check(c, id, "2.3.0", "2025-06-01"));
        Assert.Equal(0, (await Get(c, L(id))).GetProperty("activeGrants").GetArrayLength());
        // In unenforced mode any version on any date reports Covered.
        Assert.Equal("unenforced", S(await Post(c, L(id) + "/mode", new { mode = "unenforced" }), "mode"));
        Assert.Equal("Covered/None", await Check(c, id, "3.0.0", "2030-01-01"));
    }

    [Fact]
    public async Task Preset_ExpandsIntoGrants_AndRejectsBadInput()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        await ProductAsync(c);
        var id = await LicenseAsync(c);
        // Without a major version, oneMajor is refused with 400.
        var bad = await Post(c, L(id) + "/preset", new { preset = "oneMajor" }, BadRequest);
        Assert.Equal("preset OneMajor requires a major version", S(bad, "message"));
        Assert.Equal("unknown preset 'forever'", S(await Post(c, L(id) + "/preset", new { preset = "forever" }, BadRequest), "message"));
        // With major 2 the preset becomes a grant covering 2.x only, as the next two checks show.
        await Post(c, L(id) + "/preset", new { preset = "oneMajor", major = 2 });
        Assert.Equal("Covered/None", await Check(c, id, "2.9.9", "2099-01-01"));
        Assert.Equal("NotCovered/OutsideVersionRange", await Check(c, id, "3.0.0", "2099-01-01"));
    }

    [Fact]
    public async Task Block_And_Export_VerifyAndImportInSdk_BehindTheCoverageGate()
    {
        // Private trial mirror: the instance boots unlicensed (no coverage feature) until its instant trial starts.
        var mirror = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mirror.json");
        using var f = new ServiceFactory(new Dictionary<string, string?> { ["VALVORIA_INSTANT_TRIAL_MIRROR"] = mirror });
        try
        {
            var c = f.Admin();
            await Post(c, "/admin/products", new { name = "App", slug = "app", description = "d" });
            var id = await LicenseAsync(c);
            // Asked for before the product has a signing key, the block answers 503.
            await Get(c, L(id) + "/block", ServiceUnavailable);
            var pub = S(await Post(c, P + "/signing-key", new { }), "publicKey");
            await Post(c, L(id) + "/grants", new { minVersion = "2.0.0", maxExclVersion = "3.0.0" });
            var block = S(await Get(c, L(id) + "/block"), "block");
            // Fetches a fresh export on each call and reads the first item's coverageBlock.
            Func<Task<string>> export = async () => S((await Get(c, P + "/coverage/export")).GetProperty("items")[0], "coverageBlock");
            // Before the instant trial, the exported block verifies against the public key but
            // carries Unenforced mode.
            Assert.Equal(CoverageMode.Unenforced, CoverageBlock.Verify(await export(), new[] { pub }).Content!.Coverage.Mode);
            await Post(c, "/admin/self-license/instant-trial", new { });

            // The SDK is given only the product and the public key, plus its own temp state file.
            var sdk = ValvoriaClient.Initialize(new ValvoriaOptions { Product = "app", PublicKeyBase64 = pub,
                LocalStatePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "state.json") });
            // Both the block fetched before the trial and a fresh export taken after it are
            // imported.
            foreach (var env in new[] { block, await export() })
            {
                var r = sdk.ImportCoverageBlock(env);
                // Evaluates version major.3.0 on 2030-01-01 against the imported coverage.
                CoverageStatus At(int major) => CoverageEvaluator.Evaluate(r.Content!.Coverage, new SemVer(major, 3, 0), new CalendarDate(2030, 1, 1)).Status;
                // Each import is Valid, carries the licence id and Enforced mode.
                Assert.Equal((CoverageVerifyStatus.Valid, id, CoverageMode.Enforced), (r.Status, r.Content!.LicenseId, r.Content.Coverage.Mode));
                // The grant covers 2.3.0 but not 3.3.0, because its upper bound is 3.0.0.
                Assert.Equal((CoverageStatus.Covered, CoverageStatus.NotCovered), (At(2), At(3)));
            }
        }
        finally { Environment.SetEnvironmentVariable("VALVORIA_INSTANT_TRIAL_MIRROR", null); }
    }

    [Fact]
    public async Task Releases_Preview_Readiness_Migrate()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        await ProductAsync(c);
        var a = await LicenseAsync(c);
        await LicenseAsync(c);
        // Channel "Beta" is stored as "beta", and the entitlement date comes back equal to the
        // release date.
        await Post(c, P + "/releases", new { version = "2.3.0", releaseDate = "2025-03-01", channel = "Beta" });
        var rel = (await Get(c, P + "/releases"))[0];
        Assert.Equal(("2025-03-01", "beta"), (S(rel, "entitlementDate"), S(rel, "channel")));
        // Licence a is covered only from 3.0.0; the second licence has no grants.
        await Post(c, L(a) + "/grants", new { minVersion = "3.0.0" });

        var pv = await Get(c, P + "/releases/preview?version=2.3.0");
        // Preview for 2.3.0 counts a as not covered and the second licence as not configured.
        Assert.Equal(("0", "1", "1"), (S(pv, "covered"), S(pv, "notCovered"), S(pv, "notConfigured")));
        Assert.Equal("version must be a semantic version (e.g. 2.1.0)", S(await Get(c, P + "/releases/preview?version=v2", BadRequest), "error"));
        var ready = await Get(c, P + "/coverage/readiness");
        // Readiness counts both licences, with only a configured.
        Assert.Equal(("2", "1"), (S(ready, "total"), S(ready, "configured")));

        var grant = new { minVersion = "2.0.0", maxExclVersion = "3.0.0" };
        // A dry run reports coveredBefore 1, coveredAfter 2, gain 1 and applied False.
        var dry = await Post(c, P + "/coverage/migrate?version=2.3.0&dryRun=true", grant);
        Assert.Equal(("1", "2", "1", "False"), (S(dry, "coveredBefore"), S(dry, "coveredAfter"), S(dry, "gain"), S(dry, "applied")));
        // Readiness is unchanged, so the dry run wrote nothing.
        Assert.Equal("1", S(await Get(c, P + "/coverage/readiness"), "configured"));
        // Migrating without a reference version is refused with 400.
        var bad = await Post(c, P + "/coverage/migrate?dryRun=false", grant, BadRequest);
        Assert.StartsWith("a reference version is required", S(bad, "error"));
        Assert.Equal("True", S(await Post(c, P + "/coverage/migrate?version=2.3.0&dryRun=false", grant), "applied"));
        // After applying, licence a is covered for 2.3.0 by the migrated grant.
        Assert.Equal("Covered/None", await Check(c, a, "2.3.0", "2025-06-01"));
    }

    [Fact]
    public async Task Backfill_And_ReconcileFallback()
    {
        using var f = new ServiceFactory();
        var c = f.Admin();
        await ProductAsync(c);
        // Tier sub starts with no coverage policy.
        await Post(c, P + "/tiers", new { name = "sub", entitlements = new { } });
        // Expiries: a runs to 2030-06-30, old to 2024-01-31 and young to 2024-02-29.
        var a = await LicenseAsync(c, "2030-06-30");
        var old = await LicenseAsync(c, "2024-01-31");
        var young = await LicenseAsync(c, "2024-02-29");
        // The policy comes after issue, so these licences hold no grants yet.
        await Post(c, P + "/tiers", new { name = "sub", entitlements = new { }, coveragePolicy = new { preset = "subscriptionWithFallback", periodMonths = 12 } });
        await using (var db = new NpgsqlConnection(f.ConnectionString))
        {
            await db.OpenAsync(); // "old" ran four years, "young" two months
            // Identifiers are quoted because PostgreSQL folds unquoted names to lower case; old
            // gets 2020-01-01, and a and young get 2024-01-01.
            await using var cmd = new NpgsqlCommand("update \"Licenses\" set \"CreatedAt\" = case when \"Id\" = @o then timestamp '2020-01-01' else timestamp '2024-01-01' end", db);
            cmd.Parameters.AddWithValue("o", old);
            await cmd.ExecuteNonQueryAsync();
        }
        var r = await Post(c, P + "/coverage/reconcile-fallback?dryRun=true", new { });
        // The two 2024 expiries count as lapsed. Old, which ran four years, is reconciled; young,
        // at two months, is skipped as shorter than the 12-month period. A dry run applies
        // nothing.
        Assert.Equal(("2", "1", "1", "False"), (S(r, "lapsed"), S(r, "reconciled"), S(r, "skippedShortSub"), S(r, "applied")));
        await Post(c, P + "/coverage/reconcile-fallback", new { });
        // A further run finds the fallback already in place and counts it instead of adding it
        // again.
        Assert.Equal("1", S(await Post(c, P + "/coverage/reconcile-fallback", new { }), "alreadyHadFallback"));
        // Old's fallback covers even 9.0.0 up to its expiry day and lapses the day after.
        Assert.Equal("Covered/None", await Check(c, old, "9.0.0", "2024-01-31"));
        Assert.Equal("NotCovered/WindowLapsed", await Check(c, old, "9.0.0", "2024-02-01"));

        // Backfill with the supportEnd rule fills 2 licences.
        Assert.Equal("2", S(await Post(c, P + "/coverage/backfill", new { defaultRule = "supportEnd" }), "backfilled"));
        // Backfilled from its expiry, a lapses after 2030-06-30.
        Assert.Equal("NotCovered/WindowLapsed", await Check(c, a, "1.0.0", "2030-07-01"));
        // The second row names a licence that does not exist.
        var rows = new[] { new { licenseId = young, supportUntil = "2031-01-01" }, new { licenseId = "LIC-none", supportUntil = "2031-01-01" } };
        // Only the row for an existing licence is backfilled.
        Assert.Equal("1", S(await Post(c, P + "/coverage/backfill", new { rows }), "backfilled"));
        // The row's supportUntil of 2031-01-01 keeps young covered on 2030-12-31.
        Assert.Equal("Covered/None", await Check(c, young, "1.0.0", "2030-12-31"));
    }
}
