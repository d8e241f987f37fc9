namespace Valvoria.IssuingService.Services;

// Singleton carrying the most recent self-license result.

public sealed class SelfLicenseHolder
{
    /// <summary>
    /// Stays Unconfigured until the first evaluation replaces it.
    /// </summary>
    public SelfLicenseState State { get; set; } = new() { Status = SelfLicenseStatus.Unconfigured, Message = "Self-license not yet evaluated." };
}
