namespace Valvoria.IssuingService.Services;

/// <summary>
/// Process-wide holder for the issuer's self-licence state.
/// </summary>
public sealed class SelfLicenseHolder
{
    /// <summary>
    /// Starts as Unconfigured until something replaces the state; the setter is public and
    /// unsynchronised.
    /// </summary>
    public SelfLicenseState State { get; set; } = new SelfLicenseState
    {
        Status = SelfLicenseStatus.Unconfigured,
        Message = "Self-license not yet evaluated.",
    };
}
