using Valvoria.IssuingService.Data;

public partial class Program { }

namespace Valvoria.IssuingService
{
    /// <summary>
    /// Kapsam kararının iletim biçimi: durum, gerekçe ve kapsanan en yeni sürüm.
    /// </summary>
    public sealed record CoverageDecisionDto(string Status, string Reason, string? NewestCovered);
}
