using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;

public partial class Program
{
    static async Task<IResult> UpdateTeamMemberAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, UpdateMemberRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
        if (denied != null) return denied;
        var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
        if (m == null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
        TeamRole? newRole = null;
        // Role and name are both validated before any field is touched, so a bad value rejects the
        // whole request with no partial update.
        if (req.Role != null) { if (!TeamService.TryParseRole(req.Role, out var parsedRole)) return Results.BadRequest(new { error = "role must be owner, admin, support, billing, or viewer." }); newRole = parsedRole; }
        string? newName = null;
        // A null name means leave it unchanged. A name that is blank after trimming is rejected rather
        // than stored.
        if (req.Name != null) { newName = req.Name.Trim(); if (newName.Length == 0) return Results.BadRequest(new { error = UiMessages.Get("err.nameRequired") }); }
        // Lockout guard: a workspace must always keep at least one enabled owner — without one, the only person who can fix the team is locked out of the portal.
        var roleChanges = newRole != null && !string.Equals(m.Role, newRole.Value.ToString().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);  // an idempotent re-save (same role) must NOT trigger the guard
        // This compares against the role that is actually changing, so sending your own current role
        // back unchanged still succeeds.
        if (roleChanges && m.Id == who.ActorId)
            return Results.Conflict(new { error = "You cannot change your own role." });
        // Only two transitions can leave the workspace without an owner: a real role change away from
        // owner, or disabling a member who is currently enabled. Enabling, renaming, promoting and
        // same-role re-saves never reach the owner check.
        var wouldLoseOwner = (roleChanges && newRole!.Value != TeamRole.Owner) || (req.Enabled == false && m.Enabled);
        if (wouldLoseOwner && await IsLastOwnerAsync(m, db))
            return Results.Conflict(new { error = "This is the workspace's only enabled owner; add another owner first." });
        var changes = new List<string>();
        if (req.Enabled.HasValue && req.Enabled.Value != m.Enabled) { m.Enabled = req.Enabled.Value; changes.Add(req.Enabled.Value ? "enabled" : "disabled"); }
        // The audit text is built before m.Role is overwritten, so it records the old and new role,
        // e.g. "role admin->viewer". Swapping these two statements would log "viewer->viewer".
        if (roleChanges) { changes.Add($"role {m.Role}->{newRole!.Value.ToString().ToLowerInvariant()}"); m.Role = newRole.Value.ToString().ToLowerInvariant(); }
        if (newName != null && newName != m.Name) { m.Name = newName; changes.Add("renamed"); }
        // Nothing is saved or audited when the request changes nothing. The response always reflects
        // the member's current state.
        if (changes.Count > 0) { await db.SaveChangesAsync(); await audit.RecordAsync(who, "team.update", id, string.Join(", ", changes), true); }
        return Results.Ok(new { id, enabled = m.Enabled, role = m.Role, name = m.Name });
    }

    static async Task<IResult> RemoveTeamMemberAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
        if (denied != null) return denied;
        var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
        if (m == null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
        // Deletion always asks the owner check, whatever the member's role or enabled state.
        if (await IsLastOwnerAsync(m, db)) return Results.Conflict(new { error = "This is the workspace's only enabled owner; add another owner first." });
        var sessions = await db.AuthSessions.Where(s => s.TenantId == m.TenantId && s.MemberId == m.Id).ToListAsync();  // revoke before the member row disappears
        db.AuthSessions.RemoveRange(sessions);
        db.TeamMembers.Remove(m);
        // Sessions and the member row go out in one save, so they are removed together.
        await db.SaveChangesAsync();
        // The removed entity still holds its values in memory, so its name and role are still readable
        // for the audit entry.
        await audit.RecordAsync(who, "team.delete", id, $"{m.Name} ({m.Role})", true);
        return Results.Ok(new { deleted = true, id });
    }

    // Member management, self-serve: an owner resets a member's MFA, or directly sets a member's password.
    static async Task<IResult> ResetMemberMfaAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
        if (denied != null) return denied;
        var m = await db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id);
        if (m == null) return Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
        // The secret and the enrolment flag are cleared together, so the member is never left enrolled
        // without a secret.
        m.TotpSecret = null;
        m.MfaEnrolled = false;
        await db.SaveChangesAsync();
        await audit.RecordAsync(who, "team.reset-mfa", id, null, true);
        return Results.Ok(new { id, mfaEnrolled = false });
    }

    static async Task<IResult> SetMemberPasswordAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string id, SetPasswordRequest req, AuthService auth)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
        if (denied != null) return denied;
        if (string.IsNullOrWhiteSpace(req.Password)) return Results.BadRequest(new { error = UiMessages.Get("err.passwordRequired") });
        // A false result is reported as member not found. The audit entry is written only when the
        // password was actually set.
        var ok = await auth.SetPasswordAsync(id, req.Password);
        if (ok) await audit.RecordAsync(who, "team.set-password", id, null, true);
        return ok ? Results.Ok(new { id }) : Results.NotFound(new { error = UiMessages.Format("err.memberNotFound", id) });
    }

    // What login needs to know about sign-in configuration, so the page shows only the configured options.
    static IResult GetAuthMethods() => Results.Ok(new {
        operatorSignIn = !operatorMode || (!(supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey)) && !oauth.Has("google") && !oauth.Has("github")),  // stays available until a sign-in provider is configured
        supabase = supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey),      // ready for browser code
        google = oauth.Has("google"),
        github = oauth.Has("github"),
        sso = sso.Enabled,
        selfSignup = !string.IsNullOrEmpty(selfSignupPlan) && supabaseAuth.Enabled && !string.IsNullOrEmpty(supabaseAuth.AnonKey)  // self-signup needs Supabase sign-in too
    });

    // Admin session login: returns a session token or an MFA challenge.
    static async Task<IResult> LoginAsync(HttpContext ctx, ValvoriaDbContext db, LoginRequest req, AuthService auth)
    {
        if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
            return Results.BadRequest(new { error = UiMessages.Get("err.emailPasswordRequired") });
        // The tenant comes from the X-Tenant header and is set before the login call.
        db.TenantFilter = TenantOf(ctx);
        var c = await auth.BeginLoginAsync(req.Email, req.Password);
        return c == null ? Results.Unauthorized() : Results.Ok(c);
    }

    static async Task<IResult> VerifyMfaAsync(HttpContext ctx, ValvoriaDbContext db, MfaRequest req, AuthService auth)
    {
        if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password) || string.IsNullOrWhiteSpace(req.Code))
            return Results.BadRequest(new { error = UiMessages.Get("err.emailPasswordCodeRequired") });
        db.TenantFilter = TenantOf(ctx);
        // The session lasts 12 hours from the moment of verification.
        var token = await auth.CompleteLoginAsync(req.Email, req.Password, req.Code, DateTime.UtcNow, ttlHours: 12);
        return token == null ? Results.Unauthorized() : Results.Ok(new { token, kind = "session" });
    }

    // Member SSO: exchanges an OIDC id token for a portal session.
    static async Task<IResult> SsoLoginAsync(HttpContext ctx, ValvoriaDbContext db, SsoRequest req, AuthService auth)
    {
        // Disabled SSO answers 503 rather than 404, so the client can tell "not configured" from a bad
        // path.
        if (!sso.Enabled) return Results.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: 503);
        if (string.IsNullOrWhiteSpace(req.IdToken)) return Results.BadRequest(new { error = UiMessages.Get("err.idTokenRequired") });
        // The tenant filter is set before the login call so any lookups made through this context
        // during login are scoped to it.
        db.TenantFilter = TenantOf(ctx);
        string? token = await auth.SsoLoginAsync(req.IdToken, DateTime.UtcNow, 12);
        // A null token means the id token was not accepted; it gets a bare 401 with no detail.
        return token == null ? Results.Unauthorized() : Results.Ok(new { token, kind = "session" });
    }

    // Exchange a Supabase access token (what the public login page receives after signing in the person)
    // for a ValvoRia console session. The identity is PROVISIONED (no directory pre-registration):
    //   - if the token's email already belongs to an enabled member, that member signs in;
    //   - otherwise, when self-signup is enabled, a fresh custom tenant + its owner are provisioned from
    //     the verified email and a session is minted.
    // 404 for an unprovisioned email when self-signup is off; 400 for a missing token; 401 for an invalid
    // or unverifiable one.
    static async Task<IResult> CreateSessionAsync(HttpContext ctx, ValvoriaDbContext db, SupabaseSessionRequest req, AuthService auth, TeamService team)
    {
        if (!auth.SupabaseEnabled) return Results.Problem(UiMessages.Get("err.ssoDisabled"), statusCode: 503);
        string? tok = req.AccessToken;
        if (string.IsNullOrWhiteSpace(tok))
        {
            string h = ctx.Request.Headers["Authorization"].ToString();
            // "Bearer " is 7 characters, so `h[7..]` takes the rest of the header. The body token is
            // preferred, and the header is read only when the body is blank.
            if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) tok = h[7..].Trim();
        }
        if (string.IsNullOrWhiteSpace(tok)) return Results.BadRequest(new { error = UiMessages.Get("err.idTokenRequired") });

        // The same `now` is used for both session attempts, so a session minted after provisioning has
        // the same lifetime basis as the first try.
        DateTime now = DateTime.UtcNow; bool created = false;
        var pair = await auth.SupabaseSessionAsync(tok, now, 12);
        if (pair is null)
        {
            // No enabled member for this identity. Provision one from the verified email (self-signup), or 404.
            string? email = await auth.SupabaseEmailFromTokenAsync(tok);
            if (email is null) return Results.Unauthorized();
            if (string.IsNullOrEmpty(selfSignupPlan))
                return Results.Json(new { error = UiMessages.Get("err.noAccountForEmail") }, statusCode: 404);
            // After provisioning, the session is requested again. The new owner should now be found by
            // email; if it still is not, the response is the same 404.
            await CreateSignedUpTenantAsync(db, team, kek, email, selfSignupPlan);
            pair = await auth.SupabaseSessionAsync(tok, now, 12);
            if (pair is null) return Results.Json(new { error = UiMessages.Get("err.noAccountForEmail") }, statusCode: 404);
            created = true;
        }

        var (token, member) = pair.Value;
        // The tenant is looked up separately for the response body. A null result yields `tenant:
        // null` instead of an error.
        var t = await db.Tenants.FirstOrDefaultAsync(t => t.Id == member.TenantId);
        return Results.Ok(new
        {
            token, mode = "session", role = member.Role, email = member.Email, created,
            tenant = t is null ? null : new { id = t.Id, slug = t.Slug, name = t.Name, plan = t.Plan },
        });
    }

    // The signed-in member behind the X-Admin-Token header (a member token or a login session token).
    static async Task<IResult> GetCurrentUserAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db)
    {
        var member = await team.ResolveMemberAsync(ctx.Request.Headers["X-Admin-Token"].ToString());
        if (member is null) return Results.Unauthorized();
        var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == member.TenantId);
        return Results.Ok(new
        {
            member = new { id = member.Id, name = member.Name, email = member.Email, role = member.Role, mfaEnrolled = member.MfaEnrolled, tenantId = member.TenantId },
            tenant = t is null ? null : new { id = t.Id, slug = t.Slug, name = t.Name, plan = t.Plan },
        });
    }

    // --- Self-hosted OAuth (Google / GitHub) authorization-code code exchange ---
    // The login page fetches /auth/methods to learn which providers are enabled, redirects to
    // /auth/oauth/{provider}; the provider redirects back to /auth/oauth/{provider}/callback,
    // which exchanges the code, extracts the email, mints a session and hands it to the SPA via a
    // URL fragment. Disabled providers are simply not offered.

    // The callback address registered with the provider (public base URL when configured).
    static string OAuthCallbackUri(HttpContext ctx, string provider)
        => (string.IsNullOrEmpty(oauthBase) ? $"https://{ctx.Request.Host}" : oauthBase.TrimEnd('/')) + "/auth/oauth/" + provider + "/callback";

    static IResult StartOAuth(HttpContext ctx, string provider)
    {
        var app = oauth.Get(provider);
        if (app is null) return DashboardError(UiMessages.Get("err.authFailed"));
        // 16 random bytes become a 32-character lowercase hex state.
        string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // SameSite=Lax is needed so the cookie is still sent on the provider's top-level redirect back
        // to the callback. The path limits the cookie to the OAuth routes, and it expires after 10
        // minutes.
        ctx.Response.Cookies.Append("kr_oauth_state", state, new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Lax, Path = "/auth/oauth", MaxAge = TimeSpan.FromMinutes(10) });
        return Results.Redirect(OAuthProviders.AuthorizeUrl(provider, app, OAuthCallbackUri(ctx, provider), state));
    }

    // The provider-verified email decides identity.
    static async Task<IResult> OAuthCallbackAsync(HttpContext ctx, ValvoriaDbContext db, TeamService team, AuthService auth, string provider, string? code, string? state, string? error)
    {
        var app = oauth.Get(provider);
        if (app is null) return DashboardError(UiMessages.Get("err.authFailed"));
        // The cookie is read and then deleted before any check, so each state value can be used for at
        // most one callback, whether it succeeds or fails.
        string? cookie = ctx.Request.Cookies["kr_oauth_state"];
        ctx.Response.Cookies.Delete("kr_oauth_state", new CookieOptions { Path = "/auth/oauth" });
        // A provider error is shown to the user only after the cookie has been cleared.
        if (!string.IsNullOrEmpty(error)) return DashboardError(error);
        // The state in the query must equal the state in the cookie set by /auth/oauth/{provider}. If any of code,
        // state or cookie is empty, the request fails.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(cookie) || !SecureEquals(state, cookie))
            return DashboardError(UiMessages.Get("err.authFailed"));
        string? email = await OAuthProviders.ExchangeEmailAsync(provider, app, code, OAuthCallbackUri(ctx, provider));
        if (string.IsNullOrEmpty(email)) return DashboardError(UiMessages.Get("err.authFailed"));
        // The email is normalized to lowercase here, so member lookup and provisioning use one form of
        // the address.
        email = email.Trim().ToLowerInvariant();

        // An enabled member logs in (custom workspaces first, newest first); otherwise self-provision a custom workspace + owner.
        TeamMember? m = await db.TeamMembers.IgnoreQueryFilters().Where(x => x.Email == email && x.Enabled)
            .OrderByDescending(x => x.TenantId != "default").ThenByDescending(x => x.CreatedAt).FirstOrDefaultAsync();
        if (m is null)
        {
            if (string.IsNullOrEmpty(selfSignupPlan)) return DashboardError(UiMessages.Get("err.noAccountForEmail"));
            m = await CreateSignedUpTenantAsync(db, team, kek, email, selfSignupPlan);
        }
        DateTime now = DateTime.UtcNow;
        string session = await auth.IssueSessionAsync(m, now, 12);
        // The session is placed in the URL fragment, which browsers do not send to the server on the
        // redirect. The SPA reads it from there.
        return Results.Redirect("/dashboard#kr_session=" + Uri.EscapeDataString(session), permanent: false);
    }
}
