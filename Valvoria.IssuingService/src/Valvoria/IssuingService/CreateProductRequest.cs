/*
 * Immutable product-creation input; the three trial values are optional and default to null when
 * omitted.
 */
namespace Valvoria.IssuingService;

public sealed record CreateProductRequest(string Name, string Slug, string Description,
    int? TrialDays = null, string? TrialTier = null, int? TrialSeats = null);
