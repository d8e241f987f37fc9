/*
 * Integration tests that boot the service through ServiceFactory and drive its team, password,
 * MFA, Supabase session, SSO and GitHub OAuth sign-in routes over HTTP, asserting status codes and
 * JSON fields. Each test builds its own factory, usually with an admin client from f.Admin() and
 * an anonymous client. It creates members through the admin team route before acting as them. Send
 * is the single request path: it attaches an optional X-Admin-Token header, checks the status and
 * parses a JSON object or array body. Tests that pass settings to the factory rely on Dispose to
 * clear those environment variables after each test.
 */
using System.Buffers.Binary;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.IdentityModel.Tokens;

namespace Valvoria.Tests.Service;

public class AuthTeamTests : IDisposable
{
    /// <summary>
    /// Supa is the Supabase base URL handed to the service, and the session test appends /auth/v1
    /// to it to build the expected issuer. Secret keys the HS256 tokens that test sends.
    /// </summary>
    const string Supa = "http://127.0.0.1:9", Secret = "test-supabase-jwt-secret-0123456789abcdef";
    /// <summary>
    /// Lists every setting the tests below hand to ServiceFactory, so that Dispose can null each
    /// one.
    /// </summary>
    static readonly string[] EnvKeys = { "VALVORIA_SUPABASE_URL", "VALVORIA_SUPABASE_JWT_SECRET", "VALVORIA_SSO_ISSUER", "VALVORIA_SSO_AUDIENCE",
        "VALVORIA_SSO_PUBLIC_KEY", "VALVORIA_OAUTH_GITHUB_CLIENT_ID", "VALVORIA_OAUTH_GITHUB_CLIENT_SECRET" };
    // Main reads these process-wide settings at boot; clear them so they don't reach other test classes.
    public void Dispose() { foreach (var k in EnvKeys) Environment.SetEnvironmentVariable(k, null); }

    /// <summary>
    /// Builds one request and sends a JSON body only when body is non-null. It puts token in
    /// X-Admin-Token, the header these tests use for both the admin token and member session
    /// tokens. A status mismatch fails with the method, URL, code and body text in the message.
    /// Only a body starting with { or [ is parsed. An empty or plain-text body yields
    /// default(JsonElement), so callers read no properties from such replies.
    /// </summary>
    static async Task<JsonElement> Send(HttpClient c, HttpMethod m, string url, object? body, HttpStatusCode want, string? token = null)
    {
        using var req = new HttpRequestMessage(m, url) { Content = body is null ? null : JsonContent.Create(body) };
        if (token != null) req.Headers.Add("X-Admin-Token", token);
        var res = await c.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(want == res.StatusCode, $"{m} {url}: {(int)res.StatusCode} {text}");
        return text.Length > 0 && text[0] is '{' or '[' ? JsonDocument.Parse(text).RootElement : default;
    }
    /// <summary>
    /// Post and Get expect 200 unless the caller passes another status, such as Created or
    /// Conflict.
    /// </summary>
    static Task<JsonElement> Post(HttpClient c, string url, object body, HttpStatusCode want = HttpStatusCode.OK, string? token = null) => Send(c, HttpMethod.Post, url, body, want, token);
    static Task<JsonElement> Get(HttpClient c, string url, HttpStatusCode want = HttpStatusCode.OK, string? token = null) => Send(c, HttpMethod.Get, url, null, want, token);

    /// <summary>
    /// Creates a member through the admin route, expecting 201, and returns its id and the token
    /// field of that reply, which tests then use as the member's own credential. A password, when
    /// given, is set in a second call so the member can log in. Email may be null, as it is for the
    /// role test's members.
    /// </summary>
    static async Task<(string Id, string Token)> Member(HttpClient admin, string role, string? email = null, string? password = null)
    {
        var m = await Post(admin, "/admin/team", new { name = role + " person", role, email }, HttpStatusCode.Created);
        var id = m.GetProperty("id").GetString()!;
        if (password != null) await Post(admin, $"/admin/team/{id}/set-password", new { password });
        return (id, m.GetProperty("token").GetString()!);
    }

    // RFC 6238 (SHA-1, 6 digits, 30 s) from a Base32 secret.
    static string Code(string b32, DateTime t)
    {
        // Each Base32 character becomes its 5-bit alphabet index written as binary and left-padded
        // to five digits, so 'B' (index 1) gives 00001. The bits are concatenated into one string.
        var bits = string.Concat(b32.Select(ch => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch), 2).PadLeft(5, '0')));
        // The bit string is cut into whole bytes, and trailing bits that don't fill a byte are
        // dropped. For example, 32 characters give 160 bits and a 20-byte key.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is whole seconds since the Unix epoch, integer-divided by 30, so any time
        // within the same 30-second window gives the same code. t must be UTC, because DateTime
        // subtraction ignores Kind.
        var ctr = BitConverter.GetBytes((long)(t - DateTime.UnixEpoch).TotalSeconds / 30);
        // The counter is hashed as an 8-byte big-endian number, so on little-endian hosts its
        // bytes are reversed.
        if (BitConverter.IsLittleEndian) Array.Reverse(ctr);
        var h = HMACSHA1.HashData(key, ctr);
        // The low 4 bits of the last hash byte pick an offset from 0 to 15. Four bytes from there
        // are read big-endian and the sign bit is masked off. The remainder mod 1,000,000 is then
        // zero-padded to six digits, so 42 becomes 000042.
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(h[^1] & 15)) & 0x7fffffff) % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Writes a token whose only claim is email, valid for one hour from now, with the given
    /// issuer, audience and credentials. The refused session calls change just one of these.
    /// </summary>
    static string Jwt(SigningCredentials cred, string email, string issuer, string audience) => new JwtSecurityTokenHandler().WriteToken(
        new JwtSecurityToken(issuer, audience, new[] { new Claim("email", email) }, null, DateTime.UtcNow.AddHours(1), cred));
    /// <summary>
    /// HMAC-SHA256 credentials keyed on the UTF-8 bytes of the secret. Upper-casing the secret
    /// gives a different key, which the session test uses to produce a bad signature.
    /// </summary>
    static SigningCredentials Hs(string secret) => new(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), SecurityAlgorithms.HmacSha256);

    const string A = "ann@example.com", Pw = "pa55word!";

    [Fact]
    public async Task Password_Login_MfaEnrolAndVerify_Me_ResetMfa_RemoveRevokesSession()
    {
        using var f = new ServiceFactory();
        var admin = f.Admin(); var anon = f.CreateClient();
        // The member is registered with a mixed-case email and then addressed as A, so every login
        // below also shows that the email lookup ignores case.
        var (id, _) = await Member(admin, "admin", "Ann@Example.com", Pw);

        // A wrong password gives 401 while a missing password gives 400, so a malformed request is
        // told apart from a failed check.
        await Post(anon, "/auth/login", new { email = A, password = "wrong" }, HttpStatusCode.Unauthorized);
        await Post(anon, "/auth/login", new { email = A }, HttpStatusCode.BadRequest);
        // A correct password does not yet give a session. The reply is an MFA challenge, and on
        // first login it carries the TOTP secret and an otpauth URI for enrolment.
        var ch = await Post(anon, "/auth/login", new { email = A, password = Pw });
        Assert.True(ch.GetProperty("firstEnrollment").GetBoolean());
        var secret = ch.GetProperty("secret").GetString()!;
        Assert.StartsWith("otpauth://totp/", ch.GetProperty("otpAuthUri").GetString());

        // A code from ten minutes ago belongs to the window 600 / 30 = 20 steps back and is
        // refused. The next call shows the password is checked again at this step even when the
        // code is current.
        await Post(anon, "/auth/mfa", new { email = A, password = Pw, code = Code(secret, DateTime.UtcNow.AddMinutes(-10)) }, HttpStatusCode.Unauthorized);
        await Post(anon, "/auth/mfa", new { email = A, password = "wrong", code = Code(secret, DateTime.UtcNow) }, HttpStatusCode.Unauthorized);
        // A current code with the right password completes enrolment and returns the session token
        // that is later sent as X-Admin-Token.
        var session = (await Post(anon, "/auth/mfa", new { email = A, password = Pw, code = Code(secret, DateTime.UtcNow) })).GetProperty("token").GetString()!;

        var me = (await Get(anon, "/auth/me", token: session)).GetProperty("member");
        Assert.Equal(id, me.GetProperty("id").GetString());
        Assert.Equal("admin", me.GetProperty("role").GetString());
        Assert.True(me.GetProperty("mfaEnrolled").GetBoolean());

        // After enrolment, a login reports firstEnrollment false. An admin MFA reset puts the
        // member back into first enrolment.
        Assert.False((await Post(anon, "/auth/login", new { email = A, password = Pw })).GetProperty("firstEnrollment").GetBoolean());
        await Post(admin, $"/admin/team/{id}/reset-mfa", new { });
        Assert.True((await Post(anon, "/auth/login", new { email = A, password = Pw })).GetProperty("firstEnrollment").GetBoolean());

        // Deleting the member also ends the session already issued to it, so the old token now
        // gets 401 on /auth/me.
        await Send(admin, HttpMethod.Delete, $"/admin/team/{id}", null, HttpStatusCode.OK);
        await Get(anon, "/auth/me", HttpStatusCode.Unauthorized, session);
    }

    [Fact]
    public async Task Team_Roles_DecideAccess_LastOwnerAndOwnRoleGuarded()
    {
        using var f = new ServiceFactory();
        var admin = f.Admin(); var anon = f.CreateClient();
        // Member tokens act as credentials on admin routes, with each member's role limiting what
        // it may do.
        var (owner, ownerTok) = await Member(admin, "owner");
        var (viewer, viewerTok) = await Member(admin, "viewer");

        // A viewer may not list the team, and the 403 body names the permission it lacks. The
        // viewer may still read licences.
        Assert.Equal("own", (await Get(anon, "/admin/team", HttpStatusCode.Forbidden, viewerTok)).GetProperty("required").GetString());
        await Get(anon, "/admin/licenses", token: viewerTok);
        // The owner's token lists both members.
        Assert.Equal(2, (await Get(anon, "/admin/team", token: ownerTok)).GetArrayLength());

        // An owner can't change its own role, and the 409 error text says so.
        Assert.Contains("own role", (await Post(anon, $"/admin/team/{owner}", new { role = "admin" }, HttpStatusCode.Conflict, ownerTok)).GetProperty("error").GetString());
        // The admin token hits the sole-owner guard instead: demoting, disabling or deleting the
        // only owner each gives 409.
        await Post(admin, $"/admin/team/{owner}", new { role = "admin" }, HttpStatusCode.Conflict);
        await Post(admin, $"/admin/team/{owner}", new { enabled = false }, HttpStatusCode.Conflict);
        await Send(admin, HttpMethod.Delete, $"/admin/team/{owner}", null, HttpStatusCode.Conflict);
        // Input checks: an unknown role or blank name gives 400, an unknown member id gives 404,
        // and a blank password gives 400.
        await Post(admin, $"/admin/team/{viewer}", new { role = "boss" }, HttpStatusCode.BadRequest);
        await Post(admin, $"/admin/team/{viewer}", new { name = "  " }, HttpStatusCode.BadRequest);
        await Post(admin, "/admin/team/nope/set-password", new { password = "x" }, HttpStatusCode.NotFound);
        await Post(admin, $"/admin/team/{viewer}/set-password", new { password = " " }, HttpStatusCode.BadRequest);

        // Promoting the viewer makes two owners, which lifts the guard. The new owner can list the
        // team and disable the old owner, whose token then gets 401.
        var up = await Post(anon, $"/admin/team/{viewer}", new { role = "owner", name = "Vic" }, token: ownerTok);
        Assert.Equal("owner", up.GetProperty("role").GetString());
        await Get(anon, "/admin/team", token: viewerTok);
        await Post(anon, $"/admin/team/{owner}", new { enabled = false }, token: viewerTok);
        await Get(anon, "/auth/me", HttpStatusCode.Unauthorized, ownerTok);
    }

    [Fact]
    public async Task SupabaseSession_SignedRight_SignsInOrProvisions_OtherwiseRefused()
    {
        // With the Supabase URL and JWT secret set, /auth/session accepts a token signed with that
        // secret, issued by the URL plus /auth/v1, for audience authenticated.
        using var f = new ServiceFactory(new Dictionary<string, string?> { ["VALVORIA_SUPABASE_URL"] = Supa, ["VALVORIA_SUPABASE_JWT_SECRET"] = Secret });
        var admin = f.Admin(); var anon = f.CreateClient();
        var (id, _) = await Member(admin, "support", "sam@example.com");
        string iss = Supa + "/auth/v1";

        // A valid token for an existing member's email, in different case, signs in as that member
        // without creating one and keeps the member's role.
        var ok = await Post(anon, "/auth/session", new { accessToken = Jwt(Hs(Secret), "Sam@Example.com", iss, "authenticated") });
        Assert.False(ok.GetProperty("created").GetBoolean());
        Assert.Equal("support", ok.GetProperty("role").GetString());
        var me = await Get(anon, "/auth/me", token: ok.GetProperty("token").GetString());
        Assert.Equal(id, me.GetProperty("member").GetProperty("id").GetString());

        // A wrong signing key or a wrong audience gives 401, and a body with no token gives 400.
        await Post(anon, "/auth/session", new { accessToken = Jwt(Hs(Secret.ToUpperInvariant()), "sam@example.com", iss, "authenticated") }, HttpStatusCode.Unauthorized);
        await Post(anon, "/auth/session", new { accessToken = Jwt(Hs(Secret), "sam@example.com", iss, "anon") }, HttpStatusCode.Unauthorized);
        await Post(anon, "/auth/session", new { }, HttpStatusCode.BadRequest);

        // The token may also arrive as a Bearer header with an empty body. Only the JSON of this
        // reply is checked, not its status.
        using var req = new HttpRequestMessage(HttpMethod.Post, "/auth/session") { Content = JsonContent.Create(new { }) };
        req.Headers.Authorization = new("Bearer", Jwt(Hs(Secret), "new@acme.io", iss, "authenticated"));
        var made = await (await anon.SendAsync(req)).Content.ReadFromJsonAsync<JsonElement>();
        // An unknown email provisions a new workspace on the free plan and makes the caller its
        // owner.
        Assert.True(made.GetProperty("created").GetBoolean());
        Assert.Equal("owner", made.GetProperty("role").GetString());
        Assert.Equal("free", made.GetProperty("tenant").GetProperty("plan").GetString());
        // The new owner's session works on the team routes, scoped to the new workspace only.
        var tok = made.GetProperty("token").GetString();
        Assert.Equal("new@acme.io", Assert.Single((await Get(anon, "/admin/team", token: tok)).EnumerateArray()).GetProperty("email").GetString());
        // The first member lives outside that workspace, so from there it is not found and the
        // call gives 404.
        await Post(anon, $"/admin/team/{id}/reset-mfa", new { }, HttpStatusCode.NotFound, tok);
    }

    [Fact]
    public async Task Sso_DroppedWithoutTheSsoFeature_AndUnsetSessionRefused()
    {
        using var rsa = RSA.Create(2048);
        // SSO is configured with an issuer, an audience and an RSA public key, while the Supabase
        // URL is explicitly unset.
        using var f = new ServiceFactory(new Dictionary<string, string?> { ["VALVORIA_SSO_ISSUER"] = "https://idp.test", ["VALVORIA_SSO_AUDIENCE"] = "valvoria",
            ["VALVORIA_SSO_PUBLIC_KEY"] = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), ["VALVORIA_SUPABASE_URL"] = null });
        var anon = f.CreateClient();
        // Even so, /auth/methods reports sso false. A correctly signed id token gets 503 instead
        // of being validated, and /auth/session also gives 503 without Supabase.
        Assert.False((await Get(anon, "/auth/methods")).GetProperty("sso").GetBoolean());
        var idToken = Jwt(new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256), "ida@example.com", "https://idp.test", "valvoria");
        await Post(anon, "/auth/sso", new { idToken }, HttpStatusCode.ServiceUnavailable);
        await Post(anon, "/auth/session", new { accessToken = "x" }, HttpStatusCode.ServiceUnavailable);
    }

    [Fact]
    public async Task OAuth_RedirectsToConsent_CallbackRefusesBadStateOrMissingCode()
    {
        using var f = new ServiceFactory(new Dictionary<string, string?> { ["VALVORIA_OAUTH_GITHUB_CLIENT_ID"] = "gh-client", ["VALVORIA_OAUTH_GITHUB_CLIENT_SECRET"] = "gh-secret" });
        // Redirects aren't followed and cookies aren't kept, so each reply's Location and
        // Set-Cookie headers can be read and the callback's cookie is set by hand.
        var c = f.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = false });
        Assert.True((await Get(c, "/auth/methods")).GetProperty("github").GetBoolean());

        var r = await c.GetAsync("/auth/oauth/github");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        var loc = r.Headers.Location!.ToString();
        Assert.StartsWith("https://github.com/login/oauth/authorize?client_id=gh-client&", loc);
        // The state is 32 lowercase hex characters in the authorize URL. It is echoed in the
        // kr_oauth_state cookie, which the callback compares it with.
        var state = System.Text.RegularExpressions.Regex.Match(loc, "[?&]state=([0-9a-f]{32})").Groups[1].Value;
        Assert.Contains("kr_oauth_state=" + state, r.Headers.GetValues("Set-Cookie").Single());

        // Sends the callback with an optional state cookie. Every outcome is a redirect, and
        // errors travel in the dashboard URL fragment.
        async Task<string> Callback(string query, string? cookie)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/auth/oauth/github/callback" + query);
            if (cookie != null) req.Headers.Add("Cookie", "kr_oauth_state=" + cookie);
            var res = await c.SendAsync(req);
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            return res.Headers.Location!.ToString();
        }
        // Refused in turn: a state not matching the cookie, a missing code and a missing cookie. A
        // provider error is passed through by name, and an unconfigured provider (google) also
        // redirects with an error.
        Assert.StartsWith("/dashboard#kr_error=", await Callback("?code=abc&state=" + new string('0', 32), state));
        Assert.StartsWith("/dashboard#kr_error=", await Callback("?state=" + state, state));
        Assert.StartsWith("/dashboard#kr_error=", await Callback("?code=abc&state=" + state, null));
        Assert.Equal("/dashboard#kr_error=access_denied", await Callback("?error=access_denied", state));
        Assert.StartsWith("/dashboard#kr_error=", (await c.GetAsync("/auth/oauth/google")).Headers.Location!.ToString());

        // Sign-in calls share the "auth" limit (20 a minute per address); the OAuth routes above are outside it.
        for (int i = 0; i < 20; i++) await Post(c, "/auth/login", new { }, HttpStatusCode.BadRequest);
        // With twenty logins spent on the shared limit, this twenty-first sign-in call is expected
        // to get 503. /auth/methods is outside the limit and still answers 200.
        await Post(c, "/auth/mfa", new { }, HttpStatusCode.ServiceUnavailable);
        await Get(c, "/auth/methods");
    }
}
