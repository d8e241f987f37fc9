using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Valvoria.IssuingService.Services;

/// <summary>SSO configuration. Optional: when <see cref="Enabled"/> is false no SSO
/// verification target is configured. Point it at either our own issuer (dev/interop) via a raw
/// public key or an enterprise IdP via <see cref="Authority"/> + <see cref="Audience"/>.</summary>
public sealed record SsoOptions(
    string Issuer,
    string Audience,
    string? PublicKeyBase64,
    string? Authority = null)
{
    /// <summary>True when a verification target is configured: a raw key (our own issuer /
    /// dev / interop) or an <see cref="Authority"/> for OIDC discovery.</summary>
    public bool Enabled => !string.IsNullOrEmpty(PublicKeyBase64) || !string.IsNullOrEmpty(Authority);
}

/// <summary>Supabase Auth settings for enterprise SSO. Session JWTs are checked against the
/// project's published signing keys at <see cref="JwksUri"/>; <see cref="JwtSecret"/> holds the
/// legacy HS256 shared secret.</summary>
public sealed record SupabaseAuthOptions(string Url, string? JwtSecret = null, string? AnonKey = null)
{
    /// <summary>
    /// Url alone enables it; JwtSecret and AnonKey are optional.
    /// </summary>
    public bool Enabled => !string.IsNullOrEmpty(Url);

    // Supabase JWT iss is {project}/auth/v1 with NO trailing slash even when the
    // configured SUPABASE_URL ends in "/" — normalize, or every token rejects in prod.
    public string? Issuer => string.IsNullOrEmpty(Url) ? null : Url.TrimEnd('/') + "/auth/v1";
    public string JwksUri => Url.TrimEnd('/') + "/auth/v1/.well-known/jwks.json";
}

/// <summary>Outcome of a login that requires an MFA step before a session is issued.
/// When <see cref="FirstEnrollment"/> is true, <see cref="Secret"/> and <see cref="OtpAuthUri"/>
/// carry the one-time TOTP secret and otpauth URI the dashboard renders as a QR code.</summary>
public sealed record LoginChallenge(
    bool MfaRequired,
    bool FirstEnrollment,
    string Secret,
    string OtpAuthUri);
