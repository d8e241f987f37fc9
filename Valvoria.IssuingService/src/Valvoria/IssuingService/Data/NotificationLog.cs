namespace Valvoria.IssuingService.Data;

/// <summary>
/// Records that a per-licence notification of a given kind was already sent.
/// </summary>
public sealed class NotificationLog
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Owning tenant — mirrors the licence's tenant.</summary>
    public string TenantId { get; set; } = "default";

    /// <summary>
    /// With Kind, identifies which notification a licence has already been sent.
    /// </summary>
    public string LicenseId { get; set; } = "";

    /// <summary>Notification kind.</summary>
    public string Kind { get; set; } = "";

    public DateTime At { get; set; } = DateTime.UtcNow;
}
