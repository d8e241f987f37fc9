namespace Valvoria.IssuingService;

/// <summary>
/// The decision for ONE license against ONE requested version.
/// </summary>
public sealed record CoverageEligibilityResponse(
    bool Eligible,
    bool LicenseValid,
    string Status,
    string Reason,
    string? NewestCovered);
