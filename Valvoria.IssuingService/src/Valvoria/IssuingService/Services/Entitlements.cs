namespace Valvoria.IssuingService.Services;

/// <summary>Capability set for an admin session or team member, ordered (Own above Manage,
/// Manage above Write, Write above Read).</summary>
public enum Capability { Read, Write, Manage, Own }

/// <summary>Built-in team roles.</summary>
public enum TeamRole
{
    /// <summary>Billing role.</summary>
    Billing,
    /// <summary>Read-only role.</summary>
    Viewer,
    /// <summary>Support role.</summary>
    Support,
    /// <summary>Administrator role.</summary>
    Admin,
    /// <summary>Owner role.</summary>
    Owner,
}
