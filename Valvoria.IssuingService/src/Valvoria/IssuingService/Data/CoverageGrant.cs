namespace Valvoria.IssuingService.Data;

/// <summary>
/// Append-only coverage ledger row for a licence. A revocation appends a row referencing the revoked grant.
/// </summary>
public sealed class CoverageGrant
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string TenantId { get; set; } = "default";

    /// <summary>
    /// Licence the grant or revocation applies to.
    /// </summary>
    public string LicenseId { get; set; } = "";

    /// <summary>The grant this row revokes; null for a regular grant.</summary>
    public Guid? RevokesGrantId { get; set; }

    public string? MinVersion { get; set; }

    public string? MaxExclVersion { get; set; }

    public string? DatesJson { get; set; }

    public string? Channel { get; set; }

    /// <summary>
    /// New rows default to "purchase"; a revocation row has to set its own reason.
    /// </summary>
    public string Reason { get; set; } = "purchase";

    public string? SourceRef { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
