namespace Valvoria.IssuingService.Services;

/// <summary>Dashboard view of a team member (no credential hash).</summary>
public sealed record TeamMemberView(string Id, string Name, string Role, bool Enabled, string CreatedAt, string? Email);
