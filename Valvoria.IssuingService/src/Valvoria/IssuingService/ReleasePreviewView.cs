namespace Valvoria.IssuingService;

/// <summary>
/// Aggregate of how licenses would resolve against a target version.
/// </summary>
public sealed record ReleasePreviewView(
    string Product,
    string Version,
    int Covered,
    int NotCovered,
    int NotConfigured,
    int Total);
