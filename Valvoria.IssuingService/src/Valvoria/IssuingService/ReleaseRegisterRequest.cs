namespace Valvoria.IssuingService;

/// <summary>
/// One product version with the dates that drive eligibility. The dates and the channel
/// are optional.
/// </summary>
public sealed record ReleaseRegisterRequest(
    string Version,
    string? ReleaseDate = null,
    string? EntitlementDate = null,
    string? Channel = null);
