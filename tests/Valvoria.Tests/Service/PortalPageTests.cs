/*
 * Exercises the service's HTML pages and the customer self-service portal. Boot wraps a
 * ServiceFactory with a portal secret and a LogSink logger provider, so the magic-link mail
 * written to the log can be read back and its token reused; Admin and IssueAsync set up a product
 * and a licence through the admin API. The page test crawls each page's assets and module imports
 * and checks every scripted API call against the app's route table. The portal tests follow a
 * licence holder from link request to a signed licence file, then check that bad, foreign or
 * disabled tokens are refused.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Valvoria.Crypto;
using Valvoria.IssuingService.Services;
using Valvoria.Licensing;

namespace Valvoria.Tests.Service;

public class PortalPageTests
{
    /// <summary>
    /// Passed to the host as VALVORIA_PORTAL_SECRET and also used with PortalTokens.Issue to mint
    /// tokens directly, so both sides must share it.
    /// </summary>
    const string Secret = "portal-test-secret";

    // Collects every log line, so the magic link mailed by the LoggingEmailSender can be read back.
    internal sealed class LogSink : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue, because the host may log from request threads while the test
        /// enumerates the lines.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new();
        /// <summary>
        /// Returns the sink itself for every category, so all log output from the host lands in one
        /// queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Stores only the text produced by the formatter; level, event id and category are
        /// dropped, so tests match on message text alone.
        /// </summary>
        public void Log<TState>(LogLevel l, EventId e, TState s, Exception? ex, Func<TState, Exception?, string> f) => Lines.Enqueue(f(s, ex));
        public void Dispose() { }
    }

    /// <summary>
    /// Passing null leaves the portal secret unset, which the last refusal test uses to boot a host
    /// with the portal disabled.
    /// </summary>
    static (WebApplicationFactory<Program> App, LogSink Log) Boot(string? secret = Secret)
    {
        var log = new LogSink();
        var app = new ServiceFactory(new Dictionary<string, string?> { ["VALVORIA_PORTAL_SECRET"] = secret })
            .WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<ILoggerProvider>(log)));
        return (app, log);
    }

    static HttpClient Admin(WebApplicationFactory<Program> app)
    {
        var c = app.CreateClient();
        c.DefaultRequestHeaders.Add("X-Admin-Token", ServiceFactory.AdminToken);
        return c;
    }

    static async Task<string> IssueAsync(HttpClient admin, string email)
    {
        // The response is not checked, so repeating this for a second licence in the same host
        // does not fail the test.
        await admin.PostAsJsonAsync("/admin/products", new { name = "Nebula", slug = "nebula", description = "" });
        // contactEmail is the address the portal later matches a requested link against.
        var r = await admin.PostAsJsonAsync("/admin/licenses", new { product = "nebula", licensee = email, seats = 2, contactEmail = email });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task Pages_Answer200_WithBrand_EveryAssetServed_AndEveryScriptCallAMappedRoute()
    {
        var (app, _) = Boot();
        using var _a = app;
        var c = app.CreateClient();
        // Builds strings such as "GET /portal/licenses" from every route endpoint; endpoints
        // without HTTP method metadata contribute nothing.
        var routes = app.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods ?? []).Select(m => m + " " + e.RoutePattern.RawText)).ToHashSet();
        foreach (var page in new[] { "/", "/dashboard", "/platform", "/portal" })
        {
            var r = await c.GetAsync(page);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
            var html = await r.Content.ReadAsStringAsync();
            Assert.Contains("<title>Valvoria — ", html);
            Assert.Contains("window.KR_CONFIG=", html);
            // Seeds the crawl with every absolute src or href path in the page.
            var assets = new Queue<string>(Regex.Matches(html, "(?:src|href)=\"(/[^\"]+)\"").Select(m => m.Groups[1].Value));
            while (assets.TryDequeue(out var asset))
            {
                var a = await c.GetAsync(asset);
                Assert.True(a.IsSuccessStatusCode, page + " -> " + asset);
                // Only JavaScript is scanned further; other assets just have to load.
                if (!asset.Contains(".js")) continue;
                var js = await a.Content.ReadAsStringAsync();
                // A relative import such as from './app.js' becomes /ui/app.js and joins the
                // queue, so the whole module graph is fetched; nothing removes duplicates, so a
                // module imported twice is fetched twice.
                foreach (Match m in Regex.Matches(js, "from '\\./([\\w.]+)'")) assets.Enqueue("/ui/" + m.Groups[1].Value);
                // A call written as 'GET', '/path' in a script must equal a mapped method and
                // route pattern exactly, route-parameter placeholders included.
                foreach (Match m in Regex.Matches(js, "'([A-Z]+)', '(/[^']*)'"))
                    Assert.Contains(m.Groups[1].Value + " " + m.Groups[2].Value, routes);
            }
        }
        var brand = await c.GetFromJsonAsync<JsonElement>("/branding");
        Assert.Equal("Valvoria", brand.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Portal_RequestLink_Token_Licenses_Key_Coverage_Credits_FreeSeat_File_ValidatesWithSdk()
    {
        var (app, log) = Boot();
        using var _a = app;
        var admin = Admin(app);
        var id = await IssueAsync(admin, "Alice@Example.com"); // stored lower-cased, as the portal looks it up
        var c = app.CreateClient();
        // Capitals and surrounding spaces are accepted, and the answer is 202.
        Assert.Equal(HttpStatusCode.Accepted, (await c.PostAsJsonAsync("/portal/request-link", new { email = " Alice@Example.com " })).StatusCode);
        // Exactly one link is logged, addressed to the trimmed, lower-cased address.
        var mail = Assert.Single(log.Lines, l => l.Contains("[email:not-sent] to=alice@example.com"));
        // The token runs from the link up to the first whitespace and is URL-unescaped before
        // being sent back as a header.
        var token = Uri.UnescapeDataString(Regex.Match(mail, "/portal\\?token=(\\S+)").Groups[1].Value);
        c.DefaultRequestHeaders.Add("X-Portal-Token", token);

        var list = await c.GetFromJsonAsync<JsonElement>("/portal/licenses");
        Assert.Equal(id, Assert.Single(list.EnumerateArray()).GetProperty("id").GetString());
        Assert.Equal("nebula", (await c.GetFromJsonAsync<JsonElement>($"/portal/license/{id}/key")).GetProperty("product").GetString());
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/portal/license/{id}/coverage")).StatusCode);
        Assert.Equal(id, (await c.GetFromJsonAsync<JsonElement>($"/portal/license/{id}/credits")).GetProperty("licenseId").GetString());

        // The activation result is not checked; it occupies seat m-1 so that free-seat has a
        // machine to release.
        await c.PostAsJsonAsync("/v1/activate", new { key = id, machineId = "m-1", product = "nebula" });
        var freed = await c.PostAsJsonAsync($"/portal/license/{id}/free-seat", new { machineId = "m-1" });
        Assert.Equal("ok", (await freed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());

        // The signing key is created only after the licence was issued, yet the file below
        // validates against it, so the file is signed when downloaded.
        var key = await admin.PostAsJsonAsync("/admin/products/nebula/signing-key", new { });
        var pub = (await key.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("publicKey").GetString()!;
        // The file route takes the token from the query string, as a download link would.
        var file = await c.GetStringAsync($"/portal/license/{id}/file?token=" + Uri.EscapeDataString(token));
        // The SDK validates the file with only the public key and the expected product.
        var info = LicenseValidator.Validate(LicenseDocument.Parse(file), RsaPublicKey.FromSubjectPublicKeyInfoBase64(pub),
            new LicenseValidationOptions { ExpectedProduct = "nebula" });
        Assert.True(info.IsValid, info.Message);
        Assert.Equal(id, info.LicenseId);
    }

    [Fact]
    public async Task Portal_Refuses_MissingExpiredForgedToken_OtherTenant_AnotherLicenseesLicense_UnknownEmail_AndNoSecret()
    {
        var (app, log) = Boot();
        using var _a = app;
        var admin = Admin(app);
        var alice = await IssueAsync(admin, "alice@example.com");
        var bob = await IssueAsync(admin, "bob@example.com");
        var c = app.CreateClient();
        var now = DateTime.UtcNow;
        // Minted directly with the host's secret for tenant "default", without going through
        // request-link.
        var good = PortalTokens.Issue("alice@example.com", "default", Secret, now);
        // An empty token, a token issued 31 minutes ago and one signed with another secret are all
        // refused with 401.
        foreach (var bad in new[] { "", PortalTokens.Issue("alice@example.com", "default", Secret, now.AddMinutes(-31)),
                     PortalTokens.Issue("alice@example.com", "default", "other-secret", now) })
            Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync($"/portal/licenses?token={Uri.EscapeDataString(bad)}")).StatusCode);

        // A token for tenant "other" is accepted but finds none of the default tenant's licences:
        // 200 with an empty list.
        var otherTenant = PortalTokens.Issue("alice@example.com", "other", Secret, now);
        Assert.Empty((await c.GetFromJsonAsync<JsonElement>($"/portal/licenses?token={Uri.EscapeDataString(otherTenant)}")).EnumerateArray());
        c.DefaultRequestHeaders.Add("X-Portal-Token", good);
        Assert.Equal(alice, Assert.Single((await c.GetFromJsonAsync<JsonElement>("/portal/licenses")).EnumerateArray()).GetProperty("id").GetString());
        // Bob's licence answers 404, not 403, for every part, so Alice cannot learn that it
        // exists.
        foreach (var part in new[] { "key", "coverage", "file", "credits" })
            Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/portal/license/{bob}/{part}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsJsonAsync($"/portal/license/{bob}/free-seat", new { machineId = "m" })).StatusCode);

        // An unknown address gets the same 202 as a known one, but no mail is logged.
        Assert.Equal(HttpStatusCode.Accepted, (await c.PostAsJsonAsync("/portal/request-link", new { email = "nobody@example.com" })).StatusCode);
        Assert.DoesNotContain(log.Lines, l => l.Contains("[email:not-sent]"));

        // On a host without a portal secret, request-link answers 503 and even a token valid on
        // the first host is refused with 401.
        var (off, _) = Boot(null);
        using var _o = off;
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await off.CreateClient().PostAsJsonAsync("/portal/request-link", new { email = "alice@example.com" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await off.CreateClient().GetAsync($"/portal/licenses?token={Uri.EscapeDataString(good)}")).StatusCode);
    }
}
