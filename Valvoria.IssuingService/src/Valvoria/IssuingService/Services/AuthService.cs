/*
 * Authenticates team members and issues opaque session tokens saved as AuthSession rows. Three
 * paths end in CreateSessionAsync: password plus TOTP (BeginLoginAsync enrolls the secret,
 * CompleteLoginAsync checks the code), an OIDC ID token checked against a configured RSA key
 * and/or the authority's discovery keys, and a Supabase access token checked against the project
 * JWKS and an optional shared secret. Discovery managers and JWKS sets live in static fields
 * guarded by locks, so every instance shares them. Rejected credentials and failed token
 * validation return null rather than throwing.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Net.Http;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Valvoria.IssuingService.Services;

public sealed partial class AuthService
{
    private readonly ValvoriaDbContext _db;
    private readonly SsoOptions _sso;
    private readonly SupabaseAuthOptions _supabase;
    private readonly string _issuerName;

    // Cached discovery manager
    private static ConfigurationManager<OpenIdConnectConfiguration>? _configManager;
    private static readonly object _cmLock = new();
    private static string? _configuredAuthority;

    public AuthService(ValvoriaDbContext db, SsoOptions sso, SupabaseAuthOptions supabase, BrandConfig brand)
    {
        _db = db; _sso = sso; _supabase = supabase;
        // A null brand or an empty brand name falls back to "Valvoria" as the issuer shown in
        // authenticator apps.
        _issuerName = string.IsNullOrEmpty(brand?.Name) ? "Valvoria" : brand!.Name;
    }

    public bool SupabaseEnabled => _supabase.Enabled;

    /// <summary>
    /// Matches only enabled members whose stored Email equals the input trimmed and lowercased, so
    /// emails must be stored in lowercase to be found.
    /// </summary>
    private Task<TeamMember?> ByEmailAsync(string email) =>
        _db.TeamMembers.FirstOrDefaultAsync(m => m.Email == email.Trim().ToLowerInvariant() && m.Enabled);

    /// <summary>
    /// Looks the member up by Id without the Enabled check. False means the Id was not found or the
    /// password is null, empty or whitespace, and nothing is changed.
    /// </summary>
    public async Task<bool> SetPasswordAsync(string memberId, string password)
    {
        var m = await _db.TeamMembers.FirstOrDefaultAsync(x => x.Id == memberId).ConfigureAwait(false);
        if (m is null || string.IsNullOrWhiteSpace(password)) return false;
        (m.PasswordHash, m.PasswordSalt) = PasswordHasher.Hash(password);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// On a member's first successful password check with no TOTP secret yet, a secret is
    /// generated, saved and returned with a provisioning URI naming _issuerName and the email (or
    /// name when email is null). Later logins get a challenge with no secret. Null means an unknown
    /// email or a wrong password.
    /// </summary>
    public async Task<LoginChallenge?> BeginLoginAsync(string email, string password)
    {
        var m = await ByEmailAsync(email).ConfigureAwait(false);
        if (m is null || !PasswordHasher.Verify(password, m.PasswordHash, m.PasswordSalt)) return null;
        if (string.IsNullOrEmpty(m.TotpSecret))
        {
            m.TotpSecret = Totp.NewSecret();
            m.MfaEnrolled = true;
            await _db.SaveChangesAsync().ConfigureAwait(false);
            return new LoginChallenge(true, FirstEnrollment: true, m.TotpSecret,
                Totp.ProvisioningUri(m.TotpSecret!, _issuerName, m.Email ?? m.Name));
        }
        return new LoginChallenge(true, false, null, null);
    }

    /// <summary>
    /// Verifies the password again before the TOTP code, so nothing but the saved TOTP secret
    /// carries over from BeginLoginAsync. Returns the raw session token or null.
    /// </summary>
    public async Task<string?> CompleteLoginAsync(string email, string password, string code, DateTime nowUtc, int ttlHours = 12)
    {
        var m = await ByEmailAsync(email).ConfigureAwait(false);
        if (m is null || !PasswordHasher.Verify(password, m.PasswordHash, m.PasswordSalt)) return null;
        if (!Totp.Verify(m.TotpSecret, code, nowUtc, 1)) return null;
        return await CreateSessionAsync(m, nowUtc, ttlHours).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when SSO is disabled, the token is blank, no key resolves, validation fails, the email
    /// claim is missing or no enabled member has that email.
    /// </summary>
    public async Task<string?> SsoLoginAsync(string idToken, DateTime nowUtc, int ttlHours = 12)
    {
        if (!_sso.Enabled || string.IsNullOrWhiteSpace(idToken)) return null;
        var keys = await ResolveSigningKeysAsync().ConfigureAwait(false);
        if (keys is null) return null;
        var email = ValidateOidcEmailWithKeys(idToken, keys);
        if (email is null) return null;
        var m = await ByEmailAsync(email).ConfigureAwait(false);
        return m is null ? null : await CreateSessionAsync(m, nowUtc, ttlHours).ConfigureAwait(false);
    }

    // The discovery document is cached by the shared configuration manager.
    public async Task<IReadOnlyCollection<SecurityKey>?> ResolveSigningKeysAsync()
    {
        // Keys from both sources are combined, so a token signed by either the configured RSA
        // public key or a key the authority publishes validates.
        var keys = new List<SecurityKey>();
        if (!string.IsNullOrEmpty(_sso.PublicKeyBase64))
        {
            try
            {
                var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_sso.PublicKeyBase64), out _);
                keys.Add(new RsaSecurityKey(rsa));
            }
            catch { }
        }
        if (!string.IsNullOrEmpty(_sso.Authority))
        {
            try
            {
                var cm = ConfigManagerFor(_sso.Authority!);
                // A fetch or parse failure is swallowed, so any RSA key already added can still be
                // used on its own.
                var cfg = await cm.GetConfigurationAsync().ConfigureAwait(false);
                keys.AddRange(cfg.SigningKeys);
            }
            catch { }
        }
        return keys.Count == 0 ? null : keys;
    }

    private static ConfigurationManager<OpenIdConnectConfiguration> ConfigManagerFor(string authority)
    {
        lock (_cmLock)
        {
            // The shared manager is rebuilt only when none exists or the authority has changed, so
            // instances with the same authority share one cached discovery document.
            if (_configManager is null || _configuredAuthority != authority)
            {
                var disco = authority.TrimEnd('/') + "/.well-known/openid-configuration";
                // RequireHttps is set only when the authority starts with "https" in any letter
                // case, so a plain http authority can still be fetched.
                _configManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    disco, new OpenIdConnectConfigurationRetriever(),
                    new HttpDocumentRetriever { RequireHttps = authority.StartsWith("https", StringComparison.OrdinalIgnoreCase) });
                _configuredAuthority = authority;
            }
            return _configManager!;
        }
    }

    public string? ValidateOidcEmailWithKeys(string idToken, IEnumerable<SecurityKey> keys)
    {
        try
        {
            // Issuer and audience are checked only when configured, signature and lifetime always:
            // with two minutes of skew a token that expired at 10:00 still passes at 10:01:59.
            var parms = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = keys,
                ValidateIssuer = !string.IsNullOrEmpty(_sso.Issuer),
                ValidIssuer = _sso.Issuer,
                ValidateAudience = !string.IsNullOrEmpty(_sso.Audience),
                ValidAudience = _sso.Audience,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(2),
            };
            var principal = new JwtSecurityTokenHandler().ValidateToken(idToken, parms, out _);
            // "email" is tried before ClaimTypes.Email, covering the handler's default mapping of
            // the inbound claim to the long claim URI.
            return principal.FindFirst("email")?.Value
                ?? principal.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value;
        }
        catch { return null; }
    }

    public async Task<(string Token, TeamMember Member)?> SupabaseSessionAsync(string accessToken, DateTime nowUtc, int ttlHours = 12)
    {
        var member = await SupabaseMemberAsync(accessToken).ConfigureAwait(false);
        if (member is null) return null;
        var token = await CreateSessionAsync(member, nowUtc, ttlHours).ConfigureAwait(false);
        return (token, member);
    }

    public async Task<TeamMember?> SupabaseMemberAsync(string accessToken)
    {
        if (!_supabase.Enabled || string.IsNullOrWhiteSpace(accessToken)) return null;
        var keys = await SupabaseKeysAsync().ConfigureAwait(false);
        if (keys is null) return null;
        var email = ValidateSupabaseEmailWithKeys(accessToken, keys);
        if (string.IsNullOrEmpty(email)) return null;

        var normalized = email.Trim().ToLowerInvariant();
        // Deterministic on duplicate emails across tenants: rows pointing at a custom tenant
        // (not 'default') win, then the newest. IgnoreQueryFilters keeps fallback tenants eligible.
        var matches = await _db.TeamMembers.IgnoreQueryFilters()
            .Where(m => m.Email == normalized && m.Enabled)
            .ToListAsync().ConfigureAwait(false);
        // OrderByDescending on a bool puts true first: for rows ("default", newer) and ("t1",
        // older) with one email, the "t1" row wins.
        return matches
            .OrderByDescending(m => m.TenantId != "default")
            .ThenByDescending(m => m.CreatedAt)
            .FirstOrDefault();
    }

    // Validate signature/audience but return the verified email (used to resolve a tenant).
    public async Task<string?> SupabaseEmailFromTokenAsync(string accessToken)
    {
        if (!_supabase.Enabled || string.IsNullOrWhiteSpace(accessToken)) return null;
        var keys = await SupabaseKeysAsync().ConfigureAwait(false);
        if (keys is null) return null;
        var email = ValidateSupabaseEmailWithKeys(accessToken, keys);
        return string.IsNullOrEmpty(email) ? null : email.Trim().ToLowerInvariant();
    }

    public string? ValidateSupabaseEmailWithKeys(string accessToken, IEnumerable<SecurityKey> keys)
    {
        try
        {
            var parms = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = keys,
                ValidateIssuer = !string.IsNullOrEmpty(_supabase.Issuer),
                ValidIssuer = _supabase.Issuer,
                ValidateAudience = true,
                ValidAudience = "authenticated",
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(2),
            };
            var principal = new JwtSecurityTokenHandler().ValidateToken(accessToken, parms, out _);
            return principal.FindFirst("email")?.Value
                ?? principal.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value;
        }
        catch { return null; }
    }

    private static IReadOnlyCollection<SecurityKey>? _supabaseKeys;
    private static readonly HttpClient _http = new();
    private static readonly object _jwksLock = new();
    private static DateTime _supabaseKeysAt = DateTime.MinValue;

    /// <summary>
    /// The project's JWKS (cached for an hour; the last good set is kept when a refresh fails) plus the
    /// HS256 key from the JWT secret when one is configured. Null when neither gives a key.
    /// </summary>
    private async Task<IReadOnlyCollection<SecurityKey>?> SupabaseKeysAsync()
    {
        IReadOnlyCollection<SecurityKey>? jwks;
        // Under the lock, the cached set is taken if it is under an hour old, otherwise null
        // forces a fetch. Two callers that both see a stale cache may both fetch, and the later
        // write wins.
        lock (_jwksLock) jwks = DateTime.UtcNow - _supabaseKeysAt < TimeSpan.FromHours(1) ? _supabaseKeys : null;
        if (jwks is null)
        {
            try
            {
                // A failed download or parse falls back to the last good set, which is still null
                // if no fetch has ever succeeded.
                var json = await _http.GetStringAsync(_supabase.JwksUri).ConfigureAwait(false);
                jwks = new JsonWebKeySet(json).GetSigningKeys().ToList();
                lock (_jwksLock) { _supabaseKeys = jwks; _supabaseKeysAt = DateTime.UtcNow; }
            }
            catch { lock (_jwksLock) jwks = _supabaseKeys; }
        }
        // The keys are copied into a new list, so adding the symmetric key never changes the
        // cached JWKS collection.
        var keys = new List<SecurityKey>(jwks ?? []);
        if (!string.IsNullOrEmpty(_supabase.JwtSecret))
            keys.Add(new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(_supabase.JwtSecret)));
        return keys.Count == 0 ? null : keys;
    }

    /// <summary>Issue a (configurable-TTL) bearer token for a resolved member.</summary>
    public Task<string> IssueSessionAsync(TeamMember m, DateTime nowUtc, int ttlHours = 12)
        => CreateSessionAsync(m, nowUtc, ttlHours);

    private async Task<string> CreateSessionAsync(TeamMember m, DateTime nowUtc, int ttlHours)
    {
        // 24 random bytes become 48 lowercase hex characters after the "krs_" prefix, 52
        // characters in all.
        var token = "krs_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // Only the TeamService.HashToken value is stored, with the member's tenant and an expiry
        // ttlHours after nowUtc (08:00 with the default 12 gives 20:00). The raw token exists only
        // in the return value.
        _db.AuthSessions.Add(new AuthSession
        {
            TenantId = m.TenantId, MemberId = m.Id,
            TokenHash = TeamService.HashToken(token),
            ExpiresAt = nowUtc.AddHours(ttlHours),
        });
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return token;
    }
}
