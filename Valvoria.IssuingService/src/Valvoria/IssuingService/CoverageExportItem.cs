namespace Valvoria.IssuingService;

/// <summary>One entry in the coverage-export JSON — <see cref="PublisherEnvelope.LicenseId"/> paired with its (possibly null) coverage block. The block is its own ES256 token; read its claims for details.</summary>
public sealed record CoverageExportItem(string LicenseId, string? CoverageBlock);
