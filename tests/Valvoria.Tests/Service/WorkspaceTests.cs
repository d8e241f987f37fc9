/*
 * Integration tests drive the running service over HTTP and check its JSON replies, its audit
 * trail and the mail it sends. Each test boots a ServiceFactory with chosen environment settings
 * and calls admin, internal cron and health routes through the Call helper. Mail is captured by
 * SmtpSink, a loopback listener that records each message with its envelope lines and counts
 * connections, so a test can check both what was sent and how often the server was reached.
 * Licence needs a product with slug app to exist, so tests create that product first. Some tests
 * alter or drop the database to force failures.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Valvoria.Tests.Service;

/// <summary>
/// xUnit creates a new instance for each test and disposes it afterwards, so Dispose runs once
/// after every test.
/// </summary>
public class WorkspaceTests : IDisposable
{
    /// <summary>
    /// Used twice: Boot configures it as VALVORIA_CRON_SECRET, and tests send it in the
    /// X-Cron-Secret header to pass the internal routes' check.
    /// </summary>
    const string Cron = "cron-secret";

    /// <summary>
    /// Passing null leaves the cron secret unset, which the cron-route test expects to switch those
    /// routes off with 503.
    /// </summary>
    static ServiceFactory Boot(string? cron = Cron) => new(new Dictionary<string, string?> { ["VALVORIA_CRON_SECRET"] = cron });

    public void Dispose()
    {
        // Environment variables are process-wide, so clearing these after each test keeps one
        // test's values out of the next.
        foreach (var k in new[] { "VALVORIA_CRON_SECRET", "VALVORIA_SMTP_HOST", "VALVORIA_SMTP_PORT" }) Environment.SetEnvironmentVariable(k, null);
    }

    /// <summary>
    /// Sends one request with an optional JSON body and optional cron header, then fails the test
    /// unless the status matches want. It returns the parsed root only when the body starts with {
    /// or [, and otherwise returns a default JsonElement.
    /// </summary>
    static async Task<JsonElement> Call(HttpClient c, HttpMethod m, string url, object? body = null, HttpStatusCode want = HttpStatusCode.OK, string? cron = null)
    {
        using var req = new HttpRequestMessage(m, url) { Content = body is null ? null : JsonContent.Create(body) };
        if (cron is not null) req.Headers.Add("X-Cron-Secret", cron);
        var res = await c.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // The failure message carries method, URL, numeric status and body, so an unexpected reply
        // shows why it failed.
        Assert.True(want == res.StatusCode, $"{m} {url}: {(int)res.StatusCode} {text}");
        // Clone detaches the element from the JsonDocument, so the value stays readable after the
        // document goes out of scope.
        return text.Length > 0 && text[0] is '{' or '[' ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }
    static Task<JsonElement> Post(HttpClient c, string url, object body, HttpStatusCode want = HttpStatusCode.OK) => Call(c, HttpMethod.Post, url, body, want);
    static Task<JsonElement> Get(HttpClient c, string url, HttpStatusCode want = HttpStatusCode.OK) => Call(c, HttpMethod.Get, url, null, want);

    /// <summary>
    /// Expiry is now plus inDays in round-trip format, so a negative value creates an already
    /// expired licence; the returned id is used in later routes and assertions.
    /// </summary>
    static async Task<string> Licence(HttpClient c, string licensee, int inDays, string? email = null)
        => (await Post(c, "/admin/licenses", new { product = "app", licensee, expiryUtc = DateTime.UtcNow.AddDays(inDays).ToString("O"), contactEmail = email }))
            .GetProperty("id").GetString()!;

    [Fact]
    public async Task AdminChanges_AppearInAudit_AndAccountOverviewUsageCountTheWorkspace()
    {
        using var f = Boot();
        var c = f.Admin();
        // The reply carries the name with its surrounding spaces trimmed.
        var ws = await Post(c, "/admin/workspace", new { name = "  Acme Works " });
        Assert.Equal("Acme Works", ws.GetProperty("name").GetString());
        await Post(c, "/admin/workspace", new { name = " " }, HttpStatusCode.BadRequest);
        await Post(c, "/admin/alerts/rules", new { @event = "license.expired", enabled = true, recipients = "ops@x.test" });
        await Post(c, "/admin/alerts/rules", new { @event = "nope", enabled = true }, HttpStatusCode.BadRequest);

        var audit = await Get(c, "/admin/audit");
        // Only the two successful changes are listed, newest first; the two rejected requests
        // leave no entry.
        Assert.Equal(new[] { "alerts.rule.update", "workspace.update" }, audit.EnumerateArray().Select(a => a.GetProperty("action").GetString()));
        // The action filter matches on the partial value workspace., which picks out the single
        // rename entry.
        var ren = Assert.Single((await Get(c, "/admin/audit?action=workspace.")).EnumerateArray());
        Assert.Equal("Acme Works", ren.GetProperty("detail").GetString());
        // An upper bound an hour in the past excludes every entry written by this test.
        Assert.Empty((await Get(c, $"/admin/audit?to={DateTime.UtcNow.AddHours(-1):O}")).EnumerateArray());
        await Get(c, "/admin/audit?from=yesterday", HttpStatusCode.BadRequest);
        // A plain client from CreateClient, carrying no admin header, is refused.
        await Get(f.CreateClient(), "/admin/audit", HttpStatusCode.Unauthorized);

        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        await Licence(c, "Soon", 10);
        await Licence(c, "Past", -1);
        var revoked = await Licence(c, "Gone", 100);
        await Post(c, $"/admin/licenses/{revoked}/revoke", new { });
        var account = await Get(c, "/admin/account");
        Assert.Equal("Acme Works", account.GetProperty("tenant").GetProperty("name").GetString());
        Assert.Equal("owner", account.GetProperty("role").GetString());
        Assert.Equal(1, account.GetProperty("usage").GetProperty("activeLicenses").GetInt32());
        var ov = await Get(c, "/admin/overview");
        var n = ov.GetProperty("counts");
        // Three licences: Soon at 10 days counts as active and expiring soon, Past as expired, and
        // the revoked Gone only as revoked, giving (3, 1, 1, 1, 1).
        Assert.Equal((3, 1, 1, 1, 1), (n.GetProperty("licenses").GetInt32(), n.GetProperty("active").GetInt32(), n.GetProperty("expired").GetInt32(),
            n.GetProperty("revoked").GetInt32(), n.GetProperty("expiringSoon").GetInt32()));
        Assert.Equal("Soon", Assert.Single(ov.GetProperty("expiring").EnumerateArray()).GetProperty("licensee").GetString());
        var usage = await Get(c, "/admin/usage");
        Assert.Equal(1, usage.GetProperty("usage").GetProperty("products").GetInt32());
        Assert.Equal(1, usage.GetProperty("usage").GetProperty("activeLicenses").GetInt32());
    }

    [Fact]
    public async Task ExpiringLicence_IsMailedOnce_AcrossCronPasses_ExpiredOneAlertedOnce()
    {
        using var smtp = new SmtpSink();
        using var f = Boot();
        var c = f.Admin();
        await AlertsTo(c, smtp, "license.expired");
        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        var soon = await Licence(c, "Soon", 10, "buyer@x.test");
        await Licence(c, "Later", 200, "later@x.test");
        await Licence(c, "NoMail", 5);
        var past = await Licence(c, "Past", -1);
        var run = () => Call(f.CreateClient(), HttpMethod.Post, "/internal/notifications/run", cron: Cron);
        // The first pass sends one notice, to Soon, which has a contact email and falls inside the
        // window. Later is 200 days out, and NoMail has no address. A second pass sends nothing,
        // and the sink receives only the alert for Past.
        Assert.Equal(1, (await run()).GetProperty("sent").GetInt32());
        Assert.Equal(0, (await run()).GetProperty("sent").GetInt32());
        Assert.Contains($"License {past} expired", Assert.Single(smtp.Messages));
        var n = Assert.Single((await Get(c, "/admin/notifications")).GetProperty("items").EnumerateArray());
        // A licence 10 days from expiry is logged under kind expiry-14.
        Assert.Equal((soon, "expiry-14"), (n.GetProperty("licenseId").GetString(), n.GetProperty("kind").GetString()));
        Assert.Empty((await Get(c, "/admin/notifications?license=other")).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task ExpiryMail_GoesThroughDeploymentSmtp_AFailedSendIsNotLoggedAndRetried()
    {
        using var smtp = new SmtpSink(); // refuses STARTTLS, which the deployment SMTP always asks for
        using var f = new ServiceFactory(new Dictionary<string, string?> { ["VALVORIA_CRON_SECRET"] = Cron, ["VALVORIA_SMTP_HOST"] = "127.0.0.1", ["VALVORIA_SMTP_PORT"] = smtp.Port.ToString() });
        var c = f.Admin();
        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        await Licence(c, "Soon", 2, "buyer@x.test");
        // Every pass opens exactly one new SMTP connection, so the cumulative count equals the
        // pass number. Sent stays 0 because the STARTTLS refusal aborts each send.
        for (var pass = 1; pass <= 2; pass++)
        {
            Assert.Equal(0, (await Call(c, HttpMethod.Post, "/internal/notifications/run", cron: Cron)).GetProperty("sent").GetInt32());
            Assert.Equal(pass, smtp.Connections);
        }
        // The notification log stays empty, because a failed send is not logged and so is tried
        // again on the next pass.
        Assert.Empty((await Get(c, "/admin/notifications")).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task CronRoutes_RefuseWrongOrMissingSecret_AndAreOffWithoutOne()
    {
        foreach (var url in new[] { "/internal/notifications/run", "/internal/webhooks/deliver" })
        {
            // A fresh host for each route keeps one route's calls from affecting the other's.
            using (var f = Boot())
            {
                var c = f.CreateClient();
                await Call(c, HttpMethod.Post, url, want: HttpStatusCode.Unauthorized, cron: "wrong");
                await Call(c, HttpMethod.Post, url, want: HttpStatusCode.Unauthorized);
                await Call(c, HttpMethod.Post, url, cron: Cron);
            }
        }
        using var off = Boot(null);
        await Call(off.CreateClient(), HttpMethod.Post, "/internal/notifications/run", want: HttpStatusCode.ServiceUnavailable, cron: Cron);
    }

    [Fact]
    public async Task AlertSmtp_TestMail_GoesThroughTenantSmtp()
    {
        using var smtp = new SmtpSink();
        using var f = Boot();
        var c = f.Admin();
        // Sending a test mail before any alert SMTP is saved is rejected with 400.
        await Post(c, "/admin/alerts/test", new { to = "ops@x.test" }, HttpStatusCode.BadRequest);
        var saved = await Post(c, "/admin/alerts/smtp", new { enabled = true, host = "127.0.0.1", port = smtp.Port, password = "pw-unused", fromAddress = "alerts@x.test", useSsl = false });
        Assert.True(saved.GetProperty("passwordSet").GetBoolean());
        var view = await Get(c, "/admin/alerts");
        Assert.Equal(smtp.Port, view.GetProperty("smtp").GetProperty("port").GetInt32());
        // The view reports only whether a password is set, never the password itself.
        Assert.False(view.GetProperty("smtp").TryGetProperty("password", out _));
        Assert.Equal(10, view.GetProperty("events").GetArrayLength());
        await Post(c, "/admin/alerts/test", new { to = "ops@x.test" });
        var mail = Assert.Single(smtp.Messages);
        // The recipient appears because the sink stores the RCPT envelope line ahead of the
        // message body.
        Assert.Contains("ops@x.test", mail);
        Assert.Contains("Valvoria alert test", mail);
    }

    [Fact]
    public async Task AlertRule_FiresOnce_OnServerError_ThroughTenantSmtp()
    {
        using var smtp = new SmtpSink();
        using var f = Boot();
        var c = f.Admin();
        await Post(c, "/admin/alerts/smtp", new { enabled = true, host = "127.0.0.1", port = smtp.Port, fromAddress = "alerts@x.test", useSsl = false });
        // A NUL character in the workspace name makes the save fail with 500, which raises the
        // system.error event.
        var fail = () => Post(c, "/admin/workspace", new { name = "bad\0name" }, HttpStatusCode.InternalServerError);
        await fail(); // no rule yet: nothing sent
        await Post(c, "/admin/alerts/rules", new { @event = "system.error", enabled = true, recipients = "ops@x.test; sec@x.test" });
        Assert.StartsWith("ERR-", (await fail()).GetProperty("errorId").GetString());
        await fail(); // same error within the hour: deduped
        // Two messages are expected from the one alert: the one without a rule sends nothing, the
        // repeat within the hour is deduplicated, and both semicolon-separated recipients are
        // reached.
        Assert.Equal(2, smtp.Messages.Count);
        Assert.All(smtp.Messages, m => Assert.Contains("Server error ERR-", m));
        Assert.Contains(smtp.Messages, m => m.Contains("sec@x.test"));
        Assert.Single((await Get(c, "/admin/alerts")).GetProperty("rules").EnumerateArray());
    }

    // The tenant's alert SMTP points at the sink, with a rule for each event.
    static async Task AlertsTo(HttpClient c, SmtpSink smtp, params string[] events)
    {
        // useSsl is false because the sink answers STARTTLS with 454 and only accepts plain
        // sessions.
        await Post(c, "/admin/alerts/smtp", new { enabled = true, host = "127.0.0.1", port = smtp.Port, fromAddress = "alerts@x.test", useSsl = false });
        foreach (var e in events) await Post(c, "/admin/alerts/rules", new { @event = e, enabled = true, recipients = "ops@x.test" });
    }

    [Fact]
    public async Task RevokedAlert_MailsOncePerLicence_FromAdminAndBulkRevoke()
    {
        using var smtp = new SmtpSink();
        using var f = Boot();
        var c = f.Admin();
        await AlertsTo(c, smtp, "license.revoked");
        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        var a = await Licence(c, "A", 100);
        var b = await Licence(c, "B", 100);
        await Post(c, $"/admin/licenses/{a}/revoke", new { });
        await Post(c, "/admin/licenses/bulk-revoke", new { ids = new[] { a, b } });
        // Licence a is mailed only once, although the bulk call names it again after the single
        // revoke.
        Assert.Equal(2, smtp.Messages.Count);
        Assert.Single(smtp.Messages, m => m.Contains($"License {a} revoked"));
        Assert.Single(smtp.Messages, m => m.Contains($"License {b} revoked"));
    }

    [Fact]
    public async Task HourlyPass_MailsVendorDigestAndExpiringAlert_FailedWebhookPassRaisesCronFailed()
    {
        using var smtp = new SmtpSink();
        var log = new PortalPageTests.LogSink();
        using var f = new ServiceFactory(new Dictionary<string, string?> { ["VALVORIA_VENDOR_EMAIL"] = "vendor@x.test" });
        using var app = f.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<ILoggerProvider>(log)));
        var c = app.CreateClient(); // the host starts here: the webhook pass runs after 20 s, the notice pass after 30 s
        c.DefaultRequestHeaders.Add("X-Admin-Token", ServiceFactory.AdminToken);
        await AlertsTo(c, smtp, "license.expiring", "system.cron_failed");
        await Post(c, "/admin/products", new { name = "App", slug = "app" });
        var soon = await Licence(c, "Soon", 10, "buyer@x.test");
        await using (var db = new NpgsqlConnection(f.ConnectionString))
        {
            // Renaming the webhook URL column breaks the webhook pass, which should then raise
            // system.cron_failed.
            await db.OpenAsync(); // the webhook pass's tenant query now fails
            await new NpgsqlCommand("alter table \"Tenants\" rename column \"EventWebhookUrl\" to \"Gone\"", db).ExecuteNonQueryAsync();
        }
        for (var i = 0; i < 120 && !(smtp.Messages.Count >= 2 && log.Lines.Any(l => l.Contains("to=vendor@x.test"))); i++) await Task.Delay(500);
        Assert.Equal(2, smtp.Messages.Count);
        Assert.Single(smtp.Messages, m => m.Contains($"License {soon} expires in 10 day(s)"));
        Assert.Single(smtp.Messages, m => m.Contains("Scheduled job failed: webhook delivery pass"));
        // The vendor digest is checked through the log rather than the sink, and it must mention
        // the expiring licence.
        Assert.Contains(soon, Assert.Single(log.Lines, l => l.Contains("to=vendor@x.test")));
    }

    [Fact]
    public async Task SelfDiagnostics_ReportDatabaseDown_InsteadOfFailing()
    {
        using var f = Boot();
        var c = f.Admin();
        Assert.True((await Get(c, "/admin/self-diagnostics")).GetProperty("database").GetProperty("ok").GetBoolean());
        // The test database can't be dropped over its own connection, so this connects to
        // VALVORIA_TEST_DB or, failing that, the valvoria database on the same server.
        await using (var db = new NpgsqlConnection(Environment.GetEnvironmentVariable("VALVORIA_TEST_DB") ?? new NpgsqlConnectionStringBuilder(f.ConnectionString) { Database = "valvoria" }.ConnectionString))
        {
            await db.OpenAsync();
            // WITH (FORCE) terminates the service's open sessions so the drop succeeds while the
            // host is running.
            await new NpgsqlCommand($"drop database \"{new NpgsqlConnectionStringBuilder(f.ConnectionString).Database}\" with (force)", db).ExecuteNonQueryAsync();
        }
        // Diagnostics still answers 200 and reports the database as not ok, while the readiness
        // probe turns to 503.
        var d = await Get(c, "/admin/self-diagnostics");
        Assert.False(d.GetProperty("database").GetProperty("ok").GetBoolean());
        await Get(c, "/health/ready", HttpStatusCode.ServiceUnavailable);
    }

    /// <summary>Just enough SMTP on 127.0.0.1 to take plain messages; each DATA block is recorded with its envelope.</summary>
    sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener _l = new(IPAddress.Loopback, 0);
        public ConcurrentQueue<string> Messages { get; } = new();
        public int Port => ((IPEndPoint)_l.LocalEndpoint).Port;
        /// <summary>
        /// This counter is a public field so Serve can raise it with Interlocked from concurrent
        /// connections while a test reads it.
        /// </summary>
        public int Connections;
        /// <summary>
        /// The accept loop is started without being awaited and runs until Dispose stops the
        /// listener.
        /// </summary>
        public SmtpSink() { _l.Start(); _ = Accept(); }
        public void Dispose() => _l.Stop();

        async Task Accept()
        {
            // Each client is served without awaiting, so connections run concurrently. Stopping
            // the listener throws one of the caught exceptions, which ends the loop quietly.
            try { while (true) _ = Serve(await _l.AcceptTcpClientAsync()); } catch (ObjectDisposedException) { } catch (SocketException) { }
        }

        async Task Serve(TcpClient client)
        {
            using var _ = client;
            Interlocked.Increment(ref Connections);
            var s = client.GetStream();
            var r = new StreamReader(s, Encoding.ASCII);
            // AutoFlush sends each reply at once, and CRLF matches SMTP line endings.
            var w = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await w.WriteLineAsync("220 sink");
            var env = new StringBuilder();
            while (await r.ReadLineAsync() is { } line)
            {
                // The command is the first four characters upper-cased: EHLO x gives EHLO and
                // STARTTLS gives STAR, while a line under four characters is compared whole.
                var cmd = line.Length >= 4 ? line[..4].ToUpperInvariant() : line;
                if (cmd == "QUIT") { await w.WriteLineAsync("221 bye"); return; }
                if (cmd == "STAR") { await w.WriteLineAsync("454 no TLS here"); continue; }
                // EHLO, MAIL and RCPT get a bare 250 ok and are kept as envelope lines, which end
                // up at the head of the stored message.
                if (cmd != "DATA") { env.AppendLine(line); await w.WriteLineAsync("250 ok"); continue; }
                await w.WriteLineAsync("354 go");
                // Body lines are appended after the envelope until a line holding only a dot.
                var msg = new StringBuilder(env.ToString());
                while (await r.ReadLineAsync() is { } d && d != ".") msg.AppendLine(d);
                Messages.Enqueue(msg.ToString());
                // Clearing the envelope means a second message on the same connection doesn't
                // inherit the first one's recipients.
                env.Clear();
                await w.WriteLineAsync("250 queued");
            }
        }
    }
}
