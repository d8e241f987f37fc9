/*
 * Holds a From and To pair as raw, unparsed strings.
 */
namespace Valvoria.IssuingService
{
    /// <summary>
    /// Record equality compares both strings by value; neither is null-checked.
    /// </summary>
    public sealed record CoverageDateInput(
        string From,
        string To
        );
}
