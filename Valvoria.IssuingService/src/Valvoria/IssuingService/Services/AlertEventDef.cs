namespace Valvoria.IssuingService.Services;

/// <summary>
/// Definition of a system alert event in the marketplace:
/// a stable key, a label, a description and a category.
/// </summary>
public sealed record AlertEventDef(
    string Key,
    string Label,
    string Description,
    string Category);
