namespace Valvoria.IssuingService;

/// <summary>One registered product version and its eligibility dates.</summary>
public sealed record ReleaseView(
    string Product,
    string Version,
    string ReleaseDate,
    string EntitlementDate,
    string? Channel);
