using Valvoria.IssuingService.Data;

public partial class Program { }

namespace Valvoria.IssuingService
{
    /// <summary>
    /// Transport form of the coverage decision: status, reason and the newest covered version.
    /// </summary>
    public sealed record CoverageDecisionDto(string Status, string Reason, string? NewestCovered);
}
