namespace Valvoria.IssuingService;

/// <summary>The API's coverage status + support-until (used by the customer panel).</summary>
public sealed record PortalCoverageView(string Status, string? SupportUntilUtc);
