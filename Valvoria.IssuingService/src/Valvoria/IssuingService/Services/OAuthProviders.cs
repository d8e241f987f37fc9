/*
 * Holds the Google and GitHub login credentials and runs the OAuth authorization-code flow for
 * them. AuthorizeUrl builds the consent URL the browser is sent to. When the provider redirects
 * back with a code, ExchangeEmailAsync trades it for the user's email. The Google path prefers the
 * email claim in the returned id_token (decoded by EmailFromJwt) and otherwise asks the userinfo
 * endpoint. The GitHub path gets an access token, then picks a verified email from the user's
 * list. All calls share one static HttpClient, and every exception during the exchange becomes a
 * null result.
 */
using System.Text.Json;

namespace Valvoria.IssuingService.Services;

/// <summary>One OAuth application's credentials.</summary>
public sealed record OAuthApp(string ClientId, string ClientSecret);

/// <summary>Configured social-login apps (from oauth:google / oauth:github in issuer config). Unset = disabled.</summary>
public sealed class OAuthOptions
{
    public OAuthApp? Google { get; init; }
    public OAuthApp? GitHub { get; init; }
    /// <summary>
    /// Provider keys are matched exactly and in lower case, so "Google" returns null and
    /// Has("Google") is false.
    /// </summary>
    public OAuthApp? Get(string provider) => provider switch { "google" => Google, "github" => GitHub, _ => null };
    public bool Has(string provider) => Get(provider) != null;
    public bool AnyEnabled => Google != null || GitHub != null;
}

/// <summary>Minimal Authorization-Code OAuth helpers for Google and GitHub.</summary>
public static class OAuthProviders
{
    /// <summary>
    /// One client is reused for every request. A call that runs past 15 seconds throws, and
    /// ExchangeEmailAsync turns that into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The consent-screen URL the browser is sent to.</summary>
    public static string AuthorizeUrl(string provider, OAuthApp app, string redirectUri, string state)
    {
        // Each value is percent-escaped, so the scope "openid email profile" goes out as
        // "openid%20email%20profile".
        static string Q(string k, string v) => k + "=" + Uri.EscapeDataString(v);
        // An unknown provider throws here, whereas ExchangeEmailAsync returns null for the same
        // input. The redirectUri and state passed here are what the callback step must match.
        return provider switch
        {
            "google" => "https://accounts.google.com/o/oauth2/v2/auth?" + string.Join("&",
                Q("client_id", app.ClientId), Q("redirect_uri", redirectUri), Q("response_type", "code"),
                Q("scope", "openid email profile"), Q("state", state),
                Q("access_type", "online"), Q("prompt", "select_account")),
            "github" => "https://github.com/login/oauth/authorize?" + string.Join("&",
                Q("client_id", app.ClientId), Q("redirect_uri", redirectUri),
                Q("scope", "read:user user:email"), Q("state", state)),
            _ => throw new ArgumentException("unknown provider: " + provider),
        };
    }

    /// <summary>Exchange the authorization code for the user's verified email. null on any failure.</summary>
    public static async Task<string?> ExchangeEmailAsync(string provider, OAuthApp app, string code, string redirectUri)
    {
        try
        {
            // The dispatch sits inside the try so that HTTP errors, timeouts, JSON parse errors
            // and missing properties from either helper all end as null.
            switch (provider)
            {
                case "google": return await GoogleEmailAsync(app, code, redirectUri);
                case "github": return await GitHubEmailAsync(app, code, redirectUri);
                default: return null;
            }
        }
        catch
        {
            // Any network/protocol/JSON problem = no email; the caller shows a friendly error.
            return null;
        }
    }

    private static async Task<string?> GoogleEmailAsync(OAuthApp app, string code, string redirectUri)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code,
            ["client_id"] = app.ClientId,
            ["client_secret"] = app.ClientSecret,
            ["redirect_uri"] = redirectUri,
            ["grant_type"] = "authorization_code",
        });
        using var resp = await Http.PostAsync("https://oauth2.googleapis.com/token", form);
        // A rejected code, for example an expired or reused one, returns null without reading the
        // body.
        if (!resp.IsSuccessStatusCode) return null;
        var json = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        // Prefer the id_token's email claim (no extra call).
        if (doc.RootElement.TryGetProperty("id_token", out var idTok) && idTok.GetString() is { } jwt)
        {
            // A malformed id_token makes EmailFromJwt throw. That skips the userinfo fallback
            // below and ends in ExchangeEmailAsync's catch, so the result is null.
            var e = EmailFromJwt(jwt);
            if (!string.IsNullOrEmpty(e)) return e;
        }

        // Fallback: call the userinfo endpoint with the access token.
        if (doc.RootElement.TryGetProperty("access_token", out var accTok) && accTok.GetString() is { } access)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://openidconnect.googleapis.com/v1/userinfo");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
            using var r2 = await Http.SendAsync(req);
            if (!r2.IsSuccessStatusCode) return null;
            using var d2 = JsonDocument.Parse(await r2.Content.ReadAsStringAsync());
            // Only reached when the token reply had no id_token or it held no email claim; a
            // userinfo reply without "email" falls through to null.
            if (d2.RootElement.TryGetProperty("email", out var em)) return em.GetString();
        }
        return null;
    }

    private static async Task<string?> GitHubEmailAsync(OAuthApp app, string code, string redirectUri)
    {
        using var tokenReq = new HttpRequestMessage(HttpMethod.Post, "https://github.com/login/oauth/access_token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = app.ClientId,
                ["client_secret"] = app.ClientSecret,
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
            }),
        };
        // Asks for a JSON reply so that the token response can go through JsonDocument.Parse.
        tokenReq.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var tr = await Http.SendAsync(tokenReq);
        if (!tr.IsSuccessStatusCode) return null;
        using var td = JsonDocument.Parse(await tr.Content.ReadAsStringAsync());
        // A token reply without a string access_token, such as an error object sent with a success
        // status, ends the exchange with null.
        if (!td.RootElement.TryGetProperty("access_token", out var at) || at.GetString() is not { } accessToken) return null;

        // GitHub token now in hand — list the user's verified emails.
        using var emailsReq = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/user/emails");
        emailsReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // GitHub's API requires a User-Agent header on every request.
        emailsReq.Headers.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("Valvoria", "1.0"));
        emailsReq.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        using var er = await Http.SendAsync(emailsReq);
        if (!er.IsSuccessStatusCode) return null;
        using var ed = JsonDocument.Parse(await er.Content.ReadAsStringAsync());
        // GetProperty throws when an entry lacks "email", and that ends in null through the outer
        // catch. A missing "primary" or "verified" counts as false.
        var list = ed.RootElement.EnumerateArray().Select(e => new
        {
            email = e.GetProperty("email").GetString(),
            primary = e.TryGetProperty("primary", out var p) && p.GetBoolean(),
            verified = e.TryGetProperty("verified", out var v) && v.GetBoolean(),
        }).Where(e => e.verified && !string.IsNullOrEmpty(e.email)).ToList();
        // From verified emails [a (not primary), b (primary)] the result is b. With no primary it
        // is a, the first verified one. An empty list gives null.
        return list.FirstOrDefault(e => e.primary)?.email ?? list.FirstOrDefault()?.email;
    }

    /// <summary>Pull the email claim out of a JWT (no signature validation — it came straight from the provider over TLS).</summary>
    public static string? EmailFromJwt(string jwt)
    {
        var parts = jwt.Split('.');
        // A token with no dot has no payload segment, so the result is null.
        if (parts.Length < 2) return null;
        // Converts the base64url alphabet back to standard base64, because
        // Convert.FromBase64String does not accept '-' or '_'.
        var b = parts[1].Replace('-', '+').Replace('_', '/');
        // Restore base64 padding.
        b = (b.Length % 4) switch { 2 => b + "==", 3 => b + "=", _ => b };
        // Padding example: a 6-character segment gets "==" to reach 8. A length that leaves 1
        // after dividing by 4 is invalid, so FromBase64String throws, as do bad characters and
        // invalid JSON.
        var payload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b));
        using var doc = JsonDocument.Parse(payload);
        return doc.RootElement.TryGetProperty("email", out var em) ? em.GetString() : null;
    }
}
