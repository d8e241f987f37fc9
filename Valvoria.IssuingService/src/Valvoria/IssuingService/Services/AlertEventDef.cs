namespace Valvoria.IssuingService.Services;

/// <summary>
/// Définition d'un événement d'alerte système dans le marketplace :
/// une clé stable, un libellé, une description et une catégorie.
/// </summary>
public sealed record AlertEventDef(
    string Key,
    string Label,
    string Description,
    string Category);
