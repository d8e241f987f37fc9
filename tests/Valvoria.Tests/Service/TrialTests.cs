/*
 * Exercises the public trial endpoints end to end. Each test boots its own service instance with a
 * logger that captures the mails the service writes to its log. It sets up products and tiers
 * through the admin API, then calls /v1/trial, /v1/trial/resend or /v1/self-trial anonymously.
 * Factories and apps are kept in _owned and disposed in reverse when the class is disposed, and
 * the self-trial settings are then cleared from the environment. The mail text is where the issued
 * key or signed licence shows up, so assertions read it from there.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Valvoria.Crypto;
using Valvoria.Licensing;
using Valvoria.Signing;

namespace Valvoria.Tests.Service;

public sealed class TrialTests : IDisposable
{
    /// <summary>
    /// By default Boot passes these three keys with null values, which the factory turns into
    /// deleted variables, so the self-trial is off unless a test supplies them.
    /// </summary>
    static readonly string[] SelfTrialEnv = { "VALVORIA_SELF_LICENSE_TENANT", "VALVORIA_SELF_TRIAL_TIER", "VALVORIA_SIGNING_KEY" };
    /// <summary>
    /// Filled by Boot in creation order; Dispose walks it backwards so each derived app is disposed
    /// before the factory it was built from.
    /// </summary>
    readonly List<IDisposable> _owned = new();

    /// <summary>Reads the mail the program's LoggingEmailSender logs (no SMTP host is set).</summary>
    sealed class MailLog : ILoggerProvider, ILogger
    {
        public readonly List<string> Mails = new();
        /// <summary>
        /// Only categories ending in LoggingEmailSender log into Mails; every other category gets
        /// the no-op logger, so Mails holds one entry per log call from that sender.
        /// </summary>
        public ILogger CreateLogger(string category) => category.EndsWith("LoggingEmailSender") ? this : NullLogger.Instance;
        public IDisposable? BeginScope<T>(T state) where T : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        /// <summary>
        /// The lock guards the list against log calls arriving from several request threads at
        /// once.
        /// </summary>
        public void Log<T>(LogLevel level, EventId id, T state, Exception? ex, Func<T, Exception?, string> fmt) { lock (Mails) Mails.Add(fmt(state, ex)); }
        public void Dispose() { }
    }

    (WebApplicationFactory<Program> App, HttpClient Admin, MailLog Mail) Boot(Dictionary<string, string?>? env = null)
    {
        var mail = new MailLog();
        var f = new ServiceFactory(env ?? SelfTrialEnv.ToDictionary(k => k, _ => (string?)null));
        // WithWebHostBuilder returns a derived factory that has the capturing provider added;
        // clients must be created from app, not f, for mail to be captured.
        var app = f.WithWebHostBuilder(b => b.ConfigureLogging(l => l.AddProvider(mail)));
        _owned.Add(f); _owned.Add(app);
        var admin = app.CreateClient();
        admin.DefaultRequestHeaders.Add("X-Admin-Token", ServiceFactory.AdminToken);
        return (app, admin, mail);
    }

    public void Dispose()
    {
        foreach (var d in Enumerable.Reverse(_owned)) d.Dispose();
        foreach (var k in SelfTrialEnv) Environment.SetEnvironmentVariable(k, null);
    }

    static async Task<JsonElement> Ok(Task<HttpResponseMessage> call)
    {
        var r = await call;
        var body = await r.Content.ReadAsStringAsync();
        // The status code and body go into the failure message, so a refused call shows the
        // service's reason.
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    static async Task AddProduct(HttpClient admin, string slug, int? trialDays)
    {
        await Ok(admin.PostAsJsonAsync("/admin/products", new { name = "Acme " + slug, slug }));
        // Trials are switched on only when trialDays is given, always with tier team and 2 seats;
        // the refusal test passes null to keep them off.
        if (trialDays is int d) await Ok(admin.PostAsJsonAsync($"/admin/products/{slug}/trial", new { days = d, tier = "team", seats = 2 }));
    }

    // A browser's preflight: answered with the public CORS headers.
    static async Task Preflight(HttpClient c, string path)
    {
        var r = await c.SendAsync(new HttpRequestMessage(HttpMethod.Options, path));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("*", Assert.Single(r.Headers.GetValues("Access-Control-Allow-Origin")));
    }

    static async Task<(HttpStatusCode, string)> Post(HttpClient c, string path, object body)
    {
        var r = await c.PostAsJsonAsync(path, body);
        return (r.StatusCode, await r.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Trial_ProvisionsTrialLicence_AndMailsItsKeyOnce()
    {
        var (app, admin, mail) = Boot();
        await AddProduct(admin, "rocket", 14);
        await Ok(admin.PostAsJsonAsync("/admin/products/rocket/tiers", new { name = "team", entitlements = new Dictionary<string, string> { ["collab"] = "true" } }));
        var anon = app.CreateClient();
        await Preflight(anon, "/v1/trial");

        // The product is sent as Rocket and the email in mixed case; the asserts below show both
        // still match, and the address is stored and mailed in lower case.
        var r = await Ok(anon.PostAsJsonAsync("/v1/trial", new { product = "Rocket", email = "Ann.Lee@Corp.example", company = "Corp" }));
        Assert.True(r.GetProperty("created").GetBoolean());
        Assert.True(r.GetProperty("emailed").GetBoolean());
        Assert.Equal(14, r.GetProperty("trialDays").GetInt32());

        var lic = (await Ok(admin.GetAsync("/admin/licenses"))).GetProperty("licenses").EnumerateArray().Single();
        var id = lic.GetProperty("licenseId").GetString()!;
        Assert.Equal("team", lic.GetProperty("tier").GetString());
        Assert.Equal(2, lic.GetProperty("seats").GetInt32());
        Assert.Equal("true", (await Ok(admin.GetAsync("/admin/licenses/" + id))).GetProperty("entitlements").GetProperty("collab").GetString());
        // The expiry must fall between 13.9 and 14 days from now, which leaves 0.1 day (2.4 hours)
        // of slack for time spent in the test.
        Assert.InRange(DateTimeOffset.Parse(lic.GetProperty("expiryUtc").GetString()!).UtcDateTime, DateTime.UtcNow.AddDays(13.9), DateTime.UtcNow.AddDays(14));
        var m = Assert.Single(mail.Mails);
        Assert.Contains("to=ann.lee@corp.example", m);
        // The trailing newline checks that the subject ends there, without the suffix that a
        // resend adds.
        Assert.Contains("subject=Your Acme rocket trial key\n", m);
        Assert.Contains("rocket register --key " + id, m);

        // The same request again returns the existing trial and sends nothing.
        var again = await Ok(anon.PostAsJsonAsync("/v1/trial", new { product = "rocket", email = "ann.lee@corp.example" }));
        Assert.False(again.GetProperty("created").GetBoolean());
        Assert.Single(mail.Mails);
    }

    [Fact]
    public async Task Trial_Refusals_UnknownProduct_TrialsOff_BadOrPersonalEmail_AndSelfTrialOff()
    {
        var (app, admin, mail) = Boot();
        await AddProduct(admin, "quiet", null);
        var c = app.CreateClient();
        Assert.Equal((HttpStatusCode.NotFound, "{\"error\":\"unknown product\"}"), await Post(c, "/v1/trial", new { product = "nope", email = "a@corp.example" }));
        Assert.Equal((HttpStatusCode.Forbidden, "{\"error\":\"trials are not enabled for this product\"}"), await Post(c, "/v1/trial", new { product = "quiet", email = "a@corp.example" }));
        Assert.Equal((HttpStatusCode.BadRequest, "{\"error\":\"a valid email is required\"}"), await Post(c, "/v1/trial", new { product = "quiet", email = "not-an-email" }));
        // A well-formed address at a personal mail provider is still refused with 400; only part
        // of the message is matched.
        var (code, body) = await Post(c, "/v1/trial", new { product = "quiet", email = "a@gmail.com" });
        Assert.Equal(HttpStatusCode.BadRequest, code);
        Assert.Contains("personal email providers", body);
        // Without the self-licence tenant and trial tier settings the hosted self-trial is off.
        await Preflight(c, "/v1/self-trial");
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "{\"error\":\"self-hosted trials are not enabled\"}"), await Post(c, "/v1/self-trial", new { email = "a@corp.example", company = "Corp" }));
        // None of the refusals above sent any mail.
        Assert.Empty(mail.Mails);
    }

    [Fact]
    public async Task Resend_ReMailsExistingTrial_WithinRateLimitAndDailyCap()
    {
        var (app, admin, mail) = Boot();
        await AddProduct(admin, "rocket", 7);
        var c = app.CreateClient();
        await Preflight(c, "/v1/trial/resend");
        await Ok(c.PostAsJsonAsync("/v1/trial", new { product = "rocket", email = "bo@corp.example" }));

        // Unknown trial: the uniform reply, nothing sent and no licence minted.
        Assert.Equal((HttpStatusCode.OK, "{\"issued\":true,\"product\":\"rocket\"}"), await Post(c, "/v1/trial/resend", new { product = "rocket", email = "zed@corp.example" }));
        // The upper-case BO still finds the trial, so this resend produces the second mail; the
        // single licence afterwards shows no new licence was created.
        var resent = await c.PostAsJsonAsync("/v1/trial/resend", new { product = "rocket", email = "BO@corp.example" });
        Assert.Equal("*", Assert.Single(resent.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal(2, mail.Mails.Count);
        Assert.Contains("subject=Your Acme rocket trial key (already issued)", mail.Mails[1]);
        Assert.Single((await Ok(admin.GetAsync("/admin/licenses"))).GetProperty("licenses").EnumerateArray());

        // The zed request, the BO request and this one are three resend calls from this client
        // within the minute, so the next call is the fourth and gets 503.
        await Ok(c.PostAsJsonAsync("/v1/trial/resend", new { product = "rocket", email = "bo@corp.example" }));
        // The "trial-resend" limiter allows 3 requests a minute per address.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await c.PostAsJsonAsync("/v1/trial/resend", new { product = "rocket", email = "bo@corp.example" })).StatusCode);

        // From another address, the licence's own cap (3 resends a day; 2 sent so far) sends one more, then stays silent.
        async Task<HttpStatusCode> FromOtherIp()
        {
            var m = new HttpRequestMessage(HttpMethod.Post, "/v1/trial/resend") { Content = JsonContent.Create(new { product = "rocket", email = "bo@corp.example" }) };
            // A different X-Forwarded-For value puts the request in a new limiter bucket, so only
            // the licence's daily cap still applies.
            m.Headers.Add("X-Forwarded-For", "10.9.8.7");
            return (await c.SendAsync(m)).StatusCode;
        }
        Assert.Equal(HttpStatusCode.OK, await FromOtherIp());
        // Mail 4 is the third resend, which reaches the cap of 3; the next call still answers 200
        // but adds no mail.
        Assert.Equal(4, mail.Mails.Count);
        Assert.Equal(HttpStatusCode.OK, await FromOtherIp());
        Assert.Equal(4, mail.Mails.Count);
    }

    [Fact]
    public async Task SelfTrial_SignsHostedTrialWithIssuerKey_MailsIt_AndReMailsOnRepeat()
    {
        // A fresh key pair: the private half becomes VALVORIA_SIGNING_KEY, and the public half
        // later validates the licence taken from the mail.
        var keys = LicenseSigner.GenerateKeyPair();
        var (app, admin, mail) = Boot(new()
        {
            ["VALVORIA_SELF_LICENSE_TENANT"] = "default", ["VALVORIA_SELF_TRIAL_TIER"] = "eval",
            ["VALVORIA_SIGNING_KEY"] = keys.PrivateKeyPkcs8Base64,
        });
        var c = app.CreateClient();
        var req = new { email = "Cy@Corp.example", company = "Corp" };
        // The product exists before the first call, so the 503 that follows comes from the missing
        // eval tier alone.
        await Ok(admin.PostAsJsonAsync("/admin/products", new { name = "Valvoria self-hosted", slug = "valvoria-self-hosted" }));
        // The configured tier does not exist yet: refused by its own check.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await c.PostAsJsonAsync("/v1/self-trial", req)).StatusCode);
        await Ok(admin.PostAsJsonAsync("/admin/products/valvoria-self-hosted/tiers", new { name = "eval", entitlements = new Dictionary<string, string> { ["max_products"] = "3" } }));

        var r = await Ok(c.PostAsJsonAsync("/v1/self-trial", req));
        Assert.True(r.GetProperty("created").GetBoolean() && r.GetProperty("emailed").GetBoolean());
        // The 30-day length is decided by the service; this test sets no trial length for the
        // product.
        Assert.Equal(30, r.GetProperty("trialDays").GetInt32());
        var m = Assert.Single(mail.Mails);
        Assert.Contains("to=cy@corp.example", m);
        Assert.Contains("self-hosted trial\n", m);
        static LicenseDocument Token(string mail)
        {
            // Parsing starts at the first '{' in the mail, and ParseValue reads exactly one
            // complete JSON value, so any text after the licence is ignored.
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(mail[mail.IndexOf('{')..]));
            return LicenseDocument.Parse(JsonDocument.ParseValue(ref reader).RootElement.GetRawText());
        }
        var doc = Token(m);
        using var pub = RsaPublicKey.FromSubjectPublicKeyInfoBase64(keys.PublicKeyBase64);
        var info = LicenseValidator.Validate(doc, pub);
        Assert.True(info.IsValid, info.Message);
        // The licensee is the company from the request, not the email address.
        Assert.Equal("Corp", info.Licensee);
        Assert.Equal("3", doc.Entitlements!["max_products"]);

        var again = await Ok(c.PostAsJsonAsync("/v1/self-trial", req));
        Assert.False(again.GetProperty("created").GetBoolean());
        Assert.True(again.GetProperty("emailed").GetBoolean());
        Assert.Contains("self-hosted trial (already issued)", mail.Mails[1]);
        var re = Token(mail.Mails[1]);
        // The repeat mails the same licence: the ids match, and the expiries agree in their first
        // 19 characters, which cover the date and the time to the second.
        Assert.Equal((doc.LicenseId, doc.ExpiryUtc![..19]), (re.LicenseId, re.ExpiryUtc![..19]));
        Assert.True(LicenseValidator.Validate(re, pub).IsValid);
    }
}
