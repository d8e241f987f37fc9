/*
 * Immutable record that pairs a product name and a count with its list of export items.
 */
namespace Valvoria.IssuingService;

public sealed record CoverageExportView(string Product, int Count, IReadOnlyList<CoverageExportItem> Items);
