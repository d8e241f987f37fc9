/*
 * Immutable output of message building: display text, the suggested action, and an optional link
 * and button label for it.
 */
namespace Valvoria.Coverage;

public sealed class CoverageMessage
{
    public string Text { get; }
    public CoverageAction Action { get; }
    public string? ActionUrl { get; }
    public string? ActionLabel { get; }
    public CoverageMessage(string text, CoverageAction action, string? url, string? label)
    { Text = text; Action = action; ActionUrl = url; ActionLabel = label; }
}
