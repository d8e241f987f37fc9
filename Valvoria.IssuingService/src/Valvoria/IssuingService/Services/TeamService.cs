/*
 * Issues team-member secrets and resolves them back to members and roles, storing only a SHA-256
 * hash of each secret. Resolution hashes the presented token and looks for a matching member token
 * first, then for an unexpired login session that points at a member. Either path yields null for
 * disabled members. Role strings are parsed case-insensitively and ranked numerically so that
 * capability checks are plain integer comparisons.
 */
using System.Security.Cryptography;
using System.Text;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>Team members and their issued secrets; the raw secret is shown once.</summary>
public sealed class TeamService
{
    private readonly ValvoriaDbContext _db;

    public TeamService(ValvoriaDbContext db) => _db = db;

    public static string HashToken(string token)
    {
        using var sha = SHA256.Create();
        // Lookups compare this lowercase 64-character hex string exactly against stored TokenHash
        // values, so both sides must use the same format.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
    }

    public static bool TryParseRole(string? s, out TeamRole role)
    {
        // Null and whitespace are tolerated; an unknown name returns false and sets role to
        // Viewer.
        switch ((s ?? "").Trim().ToLowerInvariant())
        {
            case "owner":
                role = TeamRole.Owner;
                return true;
            case "admin":
                role = TeamRole.Admin;
                return true;
            case "viewer":
                role = TeamRole.Viewer;
                return true;
            case "support":
                role = TeamRole.Support;
                return true;
            case "billing":
                role = TeamRole.Billing;
                return true;
            default:
                role = TeamRole.Viewer;
                return false;
        }
    }

    // Owner(3) > Admin(2) > Support(1) > others(0).
    public static int PowerOf(TeamRole r) => r switch
    {
        TeamRole.Owner => 3,
        TeamRole.Admin => 2,
        TeamRole.Support => 1,
        _ => 0,
    };

    /// <summary>
    /// Viewer and Billing both rank 0. For example, Support (1) satisfies a capability whose
    /// numeric value is 1 but not one whose value is 2.
    /// </summary>
    public static bool Allows(TeamRole role, Capability need) => PowerOf(role) >= (int)need;

    /// <summary>Per-user surface: resolve an issued member token to the member (global lookup).</summary>
    public async Task<TeamMember?> ResolveMemberAsync(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var hash = HashToken(token);
        // Primary: the durable team-member token.
        var m = await _db.TeamMembers.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TokenHash == hash).ConfigureAwait(false);
        if (m == null)
        {
            // Fallback: an unexpired login session. The token hash maps to a session, which maps to the
            // member row.
            var s = await _db.AuthSessions.FirstOrDefaultAsync(x => x.TokenHash == hash && x.ExpiresAt > DateTime.UtcNow).ConfigureAwait(false);
            if (s != null) m = await _db.TeamMembers.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == s.MemberId).ConfigureAwait(false);
        }
        // A disabled member is rejected even when the token hash matches.
        return m != null && m.Enabled ? m : null;
    }

    /// <summary>Back-compat: resolve an issued team secret to its role.</summary>
    public async Task<TeamRole?> ResolveRoleAsync(string token)
    {
        var m = await ResolveMemberAsync(token).ConfigureAwait(false);
        if (m == null) return null;
        // A stored role string that no longer parses yields null rather than a default role.
        return TryParseRole(m.Role, out var r) ? r : (TeamRole?)null;
    }

    /// <summary>Create a member; the raw secret is returned once (only its hash is stored).</summary>
    public async Task<CreateMemberResult?> CreateAsync(string tenantId, string name, string? role, string? email = null)
    {
        if (string.IsNullOrWhiteSpace(name) || !TryParseRole(role, out var r)) return null;
        // 20 random bytes become 40 hex characters after the prefix; the raw token exists only in
        // the returned result.
        var token = "krt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        // The role is stored in lowercase enum form so TryParseRole can read it back.
        var m = new TeamMember { TenantId = tenantId, Name = name.Trim(), Role = r.ToString().ToLowerInvariant(),
            Email = string.IsNullOrWhiteSpace(email) ? null : email!.Trim().ToLowerInvariant(), TokenHash = HashToken(token) };
        _db.TeamMembers.Add(m);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return new CreateMemberResult(ToView(m), token);
    }

    public async Task<List<TeamMemberView>> ListAsync()
    {
        // Unlike member resolution, this query keeps the context's query filters.
        var rows = await _db.TeamMembers.OrderBy(x => x.CreatedAt).ToListAsync().ConfigureAwait(false);
        return rows.Select(ToView).ToList();
    }

    public async Task<bool> SetEnabledAsync(string id, bool enabled)
    {
        var m = await _db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
        if (m == null) return false;
        m.Enabled = enabled;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The "O" format writes CreatedAt as a round-trip ISO 8601 string.
    /// </summary>
    private static TeamMemberView ToView(TeamMember m) =>
        new(m.Id, m.Name, m.Role, m.Enabled, m.CreatedAt.ToString("O"), m.Email);
}

public sealed record TeamMemberView(string Id, string Name, string Role, bool Enabled, string CreatedAt, string? Email = null);
