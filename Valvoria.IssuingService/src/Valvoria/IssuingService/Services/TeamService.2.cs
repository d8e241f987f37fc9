/*
 * Resolves bearer tokens to team members and roles, and creates, lists and enables or disables
 * members. CreateAsync returns the plain token once and stores only its SHA-256 hash.
 * ResolveMemberAsync hashes the presented token and looks it up among members first, then among
 * unexpired auth sessions. Roles are stored as lowercase strings, parsed back with TryParseRole
 * and ranked by PowerOf for Allows.
 */
using System.Security.Cryptography;
using System.Text;
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Papéis da equipe + resolução de actor por bearer. Papel = teto de permissão.
/// </summary>
public sealed class TeamService
{
    private readonly ValvoriaDbContext _db;

    public TeamService(ValvoriaDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Produces the lowercase hex SHA-256 of the UTF-8 bytes, 64 characters long. Creation and
    /// lookup must both use it, because matching is exact string equality.
    /// </summary>
    public static string HashToken(string token)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
    }

    /// <summary>
    /// Case-insensitive and ignores surrounding whitespace, with null treated as empty. On failure
    /// role is still set to Viewer, so callers must check the return value.
    /// </summary>
    public static bool TryParseRole(string s, out TeamRole role)
    {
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

    /// <summary>
    /// Viewer, Billing and any other value rank 0. Allows compares this rank with the capability's
    /// numeric value, so a capability of value 2 passes only Admin (2) and Owner (3).
    /// </summary>
    public static int PowerOf(TeamRole r) => r switch
    {
        TeamRole.Owner => 3,
        TeamRole.Admin => 2,
        TeamRole.Support => 1,
        _ => 0,
    };

    public static bool Allows(TeamRole role, Capability need) => PowerOf(role) >= (int)need;

    /// <summary>Resolve o membro pelo token bearer (null se inválido ou desativado).</summary>
    public async Task<TeamMember?> ResolveMemberAsync(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var hash = HashToken(token);

        // permanente
        var m = await _db.TeamMembers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.TokenHash == hash)
            .ConfigureAwait(false);

        // temporário
        if (m is null)
        {
            // Reached only when no member holds the hash directly. The session must have an
            // ExpiresAt later than the current UTC time.
            var s = await _db.AuthSessions
                .FirstOrDefaultAsync(x => x.TokenHash == hash && x.ExpiresAt > DateTime.UtcNow)
                .ConfigureAwait(false);
            if (s is not null)
            {
                m = await _db.TeamMembers.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(x => x.Id == s.MemberId)
                    .ConfigureAwait(false);
            }
        }

        // A disabled member resolves to null whichever path found it, so disabling blocks both
        // permanent and session tokens.
        return m is not null && m.Enabled ? m : null;
    }

    /// <summary>Resolve o papel pelo token bearer (null se inválido ou membro desativado).</summary>
    public async Task<TeamRole?> ResolveRoleAsync(string token)
    {
        var m = await ResolveMemberAsync(token).ConfigureAwait(false);
        return m is not null && TryParseRole(m.Role, out var r) ? r : null;
    }

    /// <summary>Cria membro; o bearer (<c>krt_</c>) é devolvido em claro UMA vez (só o hash fica).</summary>
    public async Task<CreateMemberResult?> CreateAsync(string tenantId, string name, string role, string? email = null)
    {
        if (string.IsNullOrWhiteSpace(name) || !TryParseRole(role, out var parsed))
        {
            return null;
        }

        // 20 random bytes give 40 hex characters, so a token is 44 characters long with the
        // prefix.
        var token =
            "krt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        // The role is stored as the lowercased enum name so TryParseRole can read it back. A blank
        // email is stored as null, and any other email is lowercased.
        var m = new TeamMember
        {
            TenantId = tenantId,
            Name = name.Trim(),
            Role = parsed.ToString().ToLowerInvariant(),
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant(),
            TokenHash = HashToken(token),
        };
        _db.TeamMembers.Add(m);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return new CreateMemberResult(ToView(m), token);
    }

    public async Task<List<TeamMemberView>> ListAsync()
    {
        // Unlike ResolveMemberAsync, this query keeps the global query filters, and it lists the
        // oldest member first.
        var rows = await _db.TeamMembers.OrderBy(x => x.CreatedAt).ToListAsync().ConfigureAwait(false);
        return rows.Select(ToView).ToList();
    }

    public async Task<bool> SetEnabledAsync(string id, bool enabled)
    {
        var m = await _db.TeamMembers.FirstOrDefaultAsync(x => x.Id == id).ConfigureAwait(false);
        if (m is null) return false;
        m.Enabled = enabled;
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return true;
    }

    private static TeamMemberView ToView(TeamMember m)
        => new(m.Id, m.Name, m.Role, m.Enabled, m.CreatedAt.ToString("O"), m.Email);
}
