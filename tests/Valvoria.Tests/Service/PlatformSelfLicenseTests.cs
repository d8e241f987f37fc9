/*
 * Drives the licensing service over HTTP through ServiceFactory to check how an instance licenses
 * itself. Operator routes stay shut without an operator self-licence, the instant trial starts
 * once and outlives restarts, unverified licences are refused, and resellers issue licences within
 * a seat allowance. Each test builds an environment dictionary pointing at fresh temp files. A
 * restart is simulated by creating a new ServiceFactory from the same dictionary, so the later
 * host reads what the earlier one saved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Valvoria.Licensing;

namespace Valvoria.Tests.Service;

public class PlatformSelfLicenseTests : IDisposable
{
    /// <summary>
    /// Sent as X-Admin-Token to reach the /platform routes, and handed to the host as
    /// VALVORIA_PLATFORM_TOKEN by Env, so the two always match.
    /// </summary>
    const string PlatformToken = "test-platform-token";

    // The instant-trial mirror defaults to a machine-wide file; each test gets its own so no trial leaks out.
    // Config and trial files are fixed per test so a second boot (a restart) sees what the first saved.
    static Dictionary<string, string?> Env()
    {
        // Every call makes a new temp directory, so two Env calls describe two unrelated
        // instances; a test that restarts must keep one dictionary and reuse it.
        var dir = Directory.CreateTempSubdirectory("valvoria-self").FullName;
        return new()
        {
            ["VALVORIA_PLATFORM_TOKEN"] = PlatformToken,
            ["VALVORIA_INSTANT_TRIAL_MIRROR"] = Path.Combine(dir, "mirror.json"),
            ["VALVORIA_INSTANT_TRIAL_FILE"] = Path.Combine(dir, "trial.json"),
            ["VALVORIA_CONFIG_FILE"] = Path.Combine(dir, "config.json"),
        };
    }

    /// <summary>
    /// For tests that need only one host; each call gets its own files through Env.
    /// </summary>
    static ServiceFactory Boot() => new(Env());

    /// <summary>
    /// xUnit creates one class instance per test and disposes it afterwards, so these four
    /// process-wide variables are cleared before the next test runs.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VALVORIA_PLATFORM_TOKEN", null);
        Environment.SetEnvironmentVariable("VALVORIA_INSTANT_TRIAL_MIRROR", null);
        Environment.SetEnvironmentVariable("VALVORIA_CONFIG_FILE", null);
        Environment.SetEnvironmentVariable("VALVORIA_INSTANT_TRIAL_FILE", null);
    }

    /// <summary>
    /// Reads the body as JSON whatever the status code, so callers check the status separately
    /// where it matters.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task OperatorRoutes_RefuseWithoutOperatorSelfLicence_PublicPlansStillListed()
    {
        using var factory = Boot();
        var platform = factory.CreateClient();
        // The token is correct, so the 503s asserted below come from licensing, not from
        // authentication.
        platform.DefaultRequestHeaders.Add("X-Admin-Token", PlatformToken);
        var body = JsonContent.Create(new { name = "Acme", slug = "acme", licensee = "Acme" });
        var refused = new[]
        {
            await platform.PostAsync("/platform/tenants", body),
            await platform.GetAsync("/platform/tenants"),
            await platform.PostAsync("/platform/tenants/default", JsonContent.Create(new { enabled = false })),
            await platform.PostAsync("/platform/tenants/default/rotate-webhook-secret", null),
            await platform.GetAsync("/platform/plans"),
            await platform.PostAsync("/platform/plans/pro", JsonContent.Create(new { name = "Pro" })),
            await platform.PostAsync("/platform/self-licenses", body),
            await platform.GetAsync("/platform/self-licenses"),
        };
        // Every operator route answers 503 while the instance holds no operator self-licence,
        // reads such as listing tenants and plans included.
        Assert.All(refused, r => Assert.Equal(HttpStatusCode.ServiceUnavailable, r.StatusCode));

        // /plans is public: a client with no token gets 200, a wildcard CORS origin and five
        // plans, even while the operator routes are closed.
        var plans = await factory.CreateClient().GetAsync("/plans");
        Assert.Equal(HttpStatusCode.OK, plans.StatusCode);
        Assert.Equal("*", plans.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(5, (await Json(plans)).GetProperty("plans").GetArrayLength());
    }

    [Fact]
    public async Task SelfLicence_InstantTrialStartsOnce_TrialAndCommunitySurviveRestart()
    {
        // One dictionary shared by the three hosts below, so each boot sees the trial and config
        // files the previous one wrote.
        var env = Env();
        using (var factory = new ServiceFactory(env))
        {
            var admin = factory.Admin();
            // Without the admin token the self-licence status is 401; factory.Admin() supplies the
            // credentials the later calls need.
            Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/admin/self-license")).StatusCode);
            var fresh = await Json(await admin.GetAsync("/admin/self-license"));
            // A fresh instance reports status missing and phase community, with the instant trial
            // still on offer.
            Assert.Equal("missing", fresh.GetProperty("status").GetString());
            Assert.Equal("community", fresh.GetProperty("phase").GetString());
            Assert.True(fresh.GetProperty("instantTrial").GetProperty("available").GetBoolean());

            var start = await admin.PostAsync("/admin/self-license/instant-trial", null);
            Assert.Equal(HttpStatusCode.OK, start.StatusCode);
            Assert.Equal("instanttrial", (await Json(start)).GetProperty("status").GetString());
            // A second start is refused with 409, so the instant trial can begin only once per
            // instance.
            Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync("/admin/self-license/instant-trial", null)).StatusCode);
        }
        using (var factory = new ServiceFactory(env))
        {
            var admin = factory.Admin();
            // After the restart the trial is still in force: status instanttrial, phase active.
            var trial = await Json(await admin.GetAsync("/admin/self-license"));
            Assert.Equal("instanttrial", trial.GetProperty("status").GetString());
            Assert.Equal("active", trial.GetProperty("phase").GetString());
            var community = await admin.PostAsync("/admin/self-license/use-community", null);
            Assert.Equal("Community", (await Json(community)).GetProperty("edition").GetString());
        }
        using (var factory = new ServiceFactory(env))
        {
            var admin = factory.Admin();
            // The community choice made before the restart persisted, and the trial is no longer
            // offered once it has been used; use-trial below can still switch back to it.
            var now = await Json(await admin.GetAsync("/admin/self-license"));
            Assert.Equal("community", now.GetProperty("phase").GetString());
            Assert.False(now.GetProperty("instantTrial").GetProperty("available").GetBoolean());
            Assert.True((await Json(await admin.PostAsync("/admin/self-license/use-trial", null))).GetProperty("active").GetBoolean());
            Assert.Equal("active", (await Json(await admin.GetAsync("/admin/self-license"))).GetProperty("phase").GetString());
        }
    }

    [Fact]
    public async Task Apply_RefusesEmptyAndUnverifiedLicence()
    {
        using var factory = Boot();
        var admin = factory.Admin();
        // A licence of whitespace only is refused with 400 before any parsing.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/admin/self-license/apply", JsonContent.Create(new { license = " " }))).StatusCode);

        // Built in the test rather than issued by the service, with product and tier filled in.
        // Apply must refuse it with 400 and ok=false, and the status must stay missing, so a
        // refused apply stores nothing.
        var forged = new LicenseDocument { Licensee = "Me", Product = "valvoria-self-hosted", Tier = "enterprise", Signature = Convert.ToBase64String(new byte[256]) };
        var r = await admin.PostAsync("/admin/self-license/apply", JsonContent.Create(new { license = forged.ToJson() }));
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.False((await Json(r)).GetProperty("ok").GetBoolean());
        Assert.Equal("missing", (await Json(await admin.GetAsync("/admin/self-license"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Reseller_IssuesListsRevokes_WithinAllowance()
    {
        using var factory = Boot();
        var admin = factory.Admin();
        // Reseller with a 3-seat allowance, bound to product acme; the 201 body carries the
        // reseller id and the token used below.
        var created = await admin.PostAsync("/admin/resellers", JsonContent.Create(new { name = "Partner", seatAllocation = 3, product = "acme" }));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var c = await Json(created);
        var reseller = factory.CreateClient();
        reseller.DefaultRequestHeaders.Add("X-Reseller-Token", c.GetProperty("token").GetString());

        var issued = await reseller.PostAsync("/reseller/licenses", JsonContent.Create(new { licensee = "Customer", seats = 2 }));
        Assert.Equal(HttpStatusCode.Created, issued.StatusCode);
        var id = (await Json(issued)).GetProperty("id").GetString();
        // 2 seats already used plus 2 requested is 4, over the allowance of 3, so the request is
        // refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await reseller.PostAsync("/reseller/licenses", JsonContent.Create(new { licensee = "Other", seats = 2 }))).StatusCode);
        // Naming a product other than the reseller's own is refused with 403 as well.
        Assert.Equal(HttpStatusCode.Forbidden, (await reseller.PostAsync("/reseller/licenses", JsonContent.Create(new { licensee = "Other", product = "zeta" }))).StatusCode);

        var list = await Json(await reseller.GetAsync("/reseller/licenses"));
        Assert.Equal(id, list.EnumerateArray().Single().GetProperty("id").GetString());
        // The admin view counts only the one licence that was issued: 2 used seats, none from the
        // refused attempts.
        var usage = (await Json(await admin.GetAsync("/admin/resellers"))).EnumerateArray().Single();
        Assert.Equal(2, usage.GetProperty("usedSeats").GetInt32());

        // Revoking an issued licence returns 200; an id the reseller never issued gets 404.
        Assert.Equal(HttpStatusCode.OK, (await reseller.PostAsync($"/reseller/licenses/{id}/revoke", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await reseller.PostAsync("/reseller/licenses/LIC-NOPE/revoke", null)).StatusCode);
        // 3 seats fit again only because the revoked licence no longer counts: 0 used plus 3
        // requested is within the allowance of 3.
        Assert.Equal(HttpStatusCode.Created, (await reseller.PostAsync("/reseller/licenses", JsonContent.Create(new { licensee = "Other", seats = 3 }))).StatusCode);

        var rid = c.GetProperty("id").GetString();
        // Disabling the reseller makes its existing token answer 401 from then on.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/admin/resellers/{rid}", JsonContent.Create(new { enabled = false }))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await reseller.GetAsync("/reseller/licenses")).StatusCode);
    }
}
