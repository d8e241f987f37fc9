namespace Valvoria.IssuingService;

/// <summary>
/// Inputs to the coverage / eligibility decision of one license against one product version.
/// <see cref="On"/> and <see cref="Channel"/> are optional.
/// </summary>
public sealed record CoverageEligibilityRequest(
    string Key,
    string Product,
    string Version,
    string? On = null,
    string? Channel = null);
