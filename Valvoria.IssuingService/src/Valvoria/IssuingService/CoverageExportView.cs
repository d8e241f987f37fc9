/*
 * Immutable record grouping a product name, a count, and a read-only list of export items.
 */
using System.Collections.Generic;

namespace Valvoria.IssuingService;

public sealed record CoverageExportView(
    string Product,
    int Count,
    IReadOnlyList<CoverageExportItem> Items);
